/*
 * Provides lookups used while loading an order. It derives the nop order status, the custom order
 * number and a payment method system name from the Wix order JSON. It finds or creates the
 * customer, and creates hidden placeholder products for items deleted in Wix. All are pure reads
 * of the JSON plus the run settings, except the customer and placeholder lookups, which go through
 * the migration map and may insert records.
 */
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Services.Catalog;
using System.Text.Json;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Migrates Wix orders (summary records) and their parts.
/// </summary>
public partial class OrderMigrator : EntityMigratorBase
{
    /// <summary>
    /// Cancelled in Wix always wins. Any paid or refunded payment combined with shipped, delivered
    /// or no-shipping gives Complete. Otherwise the result is Processing, except for a Wix status
    /// of closed, which gives Pending. For example, Paid with NotYetShipped gives Processing.
    /// </summary>
    public static OrderStatus GetOrderStatus(JsonElement order, PaymentStatus paymentStatus, ShippingStatus shippingStatus)
    {
        var wixStatus = WixJson.Str(order, "status")?.ToUpperInvariant();

        if (wixStatus == WixOrderStatuses.Canceled)
            return OrderStatus.Cancelled;

        if ((paymentStatus == PaymentStatus.Paid || paymentStatus == PaymentStatus.PartiallyRefunded || paymentStatus == PaymentStatus.Refunded)
            && (shippingStatus == ShippingStatus.ShippingNotRequired || shippingStatus == ShippingStatus.Shipped || shippingStatus == ShippingStatus.Delivered))
            return OrderStatus.Complete;

        return wixStatus != WixOrderStatuses.Closed ? OrderStatus.Processing : OrderStatus.Pending;
    }

    protected static string? GetCustomOrderNumber(MigrationContext context, JsonElement order)
    {
        // A null return tells LoadOrderAsync to let nop generate the number after insert.
        if (context.Settings.OrderNumberMode == OrderNumberMode.NopGenerated)
            return null;

        var number = WixJson.Str(order, "number")?.Trim();

        // Without a Wix number, the id part of the order's Wix key is used instead.
        if (string.IsNullOrEmpty(number))
            number = WixKey.Id(WixKey.For(WixEntityType.Order, WixJson.Str(order, "id")));

        // A null prefix concatenates as empty, so the bare number is returned. A prefix of " W-"
        // is trimmed to give W-1001.
        return context.Settings.OrderNumberPrefix?.Trim() + number;
    }

    protected static string GetPaymentMethodSystemName(MigrationContext context, JsonElement order)
    {
        // When Wix payment methods are disabled, every order gets the single default system name.
        if (!context.Settings.PaymentMethodFromWix)
            return WixMigrationDefaults.PaymentMethodSystemName;

        var payments = GetPayments(order);

        // The last approved payment is preferred, then the first payment of any state. A default
        // JsonElement is not an Object, which is how "none found" is detected.
        var payment = payments.LastOrDefault(item => GetPaymentState(item) == "APPROVED");

        if (payment.ValueKind != JsonValueKind.Object)
            payment = payments.FirstOrDefault();

        // Gift card payments are named Giftcard, offline payments prefer their type description,
        // and online payments try several method and card fields. When there is no payment at all,
        // the name is Manual.
        var raw = payment.ValueKind != JsonValueKind.Object
            ? "Manual"
            : WixJson.Get(payment, "giftCard.id").HasValue ? "Giftcard"
            : WixJson.Bool(payment, "offlinePayment")
                ? WixJson.Str(payment, "typeDescription") ?? WixJson.Str(payment, "paymentMethod") ?? "Manual"
                : WixJson.Str(payment, "paymentMethod")
                  ?? WixJson.Str(payment, "typeDescription")
                  ?? WixJson.Str(payment, "cardDetails.cardType.displayValue")
                  ?? WixJson.Str(payment, "cardDetails.cardType.value")
                  ?? WixJson.Str(payment, "method")
                  ?? "Other";

        // Only letters and digits survive, so "Credit Card" becomes CreditCard, and an all-symbol
        // name falls back to Other.
        var sanitized = new string(raw.Where(char.IsLetterOrDigit).ToArray());

        if (string.IsNullOrEmpty(sanitized))
            sanitized = "Other";

        // All-uppercase names longer than 3 characters are title-cased, so PAYPAL becomes Paypal,
        // while a short name such as MC stays as it is.
        if (sanitized.All(char.IsUpper) && sanitized.Length > 3)
            sanitized = System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(sanitized.ToLowerInvariant());

        return CommonHelper.EnsureMaximumLength(WixMigrationDefaults.PaymentMethodPrefix + sanitized, 400);
    }

    /// <summary>
    /// Resolves the customer through the member mapping first, then the contact mapping. Otherwise
    /// it gets or creates a guest from the buyer email, which may be a placeholder when no valid
    /// email exists. Each warning is logged once per run.
    /// </summary>
    protected async Task<Customer?> GetCustomerAsync(MigrationContext context, JsonElement order)
    {
        var memberId = WixJson.Str(order, "buyerInfo.memberId");
        var contactId = WixJson.Str(order, "buyerInfo.contactId");

        var customer = await GetMappedCustomerAsync(context, string.IsNullOrEmpty(memberId) ? null : WixKey.For("member", memberId))
            ?? await GetMappedCustomerAsync(context, string.IsNullOrEmpty(contactId) ? null : WixKey.For("contact", contactId));

        if (customer != null)
            return customer;

        // This warning fires only when the run includes the customers step, since only then would
        // a member mapping be expected.
        if (!string.IsNullOrEmpty(memberId) && MigrationRunService.HasStep(context.Run, MigrationStepType.Customers))
            await WarnOnceAsync(context, "orderMemberUnmapped",
                "One or more orders reference a Wix member record that has no migrated account. Those orders are linked to a guest customer created from the order email address or buyer info, so they still appear under the customer listing with the same email address.");

        var email = WixJson.Str(order, "buyerInfo.email");
        var contact = WixJson.Get(order, "billingInfo.contactDetails") ?? WixJson.Get(order, "buyerInfo.contactDetails");

        // An email counts only if it is non-empty and passes nop's email check after trimming.
        var hasEmail = !string.IsNullOrEmpty(email) && CommonHelper.IsValidEmail(email.Trim());

        if (!hasEmail)
            await WarnOnceAsync(context, "orderNoEmail",
                "One or more orders have no buyer email address. Those orders are linked to a placeholder guest customer, so they still appear under the customer listing.");

        // The guest's name comes from billing contact details, or else buyer contact details. The
        // placeholder admin comment records the Wix order number.
        return await GetOrCreateGuestByEmailAsync(context, email, name: null,
            firstName: contact.HasValue ? WixJson.Str(contact.Value, "firstName") : null,
            lastName: contact.HasValue ? WixJson.Str(contact.Value, "lastName") : null,
            phone: null,
            createdOnUtc: WixJson.Date(order, "_createdDate") ?? WixJson.Date(order, "dateCreated"),
            adminComment: hasEmail ? null : "Placeholder customer for a Wix order without an email address. Original contact: " + WixJson.Str(order, "number"));
    }

    /// <summary>
    /// Returns a hidden product standing in for a Wix item that no longer exists. It is reused
    /// through the map under a key built from the product id, so all lines of the same deleted item
    /// share one product across orders.
    /// </summary>
    protected async Task<Product?> GetPlaceholderProductAsync(MigrationContext context, JsonElement line, string currencyCode)
    {
        var sku = HtmlHelper.Code(WixJson.Str(line, "productId"));
        var name = HtmlHelper.SingleLine(WixJson.Str(line, "productName.translated") ?? WixJson.Str(line, "productName.original")) ?? "Unknown Wix item";
        // The product id is used directly when present and at most 100 characters long. Otherwise
        // the first 32 characters of a hash of the id or name are used, in lower case.
        var keyPart = !string.IsNullOrEmpty(sku) && sku.Length <= 100 ? sku : WixRestClient.GetHash(sku ?? name)[..32].ToLowerInvariant();
        var key = WixMigrationDefaults.DeletedProductKeyPrefix + keyPart;

        var map = await _services.MapService.GetAsync(context.StoreId, key);

        var product = map != null ? await _productService.GetProductByIdAsync(map.NopEntityId) : null;

        // A mapped placeholder that was deleted in nop is replaced by a new one, and the map entry
        // is overwritten below.
        if (product != null && !product.Deleted)
            return product;

        var preset = WixJson.Str(line, "itemType.preset")?.ToUpperInvariant();

        product = new Product
        {
            ProductType = ProductType.SimpleProduct,
            ProductTemplateId = await context.GetOrAddAsync("producttemplate:first", async () =>
                (await _productTemplateService.GetAllProductTemplatesAsync()).FirstOrDefault()?.Id ?? 0),
            Name = CommonHelper.EnsureMaximumLength(name, 400),
            Sku = CommonHelper.EnsureMaximumLength(WixMigrationDefaults.PlaceholderSkuPrefix + keyPart, 400),
            AdminComment = $"Placeholder product for the Wix item '{WixJson.Str(line, "productName.original")}' ({sku}), which was deleted before the migration.",
            Price = await ToPrimaryAsync(context, WixJson.Money(line, "price"), currencyCode),
            Published = false,
            VisibleIndividually = false,
            IsGiftCard = preset == "GIFT_CARD",
            GiftCardType = GiftCardType.Virtual,
            IsShipEnabled = preset is not ("DONATION" or "TIP" or "GIFT_CARD") && WixJson.Bool(line, "physicalProperties.shippable", true),
            OrderMinimumQuantity = 1,
            OrderMaximumQuantity = 10000,
            CreatedOnUtc = DateTime.UtcNow,
            UpdatedOnUtc = DateTime.UtcNow,
        };

        await _productService.InsertProductAsync(product);

        await _services.MapService.SaveAsync(context.StoreId, WixEntityType.Product, key, "deleted-product", product.Id, context.Run.Id, slug: keyPart);

        return product;
    }

    public override MigrationStepType StepType => MigrationStepType.Orders;
}
