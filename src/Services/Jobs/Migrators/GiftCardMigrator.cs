/*
 * Copies Wix gift cards into nopCommerce gift cards in two phases. ExtractAsync pages through the
 * gift card endpoint, filtered to the amount card type and the active status, and stages each card
 * as a root row keyed by its id. LoadAsync later passes the staged rows in batches to
 * LoadGiftCardAsync. That method resolves the currency and looks up an earlier import in the
 * cross-reference map. It then skips unchanged rows, builds or refreshes the card, and saves the
 * map entry with a content hash so a later run can detect changes.
 */
using System.Linq;
using System.Text.Json;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Migrates Wix gift cards as nopCommerce gift cards. The remaining balance is converted into the
/// primary store currency and becomes the gift card amount; a card is activated only when it is not
/// inactive, not expired and still has a positive balance. The original code, the initial value and
/// the currency are kept in the cross-reference map payload.
/// </summary>
public class GiftCardMigrator : EntityMigratorBase
{
    protected readonly IGiftCardService _giftCardService;

    public GiftCardMigrator(MigrationServices services, IGiftCardService giftCardService) : base(services)
    {
        _giftCardService = giftCardService;
    }

    protected async Task<LoadResult> LoadGiftCardAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        // The first non-null value wins, and the site currency is the last fallback, so
        // currencyCode can still be null when all three are missing.
        var currencyCode = WixJson.Str(json, "currencyCode") ?? WixJson.Str(json, "ledgerAmount") ?? context.Site?.CurrencyCode;
        var currency = await GetCurrencyAsync(context, currencyCode);

        // A blocked currency ends the row before any map lookup or write, so nothing is stored for
        // that card.
        if (IsCurrencyBlocked(context, currency, currencyCode))
            return LoadResult.Skipped($"The currency '{currencyCode}' of this gift card is not available on the Default store.", 0);

        var id = WixKey.Id(row.SourceKey);
        var code = WixJson.Str(json, "code") ?? string.Empty;
        // Without lastCharacters, the suffix is the trailing run of letters and digits of the
        // code: "AB-12X9" gives "12X9", and a code ending in a hyphen gives an empty suffix.
        var suffix = WixJson.Str(json, "lastCharacters")
                     ?? new string(code.Reverse().TakeWhile(char.IsLetterOrDigit).Reverse().ToArray());
        var updatedAt = WixJson.Date(json, "_updatedDate");
        // The hash of the raw staged JSON is saved with the map entry and compared by ShouldUpdate
        // on later runs.
        var hash = MigrationMapService.GetContentHash(row.Json);

        var map = await _services.MapService.GetAsync(context.StoreId, row.SourceKey);
        // If the mapped gift card no longer exists, giftCard is null here and the card is inserted
        // again as a new one.
        var giftCard = map == null ? null : await _giftCardService.GetGiftCardByIdAsync(map.NopEntityId);

        if (giftCard != null && !ShouldUpdate(context, map!, updatedAt, hash))
            return LoadResult.Skipped(null, giftCard.Id);

        // Only the balance is converted to the primary currency; the initial value stays in the
        // card's own currency, which is why the message and the payload pair it with currencyCode.
        var balance = await ToPrimaryAsync(context, WixJson.MoneyN(json, "balance") ?? 0, currencyCode);
        var initial = WixJson.MoneyN(json, "initialValue") ?? 0;
        var expirationDate = WixJson.Date(json, "expirationDate");
        var inactive = WixJson.Date(json, "inactive");
        // Any value under "inactive" makes the card inactive, and so does an expiration date that
        // is not later than the current UTC time.
        var active = inactive == null && (expirationDate == null || expirationDate.Value > DateTime.UtcNow);
        var ledgerNote = WixJson.Str(json, "ledgerTransactions");
        // Parts that are null or whitespace are dropped, so without a message or note the text is
        // just the migration line.
        var message = string.Join(System.Environment.NewLine, new[]
        {
            WixJson.Str(json, "message") ?? WixJson.Str(json, "note"),
            $"Migrated from Wix gift card {code} - initial value {initial.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} {currencyCode}" +
                (string.IsNullOrEmpty(ledgerNote) ? string.Empty : $"{System.Environment.NewLine}{ledgerNote}") +
                (expirationDate == null ? string.Empty : $"{System.Environment.NewLine}Expiration date on the Wix side: {expirationDate.Value:d}")
        }.Where(text => !string.IsNullOrWhiteSpace(text)));

        var isNew = giftCard == null;

        // The initializer runs only for new cards, so an updated card keeps its coupon code and
        // creation date.
        giftCard ??= new GiftCard
        {
            GiftCardCouponCode = CommonHelper.EnsureMaximumLength((WixMigrationDefaults.GiftCardCodePrefix + suffix + '-' + (id.Length > 8 ? id[..8] : id)).ToUpperInvariant(), 100),
            CreatedOnUtc = WixJson.Date(json, "_createdDate") ?? DateTime.UtcNow,
            PurchasedWithOrderItemId = null,
            IsRecipientNotified = false
        };

        giftCard.GiftCardType = GiftCardType.Virtual;
        giftCard.Amount = balance;
        // A zero balance leaves the card deactivated even when the card itself is active.
        giftCard.IsGiftCardActivated = active && balance > 0;
        giftCard.RecipientName = HtmlHelper.SingleLine(WixJson.Str(json, "recipientName") ?? WixJson.Str(json, "recipientFirstName"));
        giftCard.RecipientEmail = WixJson.Str(json, "recipientEmail") ?? WixJson.Str(json, "recipient");
        giftCard.SenderName = HtmlHelper.SingleLine(WixJson.Str(json, "senderName") ?? WixJson.Str(json, "senderFirstName")) ?? context.Site?.SiteName;
        giftCard.SenderEmail = WixJson.Str(json, "senderEmail") ?? WixJson.Str(json, "sender") ?? context.Site?.Email;
        giftCard.Message = message;

        if (isNew)
            await _giftCardService.InsertGiftCardAsync(giftCard);
        else
            await _giftCardService.UpdateGiftCardAsync(giftCard);

        var payload = new System.Text.Json.Nodes.JsonObject
        {
            ["code"] = code,
            ["lastCharacters"] = suffix,
            ["orderId"] = WixJson.Str(json, "order"),
            ["initialValue"] = initial,
            ["currencyCode"] = currencyCode
        };

        // An existing entry keeps its CreatedByPlugin flag; new entries are marked as created by
        // the plugin. The coupon code is saved alongside the entity id.
        await _services.MapService.SaveAsync(context.StoreId, WixEntityType.GiftCard, row.SourceKey, WixMigrationDefaults.GiftCardsCollection, giftCard.Id, context.Run.Id,
            map?.CreatedByPlugin ?? true, giftCard.GiftCardCouponCode, 0, updatedAt, hash, payload.ToJsonString());

        return isNew ? LoadResult.Inserted(giftCard.Id) : LoadResult.Updated(giftCard.Id);
    }

    public override MigrationStepType StepType => MigrationStepType.GiftCards;

    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);

        var filter = new System.Text.Json.Nodes.JsonObject
        {
            ["filter"] = new System.Text.Json.Nodes.JsonObject
            {
                ["$and"] = new System.Text.Json.Nodes.JsonArray(new System.Text.Json.Nodes.JsonObject
                {
                    ["cardType"] = WixMigrationDefaults.GiftCardTypeAmount,
                    ["status"] = WixMigrationDefaults.ActiveGiftCardStatus
                })
            }
        };

        var count = await ExtractPagedAsync(context, WixEndpoints.GiftCards, filter, (card, position) =>
            RootRow(context, WixEntityType.GiftCard, WixKey.For(WixMigrationDefaults.GiftCardsCollection, WixJson.Str(card, "id")), position, card));

        await EndExtractAsync(context, count);
    }

    public override async Task LoadAsync(MigrationContext context)
    {
        await WarnOnceAsync(context, WixMigrationDefaults.Warning_NoGiftCardExportEndpoint, "Gift cards are imported as nopCommerce gift cards with their Wix code as the coupon code.");

        // Each batch is limited to LoadBatchDefault rows, and each row's JSON is handed to
        // LoadGiftCardAsync.
        await LoadRootsAsync(context, new[] { WixEntityType.GiftCard }, WixMigrationDefaults.LoadBatchDefault, null, (row, json) => LoadGiftCardAsync(context, row, json));
    }
}
