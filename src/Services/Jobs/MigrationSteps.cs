/*
 * Holds fixed metadata about migration steps: a table of the requirements each step type needs,
 * the list of steps a user may pick, and a check of whether the current settings switch a step on.
 * The three public members work independently and keep no state beyond the static table, which
 * they only read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs;

public static class MigrationSteps
{
    /// <summary>
    /// Site, Redirects, Undo and Clear need nothing, Customers and Discounts need two requirements
    /// each, and every other listed step needs exactly one.
    /// </summary>
    private static readonly Dictionary<MigrationStepType, StepRequirement[]> Requirements = new()
    {
        [MigrationStepType.Site] = Array.Empty<StepRequirement>(),
        [MigrationStepType.Locations] = [StepRequirement.Locations],
        [MigrationStepType.Categories] = [StepRequirement.Categories],
        [MigrationStepType.Brands] = [StepRequirement.Brands],
        [MigrationStepType.Products] = [StepRequirement.Stores],
        [MigrationStepType.Inventory] = [StepRequirement.Inventory],
        [MigrationStepType.Customers] = [StepRequirement.Members, StepRequirement.Contacts],
        [MigrationStepType.Discounts] = [StepRequirement.Coupons, StepRequirement.Discounts],
        [MigrationStepType.GiftCards] = [StepRequirement.GiftCards],
        [MigrationStepType.Orders] = [StepRequirement.Orders],
        [MigrationStepType.Blogs] = [StepRequirement.Blog],
        [MigrationStepType.SitePages] = [StepRequirement.PublicSite],
        [MigrationStepType.Redirects] = Array.Empty<StepRequirement>(),
        [MigrationStepType.Undo] = Array.Empty<StepRequirement>(),
        [MigrationStepType.Clear] = Array.Empty<StepRequirement>()
    };

    /// <summary>
    /// A step type missing from the table gets an empty list, so callers cannot tell an unmapped
    /// step from one with no requirements.
    /// </summary>
    public static IReadOnlyList<StepRequirement> GetRequirements(MigrationStepType stepType)
        => Requirements.TryGetValue(stepType, out var requirements) ? requirements : Array.Empty<StepRequirement>();

    /// <summary>
    /// Site, Undo and Clear are left out, and sorting by the enum's integer value gives a stable
    /// order that does not depend on declaration order.
    /// </summary>
    public static IList<MigrationStepType> GetSelectableSteps()
        => Enum.GetValues<MigrationStepType>()
            .Where(type => type != MigrationStepType.Site && type != MigrationStepType.Undo && type != MigrationStepType.Clear)
            .OrderBy(type => (int)type)
            .ToList();

    /// <summary>
    /// Some steps depend on more than their own flag, for example Brands is off when BrandMode is
    /// Ignore even if ImportBrands is true, Inventory is off whenever ImportProducts is true, and
    /// Customers with ImportMembers false and ContactsMode None is off. Site, Undo, Clear and any
    /// other value fall to false.
    /// </summary>
    public static bool IsSelectedBySettings(WixMigrationSettings settings, MigrationStepType stepType)
        => stepType switch
        {
            MigrationStepType.Locations => settings.ImportLocations,
            MigrationStepType.Categories => settings.ImportCategories,
            MigrationStepType.Brands => settings.ImportBrands && settings.BrandMode != BrandMode.Ignore,
            MigrationStepType.Products => settings.ImportProducts,
            MigrationStepType.Inventory => settings.ImportInventory && !settings.ImportProducts,
            MigrationStepType.Customers => settings.ImportCustomers && (settings.ImportMembers || settings.ContactsMode != ContactsMode.None),
            MigrationStepType.Discounts => settings.ImportDiscounts || settings.ImportDiscountRules,
            MigrationStepType.GiftCards => settings.ImportGiftCards,
            MigrationStepType.Orders => settings.ImportOrders,
            MigrationStepType.Blogs => settings.ImportBlogs,
            MigrationStepType.SitePages => settings.ImportSitePages,
            MigrationStepType.Redirects => settings.ImportRedirects || settings.ImportWixRedirects,
            _ => false
        };
}
