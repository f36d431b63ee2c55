/*
 * Checks HtmlHelper on fixed strings. Sanitize drops event and style attributes and disallowed
 * link values but keeps each tag whole. TextFromHtml keeps the text inside links. ReplaceImageUrls
 * swaps mapped image URLs inside their tags.
 */
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Helpers;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Tests;

public class HtmlHelperTests
{
    [Fact]
    public void SanitizeDropsEventAndStyleAttributesAndKeepsTheTagWhole()
    {
        Assert.Equal("<p class=\"a\">x</p><img src=\"b.png\">",
            HtmlHelper.Sanitize("<p style=\"color:red\" class=\"a\">x</p><img src=\"b.png\" onerror=\"go()\">", true));
        Assert.Equal("<a href=\"&#x41;&#66;\" title=\"t\">y</a>",
            HtmlHelper.Sanitize("<a href=\"&#x41;&#66;\" onclick=\"go()\" title=\"t\">y</a>", true));
        // An href that has a character entity inside its scheme is still dropped, while the title
        // stays.
        Assert.Equal("<a title=\"t\">z</a>", HtmlHelper.Sanitize("<a href=\"java&#x09;script:go()\" title=\"t\">z</a>", true));
        // Upper-case tag and attribute names are kept as written. A data: href is dropped, but a
        // data: image src is kept.
        Assert.Equal("<IMG SRC=\"b.png\"><a>d</a><img src=\"data:image/png;base64,AA\">",
            HtmlHelper.Sanitize("<IMG SRC=\"b.png\" ONERROR=\"go()\"><a href=\"data:text/html,x\">d</a><img src=\"data:image/png;base64,AA\">", true));
    }

    [Fact]
    public void TextFromHtmlKeepsTheTextOfLinks()
    {
        Assert.Equal("See our shop now", HtmlHelper.TextFromHtml("<P>See <a href=\"/shop\">our shop</a> now</P>"));
    }

    [Fact]
    public void ContentImageUrlsAreReplacedInsideWholeTags()
    {
        var html = "<p><img alt=\"a\" src=\"https://static.wixstatic.com/media/x.jpg\" width=\"5\"><img class=\"c\" data-image-url=\"w.png\"></p>";
        var replaced = HtmlHelper.ReplaceImageUrls(html, new Dictionary<string, string>
        {
            ["https://static.wixstatic.com/media/x.jpg"] = "/images/1.jpg",
            ["w.png"] = "/images/2.png"
        });

        // The data-image-url value is replaced too, and a src with the new URL is added ahead of
        // the existing attributes.
        Assert.Equal("<p><img alt=\"a\" src=\"/images/1.jpg\" width=\"5\"><img src=\"/images/2.png\" class=\"c\" data-image-url=\"/images/2.png\"></p>", replaced);
    }
}
