/*
 * Turns an undo job's JSON options into the run to undo and a hard-delete flag.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs;

public static class MigrationUndoOptions
{
    public const string UndoRunIdKey = "UndoRunId";
    public const string HardDeleteKey = "HardDelete";

    /// <summary>
    /// Blank, malformed or keyless input all end in the UndoRunMissing exception, and HardDelete
    /// counts only when its value is true.
    /// </summary>
    public static (int UndoRunId, bool HardDelete) Read(string optionsJson)
    {
        JObject? json = null;
        try
        {
            json = string.IsNullOrWhiteSpace(optionsJson) ? null : JObject.Parse(optionsJson);
        }
        catch (JsonException) { }

        var undoRunId = json?.Value<int?>(UndoRunIdKey);
        if (!undoRunId.HasValue)
            throw new InvalidOperationException(WixMigrationMessages.UndoRunMissing);

        return (undoRunId.Value, json?.Value<bool?>(HardDeleteKey) == true);
    }
}
