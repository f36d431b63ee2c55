/*
 * Maps the six migration entity types to fixed table names through nopCommerce's
 * name-compatibility hook and leaves every column name at its default.
 */
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using Nop.Data.Mapping;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Data;

/// <summary>
/// Koppelt de migratie-entiteiten aan hun eigen tabelnamen.
/// </summary>
public class BaseNameCompatibility : INameCompatibility
{
    /// <summary>
    /// This is an expression-bodied property, so every read builds a new dictionary, and changing a
    /// returned dictionary has no effect on later reads.
    /// </summary>
    public Dictionary<Type, string> TableNames => new()
    {
        { typeof(MigrationRun), "fwx_MigrationRun" },
        { typeof(MigrationStep), "fwx_MigrationStep" },
        { typeof(MigrationStaging), "fwx_MigrationStaging" },
        { typeof(MigrationMap), "fwx_MigrationMap" },
        { typeof(MigrationRedirect), "fwx_MigrationRedirect" },
        { typeof(MigrationLog), "fwx_MigrationLog" },
    };

    /// <summary>
    /// This dictionary is empty, so no column of these tables is renamed.
    /// </summary>
    public Dictionary<(Type type, string name), string> ColumnName => new();
}
