namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs;

/// <summary>
/// Result of loading one mapped row: its outcome, its nopCommerce entity id,
/// and a message such as the <see cref="LoadOutcome.Skipped"/> reason.
/// </summary>
public record LoadResult(LoadOutcome Outcome, int NopEntityId = 0, string Message = null)
{
    public static LoadResult Inserted(int id) => new(LoadOutcome.Inserted, id);
    public static LoadResult Updated(int id) => new(LoadOutcome.Updated, id);
    public static LoadResult Skipped(string message = null, int id = 0) => new(LoadOutcome.Skipped, id, message);
}
