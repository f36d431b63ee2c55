using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Helpers;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Tests;

public class HtmlSanitizeTests
{
    [Fact]
    public void SanitizeDropsEventAndStyleAttributesAndKeepsTheTagWhole()
    {
        Assert.Equal("<p class=\"a\">x</p><img src=\"b.png\">",
            HtmlHelper.Sanitize("<p style=\"color:red\" class=\"a\">x</p><img src=\"b.png\" onerror=\"go()\">", true));
        Assert.Equal("<a href=\"&#x41;&#66;\" title=\"t\">y</a>",
            HtmlHelper.Sanitize("<a href=\"&#x41;&#66;\" onclick=\"go()\" title=\"t\">y</a>", true));
    }
}
