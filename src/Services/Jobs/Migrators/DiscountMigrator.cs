/*
 * Moves Wix coupons and discount rules into nopCommerce discounts in two phases. ExtractAsync
 * pages both Wix collections into staging rows, coupons first. LoadAsync sends each staged row to
 * LoadCouponAsync or LoadRuleAsync by its entity type. Both loaders use GetDiscountAsync to find
 * or create the mapped discount, ask ShouldUpdate with a content hash before rewriting it, and
 * save the discount. They then attach products or categories and write the migration map with the
 * hash. Features nopCommerce cannot model either skip the row with a warning or are written into
 * the discount's admin comment.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Discounts;
using Nop.Services.Catalog;
using Nop.Services.Discounts;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Migrates Wix coupons and promotions into nopCommerce discounts.
/// </summary>
public class DiscountMigrator : EntityMigratorBase
{
    /// <summary>
    /// Cursor prefix for the coupon phase, passed to ExtractPagedAsync. It keeps coupon cursors
    /// apart from rule cursors in the saved extract cursor.
    /// </summary>
    private const string CouponsCursor = "coupons|";

    /// <summary>
    /// ExtractAsync checks the saved cursor for this prefix to tell that a resumed run had already
    /// reached the rules phase.
    /// </summary>
    private const string RulesCursor = "rules|";

    protected readonly ICategoryService _categoryService;

    protected readonly IDiscountService _discountService;

    protected readonly IProductService _productService;

    public DiscountMigrator(MigrationServices services,
        ICategoryService categoryService,
        IDiscountService discountService,
        IProductService productService) : base(services)
    {
        _categoryService = categoryService;
        _discountService = discountService;
        _productService = productService;
    }

    public override MigrationStepType StepType => MigrationStepType.Discounts;

    /// <summary>
    /// Stages coupons and then discount rules, each only when enabled in the settings and
    /// supported by the site. A run resumed in the rules phase does not fetch coupons again.
    /// </summary>
    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);

        var settings = context.Settings;
        var site = context.Site;
        var roots = context.Step.Extracted;

        // Coupons run when the saved cursor is null or lacks the rules prefix; the ?? false turns
        // a null cursor into "not in rules". A null site gives null == false, which is false, so
        // extraction goes ahead when site information is absent.
        if (!(context.Step.ExtractCursor?.StartsWith(RulesCursor, StringComparison.Ordinal) ?? false)
            && settings.ImportDiscounts)
            if (site?.Satisfies(StepRequirement.Coupons) == false)
                await WarnAsync(context, "Coupons are not available for this site; they were skipped.", null, null, 0);
            else
                roots = await ExtractPagedAsync(context, WixEndpoints.Coupons,
                    new JsonObject { ["query"] = new JsonObject { ["fieldsets"] = "FULL" } },
                    (coupon, position) => RootRow(context, WixEntityType.Coupon,
                        WixKey.For(WixKey.Coupon, WixJson.Str(coupon, "_id")), position, coupon),
                    null, CouponsCursor);

        // Rules are checked on their own setting, whatever the cursor says, so a run resumed in
        // the rules phase still reaches them.
        if (settings.ImportDiscountRules)
            if (site?.Satisfies(StepRequirement.Discounts) == false)
                await WarnAsync(context, "Discount rules are not available for this site; they were skipped.", null, null, 0);
            else
                roots = await ExtractPagedAsync(context, WixEndpoints.DiscountRules,
                    new JsonObject { ["query"] = new JsonObject() },
                    (rule, position) => RootRow(context, WixEntityType.DiscountRule,
                        WixKey.For(WixKey.DiscountRule, WixJson.Str(rule, "_id")), position, rule),
                    null, RulesCursor);

        await EndExtractAsync(context, roots);
    }

    public override async Task LoadAsync(MigrationContext context)
    {
        // Every row that is not a coupon goes to LoadRuleAsync, so this dispatch relies on
        // LoadRootsAsync passing only the two listed entity types.
        await LoadRootsAsync(context, new[] { WixEntityType.Coupon, WixEntityType.DiscountRule },
            WixMigrationDefaults.LoadBatchDefault, null,
            (row, json) => row.EntityType == WixEntityType.Coupon
                ? LoadCouponAsync(context, row, json)
                : LoadRuleAsync(context, row, json));
    }

    /// <summary>
    /// Converts one Wix coupon into a nopCommerce discount that requires its code. Coupons with
    /// limits nopCommerce cannot model are skipped; those with a minimum spend are imported
    /// inactive the first time.
    /// </summary>
    protected async Task<LoadResult> LoadCouponAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        var settings = context.Settings;
        // A missing coupon object falls back to a default JsonElement rather than null, so the
        // reads below need no null check.
        var coupon = WixJson.Get(json, "coupon") ?? default;

        var code = HtmlHelper.Code(WixJson.Str(coupon, "code"));
        // The name comes from the coupon's name, then the row's internalLabel, then the cleaned
        // code, then the staging source key.
        var name = HtmlHelper.SingleLine(WixJson.Str(coupon, "name") ?? WixJson.Str(json, "internalLabel"))
                   ?? code ?? row.SourceKey;
        // A coupon counts as expired when Wix archived it or when its end date is already past in
        // UTC.
        var expired = WixJson.Bool(json, "archived", false)
                      || (WixJson.EpochMs(coupon, "endDate") is { } end && end < DateTime.UtcNow);

        if (string.IsNullOrEmpty(code)) return LoadResult.Skipped("Coupon has no code.", 0);

        if (expired && !settings.ImportExpiredCoupons) return LoadResult.Skipped("Coupon has expired.", 0);

        // Either field being present skips the coupon. The warning names maximum redemptions
        // whenever that field exists and names the spending minimum only otherwise.
        if (WixJson.Dec(coupon, "minSpend") is not null || WixJson.Get(coupon, "maxRedemptions") is not null)
        {
            await WarnAsync(context,
                $"Coupon '{code}' uses {(WixJson.Get(coupon, "maxRedemptions") is null ? "a spending minimum" : "maximum redemptions")}, which cannot be migrated.",
                WixEntityType.Coupon, row.SourceKey, 0);
            return LoadResult.Skipped("Coupon uses an unsupported limit.", 0);
        }

        var amount = WixJson.Dec(coupon, "amount");

        // Only fixed amounts depend on currency; percentage and free-shipping coupons pass this
        // check whatever the site currency is.
        if (amount.HasValue && IsCurrencyBlocked(context, context.SiteCurrency, context.Site?.CurrencyCode))
            return LoadResult.Skipped("Coupon amount is in a blocked currency.", 0);

        // The hash covers the raw staged JSON. Coupons pass no last-updated date, so ShouldUpdate
        // decides from the map and the hash.
        var hash = MigrationMapService.GetContentHash(row.Json);
        (var discount, var inserted, var map) = await GetDiscountAsync(context, row.SourceKey);
        if (!inserted && !ShouldUpdate(context, map, null, hash))
            return LoadResult.Skipped(null, discount.Id);

        // The warning uses the full code before it is cut to 100 characters below.
        if (code.Length > 100)
            await WarnAsync(context, $"Coupon code '{code}' exceeded 100 characters.", WixEntityType.Coupon,
                row.SourceKey);

        // Example: name "Summer" and code "SUMMER10" give "Summer (SUMMER10)". When the name
        // equals the code ignoring case, as it does when the name fell back to the code, only the
        // name is used. The result is capped at 200 characters.
        discount.Name = CommonHelper.EnsureMaximumLength(
            string.Equals(name, code, StringComparison.OrdinalIgnoreCase) ? name : $"{name} ({code})", 200);
        discount.RequiresCouponCode = true;
        discount.CouponCode = CommonHelper.EnsureMaximumLength(code, 100);
        discount.StartDateUtc = WixJson.EpochMs(coupon, "startDate");
        discount.EndDateUtc = WixJson.EpochMs(coupon, "endDate");

        var hasMinimum = WixJson.Dec(coupon, "minimumSubtotal") is > 0m;
        // Without a minimum, IsActive follows Wix. With one, a new discount is forced inactive; an
        // existing one keeps its current nopCommerce state only while Wix still has it active.
        var active = WixJson.Bool(coupon, "active", true) && !expired;

        // nopCommerce does not enforce the minimum spend, so a new coupon that has one starts inactive.
        discount.IsActive = hasMinimum ? !inserted && discount.IsActive && active : active;

        // Coupons are never cumulative, while rules below always are.
        discount.IsCumulative = false;
        discount.VendorId = null;
        discount.AppliedToSubCategories = false;
        // A coupon Wix caps to one item per order becomes a discount limited to one discounted
        // item.
        discount.MaximumDiscountedQuantity = WixJson.Bool(coupon, "capAmountPerOrder", false) ? 1 : null;

        var cycles = WixJson.Int(coupon, "totalCycles");
        var perUser = WixJson.Int(coupon, "maxCyclesPerUser");

        // A total limit wins over a per-customer one. With totalCycles 50 and maxCyclesPerUser 2
        // the discount gets NTimesOnly with 50, and the per-customer figure survives only in the
        // note added further down.
        if (cycles is > 0)
        {
            discount.DiscountLimitation = DiscountLimitationType.NTimesOnly;
            discount.LimitationTimes = cycles.Value;
        }
        else if (perUser is > 0)
        {
            discount.DiscountLimitation = DiscountLimitationType.NTimesPerCustomer;
            discount.LimitationTimes = perUser.Value;
        }
        else
        {
            discount.DiscountLimitation = DiscountLimitationType.Unlimited;
            discount.LimitationTimes = 0;
        }

        // The scope is lowercased so the switch and checks below compare exactly. The selection is
        // read as one string and later passed as a single-item list.
        var scope = WixJson.Str(coupon, "productDiscountScope")?.ToLowerInvariant();
        var productIds = WixJson.Str(coupon, "allProductsDiscountSelection");
        var notes = new StringBuilder($"Imported from Wix coupon {WixKey.Id(row.SourceKey)}: {name}");

        // Free shipping overrides scope and amount: it becomes 100 percent off shipping, and
        // products or categories are never assigned.
        if (WixJson.Bool(coupon, "freeShipping", false))
        {
            discount.DiscountType = DiscountType.AssignedToShipping;
            discount.UsePercentage = true;
            discount.DiscountPercentage = 100;
            discount.DiscountAmount = 0;
            notes.AppendLine().Append("Free shipping coupon.");
        }
        else
        {
            // Product or category scope applies only when the selection is non-empty. Example:
            // scope "categories" with an empty selection falls back to the order subtotal.
            discount.DiscountType = scope switch
            {
                "products" when !string.IsNullOrEmpty(productIds) => DiscountType.AssignedToSkus,
                "categories" when !string.IsNullOrEmpty(productIds) => DiscountType.AssignedToCategories,
                _ => DiscountType.AssignedToOrderSubTotal,
            };

            // A fixed amount is converted through ToPrimaryAsync. Otherwise the percentage is
            // rounded to four places, and a missing percentage gives 0.
            if (amount is { } value)
            {
                discount.UsePercentage = false;
                discount.DiscountAmount = await ToPrimaryAsync(context, value);
                discount.DiscountPercentage = 0;
            }
            else
            {
                discount.UsePercentage = true;
                discount.DiscountPercentage = Math.Round(WixJson.Dec(coupon, "percentage") ?? 0m, 4);
                discount.DiscountAmount = 0;
            }
        }

        discount.MaximumDiscountAmount = null;

        // Scopes other than products and categories have no nopCommerce match and are only
        // recorded in the admin comment.
        if (!string.IsNullOrEmpty(scope) && scope is not "products" and not "categories")
            notes.AppendLine().Append($"Wix limited this coupon to {WixJson.Str(coupon, "scopeLabel")} {scope} {productIds}.");

        if (WixJson.Dec(coupon, "minimumSubtotal") is { } spend && spend > 0)
            notes.AppendLine().Append($"Wix required a spend of {spend.ToString(System.Globalization.CultureInfo.InvariantCulture)} {context.Site?.CurrencyCode}");

        if (WixJson.Bool(coupon, "capAmountPerOrder", false))
            notes.AppendLine().Append("Wix applied this coupon to one item per order.");

        if (cycles is > 0 && perUser is > 0)
            notes.AppendLine().Append($"Wix: {perUser} cycles per customer, {cycles} cycles in total.");

        if (WixJson.Bool(coupon, "allowAdditionalCustomerCheckout", false))
            notes.AppendLine().Append("Wix let further coupons be combined; nopCommerce does not model that.");

        // The count of cycles already used is read from the outer row, not from the coupon object.
        if (WixJson.Int(json, "cycleCount") is { } used)
            notes.AppendLine().Append($"Wix recorded {used} cycles already used.");

        if (expired) notes.AppendLine().Append("Imported as archived on Wix.");

        discount.AdminComment = notes.ToString();

        // A new discount is mapped right after insert, with no date and an empty hash, so
        // GetDiscountAsync finds it on a later run even if the assignments below fail. The final
        // save replaces the empty hash.
        if (inserted)
        {
            await _discountService.InsertDiscountAsync(discount);
            await _services.MapService.SaveAsync(context.StoreId, WixEntityType.Coupon, row.SourceKey,
                MigrationMapService.DiscountEntityName, discount.Id, context.Run.Id, true, code, 0,
                null, string.Empty);
        }
        else
        {
            await _discountService.UpdateDiscountAsync(discount);
        }

        // Warns only when the inactive state was forced: a new coupon that Wix had active and that
        // carries a minimum.
        if (hasMinimum && inserted && active)
            await WarnAsync(context,
                $"Coupon '{code}' has a minimum spend nopCommerce does not enforce, so it was imported inactive.",
                WixEntityType.Coupon, row.SourceKey, discount.Id);

        // Assignments run after the insert because the mapping rows need discount.Id.
        switch (discount.DiscountType)
        {
            case DiscountType.AssignedToSkus:
                if (await AssignProductsAsync(context, discount, [productIds]) == 0)
                    await WarnAsync(context, $"Coupon '{code}' could not be assigned to any of its products.", WixEntityType.Coupon, row.SourceKey, discount.Id);

                break;

            case DiscountType.AssignedToCategories:
                if (await AssignCategoriesAsync(context, discount, [productIds]) == 0)
                    await WarnAsync(context, $"Coupon '{code}' could not be assigned to any of its categories.", WixEntityType.Coupon, row.SourceKey, discount.Id);

                break;
        }

        // CreatedByPlugin is kept from an existing map and is true for a new mapping. This save
        // also records the creation date and the hash that ShouldUpdate compares on later runs.
        await _services.MapService.SaveAsync(context.StoreId, WixEntityType.Coupon, row.SourceKey,
            MigrationMapService.DiscountEntityName, discount.Id, context.Run.Id, map?.CreatedByPlugin ?? true, code, 0,
            WixJson.EpochMs(json, "dateCreated"), hash);
        return inserted ? LoadResult.Inserted(discount.Id) : LoadResult.Updated(discount.Id);
    }

    /// <summary>
    /// Converts one Wix discount rule into an automatic nopCommerce discount with no code. Only
    /// the rule's first discount is used. A rule whose condition nopCommerce cannot model is
    /// imported inactive the first time.
    /// </summary>
    protected async Task<LoadResult> LoadRuleAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        var name = HtmlHelper.SingleLine(WixJson.Str(json, "name")) ?? row.SourceKey;
        var discounts = WixJson.Nodes(json, "discounts");
        // An empty discounts list gives a default JsonElement whose ValueKind is Undefined, so the
        // check below skips the rule.
        var rule = discounts.FirstOrDefault();
        var logic = WixJson.Get(json, "conditionLogic") ?? default;

        if (rule.ValueKind != JsonValueKind.Object)
            return LoadResult.Skipped("Rule has no discount.", 0);

        var type = WixJson.Str(rule, "type")?.ToUpperInvariant();

        // Buy-X-get-Y rules and any custom condition, at any depth, are skipped outright instead
        // of being imported inactive.
        if (type is ("BUY_X_GET_Y" or "BUY_X_GET_Y_FREE") || HasCustomTrigger(logic))
        {
            await WarnAsync(context,
                $"Rule '{name}' used unsupported type {type}{(HasCustomTrigger(logic) ? " with a custom condition" : string.Empty)}.",
                WixEntityType.DiscountRule, row.SourceKey, 0);
            return LoadResult.Skipped($"{type} is not supported.", 0);
        }

        // Only FIXED_AMOUNT rules depend on currency; every other type is imported as a
        // percentage.
        if (type == "FIXED_AMOUNT" && IsCurrencyBlocked(context, context.SiteCurrency, context.Site?.CurrencyCode))
            return LoadResult.Skipped("Rule amount is in a blocked currency.", 0);

        var hash = MigrationMapService.GetContentHash(row.Json);
        (var discount, var inserted, var map) = await GetDiscountAsync(context, row.SourceKey);
        // Rules pass Wix's lastUpdated date to ShouldUpdate along with the hash.
        if (!inserted && !ShouldUpdate(context, map, WixJson.Date(json, "lastUpdated"), hash))
            return LoadResult.Skipped(null, discount.Id);

        var productIds = new List<string>();
        var categoryIds = new List<string>();
        var objectType = WixJson.Str(rule, "appliesTo")?.ToUpperInvariant();

        // Product ids and category texts are gathered from every condition group of the first
        // discount. AllTexts flattens whatever shape the categories value has.
        foreach (var group in WixJson.Nodes(rule, "conditions"))
        {
            productIds.AddRange(WixJson.Strings(group, "productIds"));
            if (WixJson.Get(group, "categories") is { } req)
                categoryIds.AddRange(AllTexts(req));
        }

        discount.Name = CommonHelper.EnsureMaximumLength(name, 200);
        discount.RequiresCouponCode = false;
        discount.CouponCode = null;
        discount.StartDateUtc = WixJson.Date(json, "effectiveDate");
        discount.EndDateUtc = WixJson.Date(json, "expirationDate");

        // The trigger is null for an unknown or absent condition type. A NESTED or GROUP with
        // nothing describable gives an empty string, which is treated the same as null.
        var trigger = DescribeTrigger(logic);

        // A rule meant for specific items that names none would apply to nothing.
        var unassigned = objectType == "SPECIFIC_ITEMS" && !productIds.Any() && !categoryIds.Any();
        var unconditional = string.IsNullOrEmpty(trigger) && !unassigned;
        // A rule is enabled when its enabled flag is missing or true and its status is not
        // INACTIVE in any letter case.
        var enabled = WixJson.Bool(json, "enabled", true) &&
                      !string.Equals(WixJson.Str(json, "status"), "INACTIVE", StringComparison.OrdinalIgnoreCase);

        // Example: a new rule with a subtotal trigger gets IsActive false. On a rerun it keeps
        // whatever state it has in nopCommerce while Wix keeps it enabled.
        discount.IsActive = unconditional ? enabled : !inserted && discount.IsActive && enabled;

        discount.IsCumulative = true;
        discount.VendorId = null;
        discount.AppliedToSubCategories = false;
        discount.MaximumDiscountedQuantity = null;
        discount.MaximumDiscountAmount = null;
        discount.DiscountLimitation = DiscountLimitationType.Unlimited;
        discount.LimitationTimes = 0;
        // When a rule names both products and categories, the products win and the categories are
        // not assigned.
        discount.DiscountType = objectType == "SPECIFIC_ITEMS" && productIds.Any()
            ? DiscountType.AssignedToSkus
            : objectType == "SPECIFIC_ITEMS" && categoryIds.Any()
                ? DiscountType.AssignedToCategories
                : DiscountType.AssignedToOrderSubTotal; // The whole order, when no items are named.

        // Any type other than FIXED_AMOUNT is treated as a percentage, rounded to four places. A
        // missing discountValue gives 0 in either branch.
        if (type == "FIXED_AMOUNT")
        {
            discount.UsePercentage = false;
            discount.DiscountAmount = await ToPrimaryAsync(context, WixJson.Dec(rule, "discountValue") ?? 0);
            discount.DiscountPercentage = 0;
        }
        else
        {
            discount.UsePercentage = true;
            discount.DiscountPercentage = Math.Round(WixJson.Dec(rule, "discountValue") ?? 0m, 4);
            discount.DiscountAmount = 0;
        }

        var notes = new StringBuilder($"Imported from Wix discount rule {WixKey.Id(row.SourceKey)}: {name}, status {WixJson.Str(json, "status")}");

        if (unassigned)
            notes.AppendLine().Append("Wix limited this rule to specific items but listed none.");

        if (!string.IsNullOrEmpty(trigger))
            notes.AppendLine().Append($"Wix triggers on {trigger}");

        // Only the first discount was converted above, so the extra ones exist only in this note.
        if (discounts.Count > 1)
            notes.AppendLine().Append($"Wix rule held {discounts.Count} discounts; only the first was imported.");

        if (WixJson.Int(json, "priority") is { } priority)
            notes.AppendLine().Append($"Wix priority {priority}.");

        discount.AdminComment = notes.ToString();

        if (inserted)
        {
            await _discountService.InsertDiscountAsync(discount);
            await _services.MapService.SaveAsync(context.StoreId, WixEntityType.DiscountRule, row.SourceKey,
                MigrationMapService.DiscountEntityName, discount.Id, context.Run.Id, true, name, 0,
                null, string.Empty);
        }
        else
        {
            await _discountService.UpdateDiscountAsync(discount);
        }

        // Warns only when the inactive state was forced on a newly inserted rule that Wix had
        // enabled.
        if (!unconditional && inserted && enabled)
            await WarnAsync(context,
                unassigned
                    ? $"Rule '{name}' was limited to specific items but listed none, so it was imported inactive."
                    : $"Rule '{name}' triggers on {trigger}, which nopCommerce cannot model, so it was imported inactive.",
                WixEntityType.DiscountRule, row.SourceKey, discount.Id);

        // A zero product count is not checked here. A zero category count triggers a warning,
        // because the rule then matches nothing.
        if (discount.DiscountType == DiscountType.AssignedToSkus)
            await AssignProductsAsync(context, discount, productIds);
        else if (discount.DiscountType == DiscountType.AssignedToCategories &&
                 await AssignCategoriesAsync(context, discount, categoryIds) == 0)
            await WarnAsync(context,
                $"Rule '{name}' could not be assigned to any of its categories, so it now applies to nothing.",
                WixEntityType.DiscountRule, row.SourceKey, discount.Id);

        // This closing save stores the lastUpdated date and the hash, and keeps the earlier
        // CreatedByPlugin value when a map already existed.
        await _services.MapService.SaveAsync(context.StoreId, WixEntityType.DiscountRule, row.SourceKey,
            MigrationMapService.DiscountEntityName, discount.Id, context.Run.Id, map?.CreatedByPlugin ?? true, name, 0,
            WixJson.Date(json, "lastUpdated"), hash);
        return inserted ? LoadResult.Inserted(discount.Id) : LoadResult.Updated(discount.Id);
    }

    /// <summary>
    /// Assigns the discount to each named product that has been migrated and returns how many
    /// of them were found.
    /// </summary>
    protected async Task<int> AssignProductsAsync(MigrationContext context, Discount discount,
        IEnumerable<string> productIds)
    {
        // Blank ids are dropped and duplicates are removed ignoring case. An id with no migrated
        // product maps to 0 and is not counted. A product already linked to the discount is
        // counted but not linked again. Example: ids "a", "A", "", "b" with only "a" migrated give
        // 1.
        var count = 0;
        foreach (var id in productIds.Where(id => !string.IsNullOrEmpty(id)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var productId = await _services.MapService.GetNopIdAsync(context.StoreId, WixKey.For(WixKey.Product, id));
            if (productId == 0) continue;
            count++;

            if (await _productService.GetDiscountAppliedToProductAsync(productId, discount.Id) is null)
                await _productService.InsertDiscountProductMappingAsync(new DiscountProductMapping
                {
                    DiscountId = discount.Id,
                    EntityId = productId,
                });
        }

        return count;
    }

    /// <summary>
    /// Works like AssignProductsAsync but looks up category keys and writes category mappings; the
    /// count includes categories that were already linked.
    /// </summary>
    protected async Task<int> AssignCategoriesAsync(MigrationContext context, Discount discount,
        IEnumerable<string> categoryIds)
    {
        var count = 0;
        foreach (var id in categoryIds.Where(id => !string.IsNullOrEmpty(id)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var categoryId = await _services.MapService.GetNopIdAsync(context.StoreId, WixKey.For(WixKey.Category, id));
            if (categoryId == 0) continue;
            count++;

            if (await _categoryService.GetDiscountAppliedToCategoryAsync(categoryId, discount.Id) is null)
                await _categoryService.InsertDiscountCategoryMappingAsync(new DiscountCategoryMapping
                {
                    DiscountId = discount.Id,
                    EntityId = categoryId,
                });
        }

        return count;
    }

    /// <summary>
    /// Fetches the mapped discount; if it has gone since the mapping was written, a fresh one is
    /// created rather than pointing at something that no longer exists.
    /// </summary>
    protected async Task<(Discount Discount, bool Inserted, MigrationMap? Map)> GetDiscountAsync(
        MigrationContext context, string key)
    {
        // When the map exists but its discount is gone, a new Discount is returned with Inserted
        // true and the old map. The callers then reuse that map's CreatedByPlugin value at their
        // final save.
        var map = await _services.MapService.GetAsync(context.StoreId, key);
        var existing = map is null ? null : await _discountService.GetDiscountByIdAsync(map.NopEntityId);
        return (existing ?? new Discount(), existing is null, map);
    }

    /// <summary>
    /// Renders a rule's buying condition plainly. Groups of conditions are joined; an unknown
    /// condition type gives null.
    /// </summary>
    protected static string? DescribeTrigger(JsonElement trigger)
    {
        // Conditions are described recursively. Example: a GROUP holding SUBTOTAL with minSubtotal
        // 50 and QUANTITY with minQuantity 2 gives "a subtotal from 50 to any and an item quantity
        // from 2 to any". Children that describe to null or empty are left out.
        return WixJson.Str(trigger, "type")?.ToUpperInvariant() switch
        {
            "SUBTOTAL" => $"a subtotal from {WixJson.Str(trigger, "minSubtotal") ?? "0"} to {WixJson.Str(trigger, "maxSubtotal") ?? "any"}",
            "QUANTITY" => $"an item quantity from {WixJson.Str(trigger, "minQuantity") ?? "0"} to {WixJson.Str(trigger, "maxQuantity") ?? "any"}",
            "NESTED" => string.Join(" and ", WixJson.Nodes(trigger, "discountRuleConditions").Select(DescribeTrigger).Where(t => !string.IsNullOrEmpty(t))),
            "GROUP" => string.Join(" and ", WixJson.Nodes(trigger, "conditions").Select(DescribeTrigger).Where(t => !string.IsNullOrEmpty(t))),
            "CUSTOM" => $"the custom condition {WixJson.Str(trigger, "stableConditionKey")}",
            _ => null,
        };
    }

    /// <summary>
    /// True when the condition, or any condition nested in it, is a custom one.
    /// </summary>
    protected static bool HasCustomTrigger(JsonElement trigger)
    {
        // Searches both child lists at every level, so a custom condition inside a nested group is
        // still found.
        return WixJson.Str(trigger, "type")?.ToUpperInvariant() == "CUSTOM"
               || WixJson.Nodes(trigger, "discountRuleConditions").Any(HasCustomTrigger)
               || WixJson.Nodes(trigger, "conditions").Any(HasCustomTrigger);
    }

    /// <summary>
    /// Yields every string value at any depth, in document order. Property names, numbers, booleans
    /// and nulls are ignored. Example: {"ids":["x",{"id":"y"}],"n":3} yields "x" then "y".
    /// </summary>
    protected static IEnumerable<string> AllTexts(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.String:
                yield return element.GetString()!;
                break;
            case JsonValueKind.Array:
                foreach (var item in element.EnumerateArray())
                foreach (var text in AllTexts(item))
                    yield return text;
                break;
            case JsonValueKind.Object:
                foreach (var property in element.EnumerateObject())
                foreach (var text in AllTexts(property.Value))
                    yield return text;
                break;
        }
    }
}
