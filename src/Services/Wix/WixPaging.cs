/*
 * Paging styles a Wix read may use: none, cursor or offset.
 */
using System.Text.Json;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;

public enum WixPaging
{
    None = 0,
    Cursor = 1,
    Offset = 2
}
