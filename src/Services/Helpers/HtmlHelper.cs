/*
 * Cleans and rewrites HTML fragments with precompiled regular expressions. Sanitize strips
 * comments and a fixed list of document-level and script-capable elements, then rebuilds each
 * remaining tag through ProcessTag, which drops event-handler and style attributes and URL
 * attributes whose normalized value starts with a script scheme or a non-image data URI. If the
 * tag pass hits its two-second regex timeout, Sanitize returns encoded plain text from
 * TextFromHtml instead. ExtractImageUrls and ReplaceImageUrls share the same tag and
 * src/data-image-url patterns and both decode and trim values, so URLs returned by one work as
 * lookup keys for the other.
 */
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Helpers;

public static class HtmlHelper
{
    private static readonly Regex _htmlCommentsRegex = new(@"<!--[\s\S]*?-->", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
    private static readonly Regex _htmlCommentsTextRegex = new(@"<!--[\s\S]*?-->", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
    /// <summary>
    /// Matches a comment opening up to "--&gt;" or the next "/&gt;", so it also removes comment
    /// openings that the first comment pass left in place.
    /// </summary>
    private static readonly Regex _htmlStartComments = new(@"<!--[\s\S]*?(?:-->|/>)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex _htmlStartCommentsWithCloseTag = new(@"</?![a-z]*", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex _htmlInvalidTagsRegex = new(@"<(html|head|title|meta|body|frame|script|style|xml|link|iframe)([^>]*)(>([\s\S]*?)<\/(html|head|title|meta|body|frame|script|style|xml|link|iframe)([^>]*)>|>|(?:/>))", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Same pattern as _htmlInvalidTagsRegex but case-sensitive.
    /// </summary>
    private static readonly Regex _htmlBlockTagsRegex = new(@"<(html|head|title|meta|body|frame|script|style|xml|link|iframe)([^>]*)(>([\s\S]*?)<\/(html|head|title|meta|body|frame|script|style|xml|link|iframe)([^>]*)>|>|(?:/>))", RegexOptions.Compiled);
    /// <summary>
    /// Group 1 is the tag name and group 2 the raw attribute text read by ProcessTag; the
    /// two-second timeout raises the RegexMatchTimeoutException that Sanitize catches.
    /// </summary>
    private static readonly Regex _htmlTagRegex = new(@"<[/]*([a-z0-9]+)([^>]*)>", RegexOptions.IgnoreCase | RegexOptions.Compiled, TimeSpan.FromSeconds(2));
    private static readonly Regex _htmlTagStripRegex = new(@"<[/]*([a-z0-9]+)([^>]*)>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex _htmlImgTagRegex = new(@"<[/]*([a-z0-9]+)([^>]*)>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Group 1 is the attribute name and group 2 the optional value with its quotes; because the
    /// leading whitespace is part of each match, dropping a match also drops its separating space.
    /// </summary>
    private static readonly Regex _htmlAttributesRegex = new(@"\s*([^\s/>][^\s/>=]*)(?:\s*=\s*(""[^""]*""|'[^']*'|[^\s>]+))?", RegexOptions.Compiled, TimeSpan.FromSeconds(2));
    private static readonly Regex _htmlEntityRegex = new(@"&#(?:[xX][0-9a-fA-F]+|[0-9]+);", RegexOptions.Compiled);
    /// <summary>
    /// Group 1 captures hex digits and group 2 decimal digits, which tells EvalHtmlEntities which
    /// base to parse.
    /// </summary>
    private static readonly Regex _htmlNumericEntityRegex = new(@"&#(?:x([a-fA-F0-9]+)|([0-9]+));", RegexOptions.Compiled);
    private static readonly Regex _linkHrefRegex = new(@"<[a]\s.*?href[*]?\=[""']?.+?>(.*?)</[a]>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex _htmlImgSrcRegex = new(@"<img(.*?)src\s*=\s*\""(?<src>.*?)\""", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex _htmlImgSrcDataRegex = new(@"<img(.*?)data-image-url\s*=\s*\""(?<src>.*?)\""", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Values of these attributes are checked with IsPossiblyDangerousUrl; the comparer makes
    /// "HREF" match too.
    /// </summary>
    private static readonly HashSet<string> _urlAttributes = new(StringComparer.OrdinalIgnoreCase)
        { "action", "background", "cite", "href", "longdesc", "src", "classid", "codebase", "data", "usemap", "icon", "manifest" };

    private static readonly HashSet<string> _mediaAttributes = new(StringComparer.OrdinalIgnoreCase)
        { "background", "src", "href", "data" };

    /// <summary>
    /// Normalizes an attribute value so encoded text compares as plain lower case, e.g.
    /// "&amp;#x6A;ava&amp;#9;script:" becomes "javascript:" once the tab is removed.
    /// </summary>
    private static string EvalHtmlEntities(string value)
    {
        var html = value.Trim(['"', '\'']);
        html = _htmlNumericEntityRegex.Replace(html, match =>
        {
            var num = match.Groups[1].Success
                ? Convert.ToInt32(match.Groups[1].Value, 16)
                : int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
            // Zero, the surrogate block 0xD800–0xDFFF and anything above 0x10FFFF become empty,
            // because char.ConvertFromUtf32 rejects those values.
            return num is <= 0 or >= 0xD800 and (< 0xE000 or > 0x10FFFF) ? string.Empty : char.ConvertFromUtf32(num);
        });

        html = WebUtility.HtmlDecode(html);

        // Removing every character up to space and every control character closes split schemes
        // such as "java script", and lower-casing lets the ordinal prefix checks catch
        // "JavaScript:".
        return new string(html.Where(ch => ch > ' ' && !char.IsControl(ch)).ToArray()).ToLowerInvariant();
    }

    /// <summary>
    /// Expects EvalHtmlEntities output; since &amp;&amp; binds tighter than ||, data: values are
    /// flagged only when they do not start with "data:image/".
    /// </summary>
    private static bool IsPossiblyDangerousUrl(string urlText)
    {
        return urlText.StartsWith("javascript", StringComparison.Ordinal) ||
               urlText.StartsWith("livescript", StringComparison.Ordinal) ||
               urlText.StartsWith("vbscript", StringComparison.Ordinal) ||
               urlText.StartsWith("expression", StringComparison.Ordinal) ||
               urlText.StartsWith("data:", StringComparison.Ordinal) &&
               !urlText.StartsWith("data:image/", StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns the original tag text when no attribute is removed, so untouched tags keep their
    /// exact formatting; otherwise the tag is rebuilt from its name and the kept attributes.
    /// </summary>
    private static string ProcessTag(Match tagMatch)
    {
        var attributes = tagMatch.Groups[2].Value;

        if (string.IsNullOrEmpty(attributes))
            return tagMatch.Value;

        var changed = false;

        var newAttributes = _htmlAttributesRegex.Replace(attributes, attribute =>
        {
            var attrName = attribute.Groups[1].Value;
            var attrValue = attribute.Groups[2];

            // Every attribute starting with "on" and every style attribute is dropped whatever its
            // value.
            if (attrName.StartsWith("on", StringComparison.OrdinalIgnoreCase) ||
                attrName.Equals("style", StringComparison.OrdinalIgnoreCase))
            {
                changed = true;
                return string.Empty;
            }

            // For example href="&#106;avascript:x" normalizes to "javascript:x" and the whole
            // attribute is removed.
            if (attrValue.Success && _urlAttributes.Contains(attrName) && IsPossiblyDangerousUrl(EvalHtmlEntities(attrValue.Value)))
            {
                changed = true;
                return string.Empty;
            }

            if (!attrValue.Success || !_mediaAttributes.Contains(attrName))
                return attribute.Value;

            var safeVal = EvalHtmlEntities(attrValue.Value);

            // Drops a media attribute whose normalized value contains a CSS expression call.
            if (safeVal.Contains(":expression", StringComparison.Ordinal) || safeVal.Contains(": expression", StringComparison.Ordinal))
            {
                changed = true;
                return string.Empty;
            }

            return attribute.Value;
        });

        return !changed
            ? tagMatch.Value
            : "<" + tagMatch.Groups[1].Value + newAttributes + ">";
    }

    /// <summary>
    /// An empty input or sanitize set to false returns the input unchanged, with null turned into
    /// an empty string; comments go first so tags inside them are not kept.
    /// </summary>
    public static string Sanitize(string html, bool sanitize)
    {
        if (string.IsNullOrEmpty(html) || !sanitize)
            return html ?? string.Empty;

        html = _htmlCommentsRegex.Replace(html, string.Empty);
        html = _htmlStartComments.Replace(html, string.Empty);
        // Removes each listed element with its content up to the nearest closing tag of any listed
        // name, or just the opening tag when no content form matches.
        html = _htmlInvalidTagsRegex.Replace(html, string.Empty);

        try
        {
            html = _htmlTagRegex.Replace(html, ProcessTag);
        }
        catch (RegexMatchTimeoutException)
        {
            // The fallback encodes the partly processed text and turns newlines into "<br />" so
            // line breaks survive.
            return Encode(TextFromHtml(html)).Replace("\n", "<br />");
        }

        return html.Trim();
    }

    public static string TextFromHtml(string html)
    {
        if (string.IsNullOrEmpty(html))
            return string.Empty;

        var text = _htmlCommentsTextRegex.Replace(html, string.Empty);
        // Anchors are replaced by their inner text before the general tag strip removes all other
        // tags.
        text = _linkHrefRegex.Replace(text, "$1");
        text = _htmlTagStripRegex.Replace(text, string.Empty);
        text = WebUtility.HtmlDecode(text);
        // Runs after decoding, so numeric entities left over from double encoding, such as
        // "&amp;#160;", become newlines.
        text = _htmlEntityRegex.Replace(text, "\n");
        text = _htmlBlockTagsRegex.Replace(text, "$1");

        return text.Trim();
    }

    /// <summary>
    /// Example: "Hello wonderful world" with maxLength 17 cuts to "Hello wonderful w"; the last
    /// space at 15 exceeds 8, giving "Hello wonderful...". The result can run three characters past
    /// maxLength.
    /// </summary>
    public static string Truncate(string text, int maxLength)
    {
        if (string.IsNullOrEmpty(text) || text.Length <= maxLength)
            return text ?? string.Empty;

        var result = text[..maxLength];

        var lastSpace = result.LastIndexOf(' ');

        // A space in the first half is ignored so that short prefixes are not cut down further.
        if (lastSpace > maxLength / 2)
            result = result[..lastSpace];

        return result.TrimEnd(' ', ',', '.', ';', ':') + "...";
    }

    /// <summary>
    /// CR, LF and numeric entities each become a space; null is returned as null, unlike Truncate.
    /// </summary>
    public static string SingleLine(string text)
    {
        if (string.IsNullOrEmpty(text))
            return text;

        return _htmlEntityRegex.Replace(text.Replace('\r', ' ').Replace('\n', ' '), " ").Trim();
    }

    /// <summary>
    /// Only the exact lower-case tags without attributes are removed.
    /// </summary>
    public static string Code(string code)
    {
        if (string.IsNullOrEmpty(code))
            return code;

        return code
            .Replace("<code>", string.Empty)
            .Replace("</code>", string.Empty)
            .Replace("<pre>", string.Empty)
            .Replace("</pre>", string.Empty)
            .Trim();
    }

    public static string Encode(string text)
    {
        return WebUtility.HtmlEncode(text ?? string.Empty);
    }

    /// <summary>
    /// Both attribute patterns start with "&lt;img", so other tags yield nothing; Distinct keeps
    /// the first occurrence of each URL, and inline data: URIs are skipped.
    /// </summary>
    public static IList<string> ExtractImageUrls(string html)
    {
        if (string.IsNullOrEmpty(html))
            return new List<string>();

        var urls = from match in _htmlImgTagRegex.Matches(html)
            from src in new[] { _htmlImgSrcRegex.Match(match.Value), _htmlImgSrcDataRegex.Match(match.Value) }
            where src.Success
            select WebUtility.HtmlDecode(src.Groups["src"].Value).Trim()
            into src
            where !string.IsNullOrEmpty(src) && !src.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
            select src;

        return urls.Distinct().ToList();
    }

    /// <summary>
    /// Keys must equal the decoded, trimmed values that ExtractImageUrls returns; a src hit wins
    /// over data-image-url, and the encoded new URL goes into both attributes.
    /// </summary>
    public static string ReplaceImageUrls(string html, IDictionary<string, string> replacements)
    {
        if (string.IsNullOrEmpty(html) || replacements == null || replacements.Count == 0)
            return html ?? string.Empty;

        return _htmlImgTagRegex.Replace(html, tag =>
        {
            var tagStr = tag.Value;
            var srcMatch = _htmlImgSrcRegex.Match(tagStr);
            var dataMatch = _htmlImgSrcDataRegex.Match(tagStr);

            string full = null;

            if (srcMatch.Success && replacements.TryGetValue(WebUtility.HtmlDecode(srcMatch.Groups["src"].Value).Trim(), out var newVal))
                full = newVal;

            if (full == null && dataMatch.Success && replacements.TryGetValue(WebUtility.HtmlDecode(dataMatch.Groups["src"].Value).Trim(), out var dataNewVal))
                full = dataNewVal;

            if (full == null)
                return tagStr;

            var encoded = WebUtility.HtmlEncode(full);

            if (dataMatch.Success)
                tagStr = tagStr.Remove(dataMatch.Index, dataMatch.Length).Insert(dataMatch.Index, $"<img{dataMatch.Groups[1].Value}data-image-url=\"{encoded}\"");

            // Matched again because the data-image-url rewrite can shift positions and leave the
            // earlier indexes out of date.
            srcMatch = _htmlImgSrcRegex.Match(tagStr);

            tagStr = srcMatch.Success
                ? tagStr.Remove(srcMatch.Index, srcMatch.Length).Insert(srcMatch.Index, $"<img{srcMatch.Groups[1].Value}src=\"{encoded}\"")
                : tagStr.Insert("<img".Length, $" src=\"{encoded}\"");

            // Removes "<!" or "</!" sequences and the letters after them from the rewritten tag.
            return _htmlStartCommentsWithCloseTag.Replace(tagStr, string.Empty);
        });
    }
}
