/*
 * Constants that identify the plugin: its system name, its folder name and a release number.
 */
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit;

public static class PluginInfo
{
    public const int ReleaseVersion = 100;
    public static string SystemName => "Misc.WixMigrationToolkit";
    public static string Folder => "MelveVo-WMT";
}
