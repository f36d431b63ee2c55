/*
 * Imports Wix members and contacts into nopCommerce customers. ExtractAsync pages members and then
 * contacts into staged root rows, using the cursor prefixes "m:" and "c:". LoadAsync sends each
 * staged row to LoadMemberAsync or LoadContactAsync. Those turn the JSON into one CustomerData
 * shape and pass it to SaveCustomerAsync. SaveCustomerAsync finds the customer through the
 * migration map, a guest key or the email, then fills fields, roles, password, addresses,
 * newsletter and password-recovery state, and finally writes the map with a content hash and extra
 * JSON. A member row also maps its linked contact key to the same customer, so the later contact
 * row merges into that customer instead of creating a second one.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Messages;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Messages;
using Nop.Services.Security;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Contacts and members to nopCommerce customers.
/// </summary>
public class CustomerMigrator : EntityMigratorBase
{
    private const string ContactTag = "contacts|";
    private const string MemberTag = "members|";

    protected readonly CustomerSettings _customerSettings;
    protected readonly IAddressService _addressService;
    protected readonly ICustomerService _customerService;
    protected readonly IEncryptionService _encryptionService;
    protected readonly INewsLetterSubscriptionService _newsLetterSubscriptionService;
    protected readonly INewsLetterSubscriptionTypeService _newsLetterSubscriptionTypeService;

    public CustomerMigrator(MigrationServices services, CustomerSettings customerSettings, IAddressService addressService,
        ICustomerService customerService, IEncryptionService encryptionService,
        INewsLetterSubscriptionService newsLetterSubscriptionService,
        INewsLetterSubscriptionTypeService newsLetterSubscriptionTypeService) : base(services)
    {
        _customerSettings = customerSettings;
        _addressService = addressService;
        _customerService = customerService;
        _encryptionService = encryptionService;
        _newsLetterSubscriptionService = newsLetterSubscriptionService;
        _newsLetterSubscriptionTypeService = newsLetterSubscriptionTypeService;
    }

    /// <summary>
    /// Contact-label roles are resolved by system name, since display names change.
    /// </summary>
    public async Task<CustomerRole> GetOrCreateRoleAsync(MigrationContext context, string systemName, string name)
    {
        // A blank system name yields null, and AddRoleAsync treats a null role as nothing to add.
        if (string.IsNullOrWhiteSpace(systemName))
            return null;

        // Trimming and truncating before the cache lookup keeps the cache key identical to the
        // system name that is stored on an inserted role.
        systemName = CommonHelper.EnsureMaximumLength(systemName.Trim(), 255);
        // The dictionary lives in the context bag and ignores case, so every row handled with this
        // context shares it and each role is fetched or created at most once.
        var roles = await context.GetOrAddAsync(CustomerBagKeys.RolesByName, () =>
            Task.FromResult(new Dictionary<string, CustomerRole>(StringComparer.OrdinalIgnoreCase)));
        if (roles.TryGetValue(systemName, out var cached))
            return cached;

        // On a cache miss the database is checked first. Only when no role has this system name is
        // one inserted, with the display name falling back to the system name.
        var role = await _customerService.GetCustomerRoleBySystemNameAsync(systemName);
        if (role == null)
        {
            role = new CustomerRole
            {
                Name = CommonHelper.EnsureMaximumLength(name ?? systemName, 255),
                SystemName = systemName,
                Active = true,
                IsSystemRole = false
            };
            await _customerService.InsertCustomerRoleAsync(role);
        }

        // New roles are cached too, so a later row asking for the same system name reuses this
        // role instead of inserting a duplicate.
        roles[systemName] = role;

        return role;
    }

    protected async Task AddRoleAsync(Customer customer, CustomerRole role)
    {
        // Membership is checked by system name, so calling this twice for the same role adds only
        // one mapping.
        if (role == null || await _customerService.IsInCustomerRoleAsync(customer, role.SystemName))
            return;

        await _customerService.AddCustomerRoleMappingAsync(new CustomerCustomerRoleMapping
        {
            CustomerId = customer.Id,
            CustomerRoleId = role.Id
        });
    }

    public static int? GetLanguageId(MigrationContext context, string locale)
    {
        // Returns null for a blank locale, so the caller keeps the customer's existing LanguageId.
        if (string.IsNullOrWhiteSpace(locale))
            return null;

        // Matching tries, in order, the exact culture, then the two-letter SEO code, then any
        // culture with the same prefix. For example "pt_BR" becomes "pt-BR": an exact "pt-BR"
        // language wins; otherwise a language with UniqueSeoCode "pt" is used; otherwise a culture
        // such as "pt-PT".
        var code = locale.Trim().Replace('_', '-');
        var language =
            context.Languages.FirstOrDefault(item => string.Equals(item.LanguageCulture, code, StringComparison.OrdinalIgnoreCase)) ??
            context.Languages.FirstOrDefault(item => string.Equals(item.UniqueSeoCode, code.Split('-')[0], StringComparison.OrdinalIgnoreCase)) ??
            context.Languages.FirstOrDefault(item => item.LanguageCulture?.StartsWith(code.Split('-')[0] + "-", StringComparison.OrdinalIgnoreCase) == true);

        return language?.Id;
    }

    /// <summary>
    /// An unguessable random password, or the configured fixed password when that mode is chosen.
    /// </summary>
    protected async Task SetPasswordAsync(MigrationContext context, Customer customer)
    {
        // The fixed password applies only when that mode is chosen and the setting is non-empty.
        // Otherwise 24 random bytes are Base64-encoded into a 32-character password.
        var passwordText = context.Settings.PasswordMode == PasswordMode.FixedPasswordFromSetting &&
            !string.IsNullOrEmpty(context.Settings.FixedPassword)
            ? context.Settings.FixedPassword
            : Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));

        // The stored format follows the store's default password format, and the switch below
        // fills Password in that format.
        var password = new CustomerPassword
        {
            CustomerId = customer.Id,
            PasswordFormat = _customerSettings.DefaultPasswordFormat,
            CreatedOnUtc = DateTime.UtcNow
        };

        switch (_customerSettings.DefaultPasswordFormat)
        {
            case PasswordFormat.Clear:
                password.Password = passwordText;
                break;
            case PasswordFormat.Encrypted:
                password.Password = _encryptionService.EncryptText(passwordText);
                break;
            case PasswordFormat.Hashed:
                // A fresh salt is created for each password and stored beside the hash so the hash
                // can be checked later.
                var saltKey = _encryptionService.CreateSaltKey(Nop.Services.Customers.NopCustomerServicesDefaults.PasswordSaltKeySize);
                password.PasswordSalt = saltKey;
                password.Password = _encryptionService.CreatePasswordHash(passwordText, saltKey, _customerSettings.HashedPasswordFormat);
                break;
        }

        await _customerService.InsertCustomerPasswordAsync(password);
    }

    /// <summary>
    /// Reads the newsletter flag an earlier run stored with the mapping.
    /// </summary>
    public static bool ReadNewsletterFlag(MigrationMap map)
    {
        // A missing map or empty extra JSON means no recorded subscription.
        if (string.IsNullOrEmpty(map?.ExtraJson))
            return false;

        try
        {
            // Only a JSON object whose "newsletter" value is a boolean true counts. A string or
            // number there fails TryGetValue and gives false, and malformed JSON is caught below.
            return JsonNode.Parse(map.ExtraJson) is JsonObject extra &&
                extra["newsletter"] is JsonValue value && value.TryGetValue<bool>(out var subscribed) && subscribed;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    protected async Task<bool> SubscribeAsync(MigrationContext context, string email, int languageId, DateTime createdOnUtc)
    {
        // The subscription type is the store's lowest-DisplayOrder type, cached in the bag for the
        // whole context. Zero stands for "none available".
        var typeId = await context.GetOrAddAsync(CustomerBagKeys.NewsletterType, async () =>
            (await _newsLetterSubscriptionTypeService.GetAllNewsLetterSubscriptionTypesAsync(context.StoreId))
                .OrderBy(type => type.DisplayOrder).FirstOrDefault()?.Id ?? 0);
        // The warning reuses the bag key, so a store without types logs it once rather than once
        // per customer.
        if (typeId == 0)
        {
            await WarnOnceAsync(context, CustomerBagKeys.NewsletterType, "No newsletter subscription type is available.");
            return false;
        }

        // An existing subscription for this email, store and type returns false, so nothing is
        // inserted twice. The caller's flag still keeps any earlier true value.
        var existing = await _newsLetterSubscriptionService.GetNewsLetterSubscriptionsByEmailAsync(email, context.StoreId, typeId);
        if (existing.FirstOrDefault() != null)
            return false;

        await _newsLetterSubscriptionService.InsertNewsLetterSubscriptionAsync(new NewsLetterSubscription
        {
            NewsLetterSubscriptionGuid = Guid.NewGuid(),
            Email = CommonHelper.EnsureMaximumLength(email, 255),
            Active = true,
            StoreId = context.StoreId,
            CreatedOnUtc = createdOnUtc,
            LanguageId = languageId,
            TypeId = typeId
        }, false);

        // True only when a new subscription row was inserted.
        return true;
    }

    protected static bool IsCustomerContact(JsonElement contact)
    {
        // A contact counts as a customer when any label key contains "customers", when its source
        // app is a member or the Wix Stores app, or when its contact type starts with "PERSON".
        // The checks run in that order and the first match wins.
        if (WixJson.Strings(contact, "labelKeys").Any(key => key.Contains("customers", StringComparison.OrdinalIgnoreCase)))
            return true;

        // The app id is read from either of two JSON paths, the nested "info" one first.
        var source = WixJson.Str(contact, "info.source.appId") ?? WixJson.Str(contact, "source.appId");
        if (string.Equals(source, "member", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(source, WixMigrationDefaults.WixStoresAppId, StringComparison.OrdinalIgnoreCase))
            return true;

        var type = WixJson.Str(contact, "customerDetails.contactDetails.contactType");

        return type?.StartsWith("PERSON", StringComparison.OrdinalIgnoreCase) == true;
    }

    protected static string FirstPhone(IEnumerable<JsonElement> phones)
    {
        foreach (var phone in phones)
        {
            // Phone entries may be plain strings or objects holding "phone" or "formatted". The
            // first non-blank value is returned trimmed, and null comes back when none is found or
            // the sequence is empty.
            var number = phone.ValueKind == JsonValueKind.String
                ? phone.GetString()
                : WixJson.Str(phone, "phone") ?? WixJson.Str(phone, "formatted");
            if (!string.IsNullOrWhiteSpace(number))
                return number.Trim();
        }

        return null;
    }

    protected static CustomerData ReadMember(JsonElement member)
    {
        // Only a "PENDING" status marks the member inactive; every other status leaves it active.
        // The nickname becomes FullName, which SaveCustomerAsync uses only when both first and
        // last names are blank.
        var data = new CustomerData
        {
            Email = WixJson.Str(member, "loginEmail"),
            FirstName = WixJson.Str(member, "profile.firstName"),
            LastName = WixJson.Str(member, "profile.lastName"),
            FullName = WixJson.Str(member, "profile.nickname"),
            Phone = FirstPhone(WixJson.Nodes(member, "contact.phones")),
            Company = WixJson.Str(member, "profile.companies[0].company"),
            JobTitle = WixJson.Str(member, "profile.companies[0].position"),
            BirthDate = WixJson.Str(member, "profile.birthdate"),
            Active = !string.Equals(WixJson.Str(member, "status"), "PENDING", StringComparison.OrdinalIgnoreCase),
            CreatedOnUtc = WixJson.Date(member, "_createdDate"),
            UpdatedOnUtc = WixJson.Date(member, "_updatedDate"),
            LastLoginUtc = WixJson.Date(member, "loginDate"),
            Comment = $"Migrated Wix Member ID: {WixJson.Str(member, "id")}; status: {WixJson.Str(member, "status")}" +
                (string.IsNullOrEmpty(WixJson.Str(member, "profile.title")) ? string.Empty : $"; profile: {WixJson.Str(member, "profile.title")}") +
                (string.IsNullOrEmpty(WixJson.Str(member, "privacyStatus")) ? string.Empty : $"; privacy: {WixJson.Str(member, "privacyStatus")}")
        };

        // Each address key uses the Wix address id, or a hash of the raw JSON when there is no id,
        // so the same address maps to the same key on later runs. Member addresses carry no tag,
        // so billing and shipping fall back to the first address.
        foreach (var address in WixJson.Nodes(member, "contact.addresses"))
            data.Addresses.Add((
                WixKey.For("address", WixJson.Str(address, "id") ?? WixKey.HashId(address.GetRawText())),
                address,
                null));

        return data;
    }

    protected static CustomerData ReadContact(JsonElement contact)
    {
        // Label keys feed the admin comment here and, in SaveCustomerAsync, the optional label
        // roles.
        var labels = WixJson.Strings(contact, "labelKeys");

        // The email comes from the first non-null of the primary email, the first info email and
        // the first non-empty entry in "emails". The phone tries four sources the same way.
        // Newsletter is true only when the first info email is "SUBSCRIBED", and its date falls
        // back to the contact's creation date.
        var data = new CustomerData
        {
            Email = WixJson.Str(contact, "primaryInfo.email") ?? WixJson.Str(contact, "info.emails.items[0].email") ??
                WixJson.Nodes(contact, "emails").Select(email => WixJson.Str(email, "email")).FirstOrDefault(value => !string.IsNullOrEmpty(value)),
            FirstName = WixJson.Str(contact, "info.name.first"),
            LastName = WixJson.Str(contact, "info.name.last"),
            Phone = WixJson.Str(contact, "primaryInfo.phone") ?? WixJson.Str(contact, "info.phones.items[0].phone") ??
                FirstPhone(WixJson.Nodes(contact, "info.phones.items")) ?? FirstPhone(WixJson.Nodes(contact, "phones")),
            Company = WixJson.Str(contact, "info.company"),
            JobTitle = WixJson.Str(contact, "info.jobTitle"),
            BirthDate = WixJson.Str(contact, "info.birthdate"),
            Locale = WixJson.Str(contact, "info.locale"),
            Active = true,
            CreatedOnUtc = WixJson.Date(contact, "createdDate"),
            UpdatedOnUtc = WixJson.Date(contact, "updatedDate"),
            LastActivityUtc = WixJson.Date(contact, "lastActivity.activityDate"),
            Labels = labels,
            Newsletter = string.Equals(WixJson.Str(contact, "info.emails.items[0].subscriptionStatus"), "SUBSCRIBED", StringComparison.OrdinalIgnoreCase),
            NewsletterDate = WixJson.Date(contact, "info.emails.items[0].statusChangedDate") ?? WixJson.Date(contact, "createdDate"),
            HasOrders = IsCustomerContact(contact),
            Comment = $"Migrated Wix Contact ID: {WixJson.Str(contact, "id")}" +
                (string.IsNullOrEmpty(WixJson.Str(contact, "primaryInfo.extendedFields.source")) ? string.Empty : $"; source: {WixJson.Str(contact, "primaryInfo.extendedFields.source")}") +
                (labels.Any() ? "; labels: " + string.Join(",", labels) : string.Empty)
        };

        foreach (var address in WixJson.Nodes(contact, "info.addresses.items"))
        {
            // Some address items nest the address under "address". The id and tag are still read
            // from the outer item, while the hash and the address builder use the nested body.
            var body = WixJson.Get(address, "address") ?? address;
            data.Addresses.Add((
                WixKey.For("address", WixJson.Str(address, "id") ?? WixKey.HashId(body.GetRawText())),
                body,
                WixJson.Str(address, "tag")));
        }

        return data;
    }

    protected async Task SaveAddressesAsync(MigrationContext context, Customer customer, CustomerData data, bool overwrite)
    {
        // With no source addresses the customer's existing default addresses are left as they are.
        if (!data.Addresses.Any())
            return;

        var existing = await _customerService.GetAddressesByCustomerIdAsync(customer.Id);

        Address billing = null;
        Address shipping = null;
        Address first = null;

        foreach (var parts in data.Addresses)
        {
            var key = parts.Key;
            var wix = parts.Address;
            var tag = parts.Tag;
            // Each source address is built into a nopCommerce address. Missing names fall back to
            // the customer's name, and builder warnings are logged once per warning key.
            var built = await _services.AddressHelper.BuildAsync(wix, contact: null, email: customer.Email,
                fallbackName: $"{customer.FirstName} {customer.LastName}",
                warn: (warningKey, message) => WarnOnceAsync(context, warningKey, message));

            // Names on the address always come from the customer record rather than the source
            // address. Company and phone are taken from the customer only when the source left
            // them null.
            built.FirstName = CommonHelper.EnsureMaximumLength(NameHelper.OrDash(customer.FirstName), 1000);
            built.LastName = CommonHelper.EnsureMaximumLength(NameHelper.OrDash(customer.LastName), 1000);
            built.Company ??= customer.Company;
            built.PhoneNumber ??= customer.Phone;

            var map = await _services.MapService.GetAsync(context.StoreId, key);
            // A mapped address counts only if it is still among this customer's addresses.
            // Otherwise an equal existing address is reused, which keeps repeat runs from adding
            // duplicates.
            var address = map == null ? null : existing.FirstOrDefault(o => o.Id == map.NopEntityId);
            address ??= existing.FirstOrDefault(s => AddressHelper.AddressesEqual(s, built));

            var createdNow = false;
            // An address with no match is inserted and linked to the customer, and it is marked as
            // created in this call.
            if (address == null)
            {
                await _addressService.InsertAddressAsync(built);
                await _customerService.InsertCustomerAddressAsync(customer, built);
                address = built;
                createdNow = true;
            }
            else if (map != null && map.CreatedByPlugin)
            {
                // A matched address is rewritten only when its map says the plugin created it;
                // this update leaves the names as they are. An address matched only by equality,
                // or owned elsewhere, is never changed.
                address.Email = built.Email;
                address.Company = built.Company;
                address.CountryId = built.CountryId;
                address.StateProvinceId = built.StateProvinceId;
                address.City = built.City;
                address.Address1 = built.Address1;
                address.Address2 = built.Address2;
                address.ZipPostalCode = built.ZipPostalCode;
                address.PhoneNumber = built.PhoneNumber;
                await _addressService.UpdateAddressAsync(address);
            }

            // The ownership flag is kept when the map already points at this address. Otherwise it
            // is true only for an address inserted just now. An address matched to a pre-existing
            // one is recorded as not created by the plugin, so later runs won't rewrite it.
            await _services.MapService.SaveAsync(context.StoreId, WixEntityType.CustomerAddress, key, nameof(Address), address.Id,
                context.Run.Id, createdByPlugin: map?.NopEntityId == address.Id ? map.CreatedByPlugin : createdNow, parentNopEntityId: customer.Id);

            // Only the first BILLING-tagged and first SHIPPING-tagged addresses count, and the
            // first address in source order is kept as the fallback.
            first ??= address;
            if (string.Equals(tag, "BILLING", StringComparison.OrdinalIgnoreCase))
                billing ??= address;
            else if (string.Equals(tag, "SHIPPING", StringComparison.OrdinalIgnoreCase))
                shipping ??= address;
        }

        // For example, with a single SHIPPING-tagged address, billing falls back to that same
        // address.
        billing ??= first;
        shipping ??= first;
        var changed = false;

        // Without overwrite a default is filled only when it is empty. The changed flag skips the
        // customer update when the ids didn't move.
        if (billing != null && (overwrite || customer.BillingAddressId == null))
        {
            changed |= customer.BillingAddressId != billing.Id;
            customer.BillingAddressId = billing.Id;
        }

        if (shipping != null && (overwrite || customer.ShippingAddressId == null))
        {
            changed |= customer.ShippingAddressId != shipping.Id;
            customer.ShippingAddressId = shipping.Id;
        }

        if (changed)
            await _customerService.UpdateCustomerAsync(customer);
    }

    protected async Task<(string Email, bool Generated)> GetEmailAsync(MigrationContext context, CustomerData data,
        string id, WixEntityType entityType, string key)
    {
        var settings = context.Settings;
        // The email is trimmed and lower-cased before it is checked and stored, so lookups by
        // email match across rows.
        var email = data.Email?.Trim().ToLowerInvariant();
        // An invalid address is dropped with a per-row warning unless AllowInvalidEmails is on, in
        // which case it is kept as is.
        if (!string.IsNullOrEmpty(email) && !CommonHelper.IsValidEmail(email) && !settings.AllowInvalidEmails)
        {
            await WarnAsync(context, $"Skipped contact with invalid email address {email} ({key}).", entityType, key);
            email = null;
        }

        if (!string.IsNullOrEmpty(email))
            return (email, false);

        // Returning a null email tells SaveCustomerAsync to skip the row. Generated is true here
        // but is never read before that skip.
        if (!settings.ImportCustomersWithoutEmail)
            return (null, true);

        await WarnOnceAsync(context, CustomerBagKeys.GeneratedEmails, "Some contacts had no email address; the configured fallback was used.");
        // The fallback is the configured prefix, then the Wix id, then "@" and the placeholder
        // domain. Later steps recognise that domain and don't send it newsletters or password
        // recovery.
        return ($"{WixMigrationDefaults.FallbackEmailPrefix}{id}@{WixMigrationDefaults.PlaceholderEmailDomain}", true);
    }

    protected async Task<LoadResult> SaveCustomerAsync(MigrationContext context, MigrationStaging row,
        WixEntityType entityType, CustomerData data, string linkedContactKey)
    {
        var settings = context.Settings;
        // The bare Wix id feeds the fallback email and the member-to-contact link written at the
        // end.
        var id = WixKey.Id(row.SourceKey);
        // The hash of the staged JSON goes to ShouldUpdate and is stored with the map at the end,
        // so unchanged rows can be skipped on later runs.
        var hash = MigrationMapService.GetContentHash(row.Json);
        var map = await _services.MapService.GetAsync(context.StoreId, row.SourceKey);

        // A map whose NopEntityId is zero is treated as unmapped.
        var customer = map == null || map.NopEntityId == 0 ? null : await _customerService.GetCustomerByIdAsync(map.NopEntityId);
        // A deleted customer that the plugin did not create is dropped here, so it can only come
        // back through the email lookup further down.
        if (customer?.Deleted == true && map?.CreatedByPlugin != true)
            customer = null;

        // A deleted customer the plugin created is restored only when overwrite is on.
        if (customer?.Deleted == true && !settings.OverwriteExisting)
        {
            await WarnAsync(context, $"Skipped existing customer {customer.Email} because overwrite is off and the old record was deleted in nopCommerce.",
                entityType, row.SourceKey, customer.Id);
            return LoadResult.Skipped("customer was deleted in nopCommerce", customer.Id);
        }

        // A live customer is skipped when ShouldUpdate, given the map, the source's update time
        // and the hash, says nothing has changed.
        if (customer != null && !customer.Deleted && !ShouldUpdate(context, map, data.UpdatedOnUtc, hash))
            return LoadResult.Skipped(null, customer.Id);

        // Only contact rows read memberLinkedContactId. It is present when a member row mapped
        // this contact to its customer, as at the end of this method.
        var linkedContactId = entityType == WixEntityType.Contact && map != null && !string.IsNullOrEmpty(map.ExtraJson)
            ? JsonNode.Parse(map.ExtraJson)?["memberLinkedContactId"]?.GetValue<string>() : null;

        // The link counts only when the mapped customer was actually found.
        var hasLinkedContact = customer != null && !string.IsNullOrEmpty(linkedContactId);
        string email;
        bool generated;

        if (hasLinkedContact)
        {
            // A linked contact keeps the member's email and never falls back to a generated one.
            email = customer.Email;
            generated = false;
        }
        else
        {
            var parts = await GetEmailAsync(context, data, id, entityType, row.SourceKey);
            email = parts.Email;
            generated = parts.Generated;
        }

        if (email is null)
            return LoadResult.Skipped("contact had no email address and the fallback setting disabled them", 0);

        // Ownership defaults to true when there is no map yet. The lookups below can turn it off.
        var ownedByPlugin = map?.CreatedByPlugin != false;

        if (customer == null)
        {
            // Generated emails skip both lookups, so placeholder addresses never merge unrelated
            // contacts.
            if (!generated)
            {
                // A map stored under the guest key for this email points at a customer, possibly a
                // member imported separately. If that customer is still live, it is reused with
                // that map's ownership flag.
                var linkedMap = await _services.MapService.GetAsync(context.StoreId, WixKey.ForGuest(email));
                if (linkedMap != null)
                {
                    var memberCustomer = await _customerService.GetCustomerByIdAsync(linkedMap.NopEntityId);
                    if (memberCustomer is not null and { Deleted: false })
                    {
                        customer = memberCustomer;
                        ownedByPlugin = linkedMap.CreatedByPlugin;
                        await LogAsync(context, MigrationLogLevel.Info, $"Linked contact {email} to the member imported separately; fields were merged from {row.SourceKey}",
                            entityType: entityType, key: row.SourceKey, nopEntityId: memberCustomer.Id);
                    }
                }
            }

            if (customer == null && !generated)
            {
                // A customer found by email with no map of its own is treated as not owned by the
                // plugin. Its identity fields are then replaced only when OverwriteExisting is on.
                customer = await GetCustomerByEmailAsync(email);
                if (customer != null && map == null)
                {
                    var conflictMap = await _services.MapService.GetByNopIdAsync(context.StoreId, WixEntityType.Member, customer.Id);
                    conflictMap ??= await _services.MapService.GetByNopIdAsync(context.StoreId, WixEntityType.Contact, customer.Id);
                    ownedByPlugin = false;

                    // The merge warning is raised only when the other record is a contact imported
                    // in this same run. Older or member matches merge silently.
                    if (conflictMap != null && conflictMap.RunId == context.Run.Id && entityType == WixEntityType.Contact && conflictMap.EntityType == WixEntityType.Contact)
                        await WarnAsync(context, $"Merged contact {id} with an existing contact sharing the email address {email} that was imported in this run.", entityType, row.SourceKey, customer.Id);

                    // A deleted customer found by email is skipped when overwrite is off.
                    // Otherwise it is restored below with a warning.
                    if (customer.Deleted)
                    {
                        if (!settings.OverwriteExisting)
                        {
                            await WarnAsync(context, $"Skipped existing customer {email} because overwrite is off and the old record was deleted in nopCommerce.",
                                entityType, row.SourceKey, customer.Id);
                            return LoadResult.Skipped("customer was deleted in nopCommerce", 0);
                        }

                        await WarnAsync(context, $"Overwritten deleted customer {email}.", entityType, row.SourceKey, customer.Id);
                    }
                }
            }
        }

        // Any deleted customer still chosen at this point has passed the overwrite checks, so it
        // is restored.
        if (customer?.Deleted == true)
            customer.Deleted = false;

        var isNew = customer == null;
        var now = DateTime.UtcNow;
        if (isNew)
        {
            // The customer is inserted and mapped right away with an empty content hash. The final
            // map save at the end of the method records the real hash and extra JSON.
            customer = new Customer
            {
                CustomerGuid = Guid.NewGuid(),
                Email = CommonHelper.EnsureMaximumLength(email, 1000),
                Active = true,
                CreatedOnUtc = data.CreatedOnUtc ?? now,
                LastActivityDateUtc = now
            };
            await _customerService.InsertCustomerAsync(customer);
            await _services.MapService.SaveAsync(context.StoreId, entityType, row.SourceKey, NopEntityNames.Customer, customer.Id,
                context.Run.Id, true, slug: email, contentHash: string.Empty);
        }

        // When both names are blank, the full name is split into a first and last name.
        var (firstName, lastName) = (HtmlHelper.SingleLine(data.FirstName), HtmlHelper.SingleLine(data.LastName));
        if (string.IsNullOrWhiteSpace(firstName) && string.IsNullOrWhiteSpace(lastName))
            (firstName, lastName) = NameHelper.Split(HtmlHelper.SingleLine(data.FullName));

        // Identity fields are written for new customers, customers the plugin owns, or when
        // overwrite is on. For example, a customer who existed before the import and was found by
        // email, with overwrite off, keeps its own data and only gains roles, addresses,
        // newsletter and recovery state.
        var fillIdentity = isNew || ownedByPlugin || settings.OverwriteExisting;
        // A linked contact never changes the member's email or username. The username is set only
        // when usernames are enabled and it is empty.
        if (fillIdentity && !hasLinkedContact)
        {
            customer.Email = CommonHelper.EnsureMaximumLength(email, 1000);
            if (_customerSettings.UsernamesEnabled && string.IsNullOrEmpty(customer.Username))
                customer.Username = customer.Email;
        }

        if (fillIdentity)
        {
            // For linked contacts the names only fill blanks. Every field uses "??", so a null
            // source value keeps the existing one.
            if (!hasLinkedContact || string.IsNullOrWhiteSpace(customer.FirstName))
                customer.FirstName = CommonHelper.EnsureMaximumLength(firstName, 1000) ?? customer.FirstName;
            if (!hasLinkedContact || string.IsNullOrWhiteSpace(customer.LastName))
                customer.LastName = CommonHelper.EnsureMaximumLength(lastName, 1000) ?? customer.LastName;
            customer.Phone = CommonHelper.EnsureMaximumLength(data.Phone, 1000) ?? customer.Phone;
            customer.Company = CommonHelper.EnsureMaximumLength(data.Company, 1000) ?? customer.Company;
            customer.LanguageId = GetLanguageId(context, data.Locale) ?? customer.LanguageId;

            // Accepts a full date, a year and month, or just a year. For example "1990-05" gives 1
            // May 1990 and "1990" gives 1 January 1990; anything else leaves DateOfBirth
            // unchanged.
            if (DateTime.TryParseExact(data.BirthDate, ["yyyy-MM-dd", "yyyy-MM", "yyyy"], System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var birthDate))
                customer.DateOfBirth = birthDate.Date;

            var comment = data.Comment + (generated ? "; fallback email was used because the source email was missing or invalid" : string.Empty) +
                (string.IsNullOrEmpty(data.JobTitle) ? string.Empty : $"; job: {data.JobTitle}");
            // A linked contact appends its comment to the member's comment unless that text is
            // already there, capped at 4000 characters. In every other case the comment is
            // replaced.
            customer.AdminComment = hasLinkedContact && !string.IsNullOrEmpty(customer.AdminComment) && !customer.AdminComment.Contains(comment, StringComparison.Ordinal)
                ? CommonHelper.EnsureMaximumLength(customer.AdminComment + Environment.NewLine + comment, 4000)
                : comment;
        }

        // A password is written only for new customers or for those with no current password, so
        // existing passwords are never replaced.
        var setPassword = isNew || await _customerService.GetCurrentPasswordAsync(customer.Id) == null;

        if (fillIdentity && !hasLinkedContact)
            customer.Active = data.Active;

        // A store already recorded is kept. Only a missing one (zero) takes this run's store.
        customer.RegisteredInStoreId = customer.RegisteredInStoreId > 0 ? customer.RegisteredInStoreId : context.StoreId;
        if (fillIdentity)
        {
            // The activity date prefers last activity, then last login, then the source's update
            // time, and keeps the existing value when all are null.
            customer.LastActivityDateUtc = data.LastActivityUtc ?? data.LastLoginUtc ?? data.UpdatedOnUtc ?? customer.LastActivityDateUtc;
            if (data.LastLoginUtc.HasValue)
                customer.LastLoginDateUtc = data.LastLoginUtc;
        }

        if (isNew)
            if (data.CreatedOnUtc.HasValue)
                customer.CreatedOnUtc = data.CreatedOnUtc.Value;
        // Customers get a forced password change only when a random password is set for a real
        // email. Fixed-password mode and generated emails leave the flag off.
        if (setPassword)
            customer.MustChangePassword = settings.PasswordMode != PasswordMode.FixedPasswordFromSetting && !generated;

        // The customer is saved before the roles, password and addresses, which all link to it by
        // id.
        await _customerService.UpdateCustomerAsync(customer);

        var registered = await GetOrCreateRoleAsync(context, NopCustomerDefaults.RegisteredRoleName, null);
        await AddRoleAsync(customer, registered);

        // The guests role is removed only after the registered role is confirmed, so the customer
        // keeps at least one of them.
        var guests = await _customerService.GetCustomerRoleBySystemNameAsync(NopCustomerDefaults.GuestsRoleName);
        if (guests != null && await _customerService.IsInCustomerRoleAsync(customer, NopCustomerDefaults.GuestsRoleName) && (await _customerService.IsRegisteredAsync(customer)))
            await _customerService.RemoveCustomerRoleMappingAsync(customer, guests);

        if (setPassword)
            await SetPasswordAsync(context, customer);

        if (!string.IsNullOrWhiteSpace(settings.ExtraCustomerRoleSystemName))
        {
            // The extra role uses the setting as both its system name and its display name.
            registered = await GetOrCreateRoleAsync(context, settings.ExtraCustomerRoleSystemName, settings.ExtraCustomerRoleSystemName);
            await AddRoleAsync(customer, registered);
        }

        if (settings.ImportContactLabelsAsRoles)
            foreach (var label in data.Labels)
            {
                // Role system names are the prefix plus the label key. The display name comes from
                // the site's label list, matched ignoring case, or falls back to the key.
                var labelName = context.Site?.Labels.FirstOrDefault(item => string.Equals(item.Key, label, StringComparison.OrdinalIgnoreCase))?.DisplayName ?? label;
                registered = await GetOrCreateRoleAsync(context, WixMigrationDefaults.RolePrefix + label.Trim(), WixMigrationDefaults.RolePrefix + labelName.Trim());
                await AddRoleAsync(customer, registered);
            }

        // Default billing and shipping ids are replaced only when identity fields may be written
        // and the row is not a linked contact. Otherwise they are filled only when empty.
        await SaveAddressesAsync(context, customer, data, fillIdentity && !hasLinkedContact);

        // The placeholder check also catches customers whose stored email carries the placeholder
        // domain from an earlier run.
        var placeholderEmail = generated ||
            (customer.Email?.EndsWith($"@{WixMigrationDefaults.PlaceholderEmailDomain}", StringComparison.OrdinalIgnoreCase) ?? false);
        // The flag starts from the previous run and is only ever OR-ed, so a recorded subscription
        // stays true even when SubscribeAsync finds it already exists. The language falls back
        // from the customer's own to the default language and then to zero.
        var newsletter = ReadNewsletterFlag(map);

        if (settings.ImportNewsletterSubscriptions && !placeholderEmail && data.Newsletter)
            newsletter |= await SubscribeAsync(context, customer.Email, customer.LanguageId ?? context.DefaultLanguage?.Id ?? 0, data.NewsletterDate ?? now);

        // Recovery is queued only for real emails in the random-password-with-recovery mode. When
        // it is limited to customers with orders, member rows never qualify, because ReadMember
        // never sets HasOrders.
        var sendPasswordRecovery = !placeholderEmail && settings.PasswordMode == PasswordMode.RandomPasswordAndQueuePasswordRecovery &&
            (!settings.SendPasswordRecoveryOnlyToCustomersWithOrders || data.HasOrders);

        // Without a freshly set password, recovery is queued only for a linked contact whose
        // customer must change the password and has no "recovery sent" attribute yet.
        if (sendPasswordRecovery && !setPassword &&
            (!(hasLinkedContact && customer.MustChangePassword) ||
            await _services.GenericAttributeService.GetAttributeAsync<DateTime?>(customer, WixMigrationDefaults.PasswordRecoverySentAttribute) is not null))
            sendPasswordRecovery = false;

        if (sendPasswordRecovery)
            await _services.GenericAttributeService.SaveAttributeAsync(customer, WixMigrationDefaults.PasswordRecoveryPendingAttribute, context.Run.Id);

        // The extra JSON is rebuilt on each save. The linked contact id is copied forward so the
        // link survives later runs.
        var extra = new JsonObject { ["generatedEmail"] = generated, ["newsletter"] = newsletter };
        if (!string.IsNullOrEmpty(linkedContactId))
            extra["memberLinkedContactId"] = linkedContactId;

        await _services.MapService.SaveAsync(context.StoreId, entityType, row.SourceKey, NopEntityNames.Customer, customer.Id,
            context.Run.Id, ownedByPlugin, slug: customer.Email, updatedAt: data.UpdatedOnUtc, contentHash: hash,
            extraJson: extra.ToJsonString());

        // A member row maps its contact key to this customer only if the key has an id and no map
        // exists yet. The map is marked not plugin-created and carries the member's id as
        // memberLinkedContactId, which the contact row reads to merge.
        if (!string.IsNullOrEmpty(WixKey.Id(linkedContactKey)) && await _services.MapService.GetAsync(context.StoreId, linkedContactKey) == null)
            await _services.MapService.SaveAsync(context.StoreId, WixEntityType.Contact, linkedContactKey, NopEntityNames.Customer, customer.Id,
                context.Run.Id, false, slug: customer.Email, contentHash: string.Empty,
                extraJson: new JsonObject { ["memberLinkedContactId"] = id }.ToJsonString());

        // New customers and customers reached without a map of their own, such as a match by
        // email, count as inserted. Linked contacts and mapped updates count as updated.
        return isNew ? LoadResult.Inserted(customer.Id) : hasLinkedContact ? LoadResult.Updated(customer.Id)
            : map == null ? LoadResult.Inserted(customer.Id) : LoadResult.Updated(customer.Id);
    }

    protected async Task<LoadResult> LoadMemberAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        // Members waiting for deletion in Wix are skipped before any lookup.
        if (string.Equals(WixJson.Str(json, "status"), "PENDING_DELETION", StringComparison.OrdinalIgnoreCase))
            return LoadResult.Skipped("member is waiting to be deleted in Wix", 0);

        // The member's contactId becomes the linked contact key, or null when it is absent.
        var contactKey = WixJson.Str(json, "contactId");
        return await SaveCustomerAsync(context, row, WixEntityType.Member, ReadMember(json),
            string.IsNullOrEmpty(contactKey) ? null : WixKey.For("contact", contactKey));
    }

    protected async Task<LoadResult> LoadContactAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        var settings = context.Settings;

        // The contacts-mode filter applies only to contacts with no map yet. A contact already
        // mapped, including one linked by a member, is always processed. With the Customers mode
        // only contacts passing IsCustomerContact get through, and any other mode besides All
        // skips them.
        if (await _services.MapService.GetAsync(context.StoreId, row.SourceKey) == null &&
            (settings.ContactsMode switch
            {
                ContactsMode.Customers => IsCustomerContact(json),
                ContactsMode.All => true,
                _ => false
            }) == false)
            return LoadResult.Skipped("visitor contact wasn't imported; the add-on is running in members-only mode", 0);

        return await SaveCustomerAsync(context, row, WixEntityType.Contact, ReadContact(json), null);
    }

    public override MigrationStepType StepType => MigrationStepType.Customers;

    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);

        var settings = context.Settings;
        var site = context.Site;
        var roots = context.Step.Extracted;

        // Members extract first, then contacts.
        if (!(context.Step.ExtractCursor?.StartsWith("c:", StringComparison.Ordinal) ?? false) && settings.ImportMembers && site?.Satisfies(StepRequirement.Members) != false)
            roots = await ExtractPagedAsync(context, WixEndpoints.Members,
                new JsonObject { ["fieldsets"] = new JsonArray("FULL") },
                (member, position) => RootRow(context, WixEntityType.Member, WixKey.For("member", WixJson.Str(member, "id")), position, member), cursorPrefix: "m:");
        else if (!settings.ImportMembers)
            await LogAsync(context, MigrationLogLevel.Info, "Member import was turned off, so members were skipped.");

        // Contacts are sorted by ascending creation date, and their "c:" cursor lets an
        // interrupted extraction resume in the contacts phase. Each paged call returns the roots
        // value passed on to EndExtractAsync.
        if (settings.ContactsMode != ContactsMode.None && site?.Satisfies(StepRequirement.Contacts) != false)
            roots = await ExtractPagedAsync(context, WixEndpoints.Contacts, new JsonObject
            {
                ["query"] = new JsonObject
                {
                    ["sort"] = new JsonArray(new JsonObject { ["fieldName"] = "createdDate", ["order"] = "ASC" }),
                    ["fieldsets"] = new JsonArray("FULL")
                }
            }, (contact, position) => RootRow(context, WixEntityType.Contact, WixKey.For("contact", WixJson.Str(contact, "id")), position, contact), cursorPrefix: "c:");

        await EndExtractAsync(context, roots);
    }

    public override async Task LoadAsync(MigrationContext context)
    {
        // Member and contact rows load in shared batches. Each batch fetches its maps in one call,
        // and each row is sent to the loader for its entity type.
        await LoadRootsAsync(context, [WixEntityType.Member, WixEntityType.Contact], WixMigrationDefaults.LoadBatchCustomers,
            async batch => await _services.MapService.GetManyAsync(context.StoreId, batch.Select(row => row.SourceKey)),
            (row, json) => row.EntityType == WixEntityType.Member ? LoadMemberAsync(context, row, json) : LoadContactAsync(context, row, json));
    }

    /// <summary>
    /// One shape for members and contacts, so the save stays a single path.
    /// </summary>
    protected class CustomerData
    {
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        /// <summary>
        /// Used only when both FirstName and LastName are blank, and is then split into the two
        /// names.
        /// </summary>
        public string FullName { get; set; }
        public string Phone { get; set; }
        public string Company { get; set; }
        public string JobTitle { get; set; }
        /// <summary>
        /// Kept as raw text, and parsed in SaveCustomerAsync only as yyyy-MM-dd, yyyy-MM or yyyy.
        /// </summary>
        public string BirthDate { get; set; }
        /// <summary>
        /// Set only from contacts and used to pick the customer's language.
        /// </summary>
        public string Locale { get; set; }
        /// <summary>
        /// Defaults to true. ReadMember sets it to false only for a "PENDING" member.
        /// </summary>
        public bool Active { get; set; } = true;
        public DateTime? CreatedOnUtc { get; set; }
        public DateTime? UpdatedOnUtc { get; set; }
        public DateTime? LastLoginUtc { get; set; }
        public DateTime? LastActivityUtc { get; set; }
        public bool Newsletter { get; set; }
        public DateTime? NewsletterDate { get; set; }
        /// <summary>
        /// Set only by ReadContact, from IsCustomerContact, and used only to limit
        /// password-recovery emails.
        /// </summary>
        public bool HasOrders { get; set; }
        public string Comment { get; set; }
        /// <summary>
        /// Starts empty, so the label-role loop does nothing for members.
        /// </summary>
        public IList<string> Labels { get; set; } = [];

        /// <summary>
        /// One slot per address the source has, however many.
        /// </summary>
        public IList<(string Key, JsonElement Address, string Tag)> Addresses { get; } = [];
    }
}
