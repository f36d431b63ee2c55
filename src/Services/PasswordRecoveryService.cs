/*
 * Drains a queue of customer generic attributes that carry the pending-recovery key, taking at
 * most batchSize entries per call in ascending Id order. For each customer who is still eligible,
 * it stores a new recovery token and the time it was generated, sends the recovery message, and
 * records when it was sent. Every processed queue entry is deleted whether or not a message went
 * out. As a result, each call moves the queue forward and repeated calls eventually empty it.
 */
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Messages;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services;

/// <summary>
/// Sends the password recovery e-mails that the migration queued for migrated customers
/// </summary>
public class PasswordRecoveryService
{
    #region Fields

    protected readonly ICustomerService _customerService;
    protected readonly IGenericAttributeService _genericAttributeService;
    protected readonly ILanguageService _languageService;
    protected readonly IRepository<GenericAttribute> _genericAttributeRepository;
    protected readonly IWorkflowMessageService _workflowMessageService;

    #endregion

    #region Ctor

    public PasswordRecoveryService(ICustomerService customerService,
        IGenericAttributeService genericAttributeService,
        ILanguageService languageService,
        IRepository<GenericAttribute> genericAttributeRepository,
        IWorkflowMessageService workflowMessageService)
    {
        _customerService = customerService;
        _genericAttributeService = genericAttributeService;
        _languageService = languageService;
        _genericAttributeRepository = genericAttributeRepository;
        _workflowMessageService = workflowMessageService;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Sends one batch of the pending e-mails: each customer gets a recovery token and the recovery e-mail, is marked
    /// as sent and leaves the queue. A customer that can no longer receive it leaves the queue unsent.
    /// </summary>
    public virtual async Task SendPendingAsync(int batchSize)
    {
        // Ordering by Id makes each batch start with the oldest queued entries. Because handled
        // entries are deleted, the next call simply picks up the following ones.
        var pending = await _genericAttributeRepository.Table
            .Where(attribute => attribute.KeyGroup == nameof(Customer) && attribute.Key == WixMigrationDefaults.PasswordRecoveryPendingAttribute)
            .OrderBy(attribute => attribute.Id)
            .Take(batchSize)
            .ToListAsync();
        // This language is the fallback for customers with no language of their own: the first
        // language returned, or 0 when there are none.
        var defaultLanguageId = (await _languageService.GetAllLanguagesAsync()).FirstOrDefault()?.Id ?? 0;

        foreach (var attribute in pending)
        {
            var customer = await _customerService.GetCustomerByIdAsync(attribute.EntityId);
            // A missing, deleted or inactive customer, or one without an e-mail address, gets
            // nothing but is still removed from the queue below.
            if (customer is { Deleted: false, Active: true } && !string.IsNullOrEmpty(customer.Email))
            {
                // The token and its generation time are written before the message is sent, so
                // both are in place by the time the message is built.
                await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.PasswordRecoveryTokenAttribute, Guid.NewGuid().ToString());
                await _genericAttributeService.SaveAttributeAsync<DateTime?>(customer, NopCustomerDefaults.PasswordRecoveryTokenDateGeneratedAttribute, DateTime.UtcNow);
                await _workflowMessageService.SendCustomerPasswordRecoveryMessageAsync(customer, customer.LanguageId ?? defaultLanguageId);
                // The sent marker is written only after sending. If sending throws, the loop stops
                // and this entry stays queued for the next call, although its token has already
                // been replaced.
                await _genericAttributeService.SaveAttributeAsync<DateTime?>(customer, WixMigrationDefaults.PasswordRecoverySentAttribute, DateTime.UtcNow);
            }

            // The entry is deleted inside the loop, so entries handled before a later failure do
            // not repeat.
            await _genericAttributeRepository.DeleteAsync(attribute);
        }
    }

    #endregion
}
