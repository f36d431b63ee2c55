/*
 * Converts a RicosV2 rich-content JSON tree into an HTML string. Alongside the HTML it collects
 * notes about content that could not be carried over and the node types it did not recognise.
 * Convert builds one ConversionState per call and hands each top-level node to RenderNode, which
 * switches on the node's upper-cased type and recurses through Children for block content or
 * Inline where only phrasing content may appear. RenderText wraps encoded text in its decorations,
 * and the media cases build their tags through SafeUrl, LinkTag, ImageTag and Caption. ToHtml and
 * ToText wrap Convert, and ToText further reduces the HTML to whitespace-collapsed plain text.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;

/// <summary>
/// Renders Wix RicosV2 rich content to the HTML that Nop entities store in *_markup
/// columns. Node types without a portable rendering keep their children and are
/// recorded as notes; anything it hasn't seen is counted in UnknownTypes.
/// </summary>
public partial class RicosHtmlConverter
{
    //types with no portable rendering - their children are kept and a note is recorded
    private static readonly HashSet<string> _unportable = new(StringComparer.OrdinalIgnoreCase)
    {
        "POLL", "MAP", "EVENT", "BOOKING", "EXTERNAL", "SHAPE", "CARD", "FORM", "PRICING_PLAN",
    };

    /// <summary>
    /// Mutable state threaded through every render method; Convert creates a fresh instance per
    /// call, so notes, unknown types and the code flag never leak between documents.
    /// </summary>
    protected class ConversionState
    {
        public ConversionState(RicosOptions options)
        {
            Options = options;
        }

        public RicosOptions Options { get; }
        /// <summary>
        /// Keyed by category such as "type:POLL" or "video", so each kind of loss is reported once
        /// no matter how many nodes trigger it.
        /// </summary>
        public Dictionary<string, string> Notes { get; } = new(StringComparer.Ordinal);
        public HashSet<string> Unknown { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set only by the CODE_BLOCK case; while true, RenderText emits the encoded raw text
        /// without decorations or line-break conversion.
        /// </summary>
        public bool InCode { get; set; }

        /// <summary>
        /// TryAdd keeps the first message recorded for a key and silently drops any later message
        /// with the same key.
        /// </summary>
        public void Note(string key, string message) => Notes.TryAdd(key, message);
    }

    //input contains a <script
    [GeneratedRegex("<script\\b", RegexOptions.IgnoreCase)]
    private static partial Regex ScriptTag();

    /// <summary>
    /// Matches any run from '&lt;' to the next '&gt;', used both to strip tags in ToText and to
    /// reduce embed HTML to its text.
    /// </summary>
    [GeneratedRegex("<[^>]+>")]
    private static partial Regex HtmlTag();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();

    /// <summary>
    /// Matches line breaks, rules and closing tags of block elements so ToText can put a space
    /// there before tags are removed; without it "&lt;p&gt;a&lt;/p&gt;&lt;p&gt;b&lt;/p&gt;" would
    /// read "ab".
    /// </summary>
    [GeneratedRegex(@"<br\s*/?>|<hr\s*/?>|</(?:p|h[1-6]|li|blockquote|pre|td|th|tr|figcaption|figure|div|summary|details|ul|ol|table)>", RegexOptions.IgnoreCase)]
    private static partial Regex BlockBreak();

    /// <summary>
    /// Null becomes an empty string, so callers can pass JSON lookups that may be absent straight
    /// through.
    /// </summary>
    protected static string Encode(string text) => WebUtility.HtmlEncode(text ?? string.Empty);

    protected static string? SafeUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return null;
        url = url.Trim();

        //relative and in-page urls pass through; only scheme urls are allow-listed
        if (url.StartsWith('/') || url.StartsWith('#'))
            return url;
        // Text with no colon carries no scheme and passes through unchanged as a relative
        // reference, e.g. "page.html".
        var colon = url.IndexOf(':');
        if (colon < 0)
            return url;

        // The scheme is everything before the first colon, so "a/b:c" reads as scheme "a/b" and is
        // rejected.
        var scheme = url[..colon].ToLowerInvariant();
        return scheme is "http" or "https" or "mailto" or "tel" ? url : null;
    }

    //block-level styling - alignment and indent only
    protected static string BlockStyle(JsonElement? data)
    {
        // Absent block data yields no style attribute at all.
        if (data is not { } blockData)
            return string.Empty;

        var styles = new List<string>();
        // Only four alignment keywords are accepted; any other value is dropped rather than copied
        // into the style attribute.
        var alignment = WixJson.Str(blockData, "textAlignment")?.ToLowerInvariant();
        if (alignment is "center" or "right" or "justify" or "left")
            styles.Add("text-align:" + alignment);

        // Each indentation level is 40px, so level 2 becomes "padding-inline-start:80px"; zero and
        // negative levels add nothing.
        var indent = WixJson.Int(blockData, "indentation") ?? 0;
        if (indent > 0)
            styles.Add("padding-inline-start:" + (indent * 40).ToString(CultureInfo.InvariantCulture) + "px");

        // Returns the attribute with a leading space, e.g. '
        // style="text-align:center;padding-inline-start:40px"', so callers can append it right
        // after the tag name.
        return styles.Any()
            ? " style=\"" + string.Join(";", styles) + "\""
            : string.Empty;
    }

    protected static string? MediaUrl(JsonElement? source) => SafeUrl(WixMedia.Url(source));

    /// <summary>
    /// Prefers the first CAPTION child rendered as inline content; when that child is missing or
    /// renders to whitespace, the encoded legacy string is used, and otherwise the result is empty.
    /// </summary>
    protected virtual string Caption(JsonElement node, ConversionState state, string? legacy)
    {
        var caption = WixJson.Nodes(node, "nodes")
            .FirstOrDefault(child => string.Equals(WixJson.Str(child, "type"), "CAPTION", StringComparison.OrdinalIgnoreCase));
        // FirstOrDefault on JsonElement yields a default element whose ValueKind is Undefined when
        // no caption child exists, which this check filters out.
        if (caption.ValueKind == JsonValueKind.Object)
        {
            var text = Inline(caption, state);
            if (!string.IsNullOrWhiteSpace(text))
                return text;
        }
        return !string.IsNullOrWhiteSpace(legacy) ? Encode(legacy) : string.Empty;
    }

    /// <summary>
    /// Concatenates the rendering of each child in document order; this is the main recursion path
    /// for block content.
    /// </summary>
    protected virtual string Children(JsonElement node, ConversionState state)
    {
        var sb = new StringBuilder();
        foreach (var child in WixJson.Nodes(node, "nodes"))
            sb.Append(RenderNode(child, state));
        return sb.ToString();
    }

    /// <summary>Renders children that must stay phrasing content (inside a paragraph).</summary>
    protected virtual string Inline(JsonElement node, ConversionState state)
    {
        // PARAGRAPH, HEADING and CAPTION children are recursed into through Inline so their own
        // tags disappear and only their content remains; any other child, such as a list, still
        // renders its block tags.
        var parts = new List<string>();
        foreach (var child in WixJson.Nodes(node, "nodes"))
        {
            //block children are flattened so no block tags are emitted
            var type = WixJson.Str(child, "type")?.ToUpperInvariant();
            parts.Add(type is "PARAGRAPH" or "HEADING" or "CAPTION"
                ? Inline(child, state)
                : RenderNode(child, state));
        }
        // Empty parts are dropped and the rest joined with no separator, so the text of two
        // flattened paragraphs runs together without a space.
        return string.Join(string.Empty, parts.Where(part => !string.IsNullOrEmpty(part)));
    }

    /// <summary>Wraps text with its inline styling decorations, innermost first.</summary>
    protected virtual string RenderText(JsonElement node, ConversionState state)
    {
        // A missing text value renders as an empty string, but its decorations are still applied.
        var raw = WixJson.Str(node, "text") ?? string.Empty;
        if (state.InCode)
            return Encode(raw); //code blocks keep literal text

        // Encoding happens before the break tags are inserted so they are not escaped; "\r\n" is
        // replaced first so a Windows line end yields one <br> instead of two.
        var result = Encode(raw).Replace("\r\n", "<br>").Replace("\n", "<br>");
        string? linkTag = null;
        string? anchor = null;
        // Each decoration wraps the current result in list order, so the first one ends up
        // innermost: BOLD then ITALIC gives <em><strong>x</strong></em>.
        foreach (var deco in WixJson.Nodes(node, "decorations"))
        {
            switch (WixJson.Str(deco, "type")?.ToUpperInvariant())
            {
                // A missing weight counts as 700; weights below 600, e.g. 400, leave the text
                // unbolded.
                case "BOLD" when (WixJson.Int(deco, "fontWeightValue") ?? 700) >= 600:
                    result = "<strong>" + result + "</strong>";
                    break;

                // Only an explicit false in the flag suppresses the tag; a missing flag counts as
                // on. The same rule holds for underline, strikethrough, superscript and subscript.
                case "ITALIC" when WixJson.BoolN(deco, "italicData") != false:
                    result = "<em>" + result + "</em>";
                    break;

                case "UNDERLINE" when WixJson.BoolN(deco, "underlineData") != false:
                    result = "<u>" + result + "</u>";
                    break;

                case "STRIKETHROUGH" when WixJson.BoolN(deco, "strikethroughData") != false:
                    result = "<s>" + result + "</s>";
                    break;

                case "SUPERSCRIPT" when WixJson.BoolN(deco, "superscriptData") != false:
                    result = "<sup>" + result + "</sup>";
                    break;

                case "SUBSCRIPT" when WixJson.BoolN(deco, "subscriptData") != false:
                    result = "<sub>" + result + "</sub>";
                    break;

                // Either key name is accepted for each colour, and each value must pass IsColor;
                // when neither passes, no span is added.
                case "COLOR":
                    {
                        var foreground = WixJson.Str(deco, "foregroundColor") ?? WixJson.Str(deco, "foreground");
                        var background = WixJson.Str(deco, "backgroundColor") ?? WixJson.Str(deco, "background");
                        var styles = new List<string>();
                        if (IsColor(foreground)) styles.Add("color:" + foreground);
                        if (IsColor(background)) styles.Add("background-color:" + background);
                        if (styles.Any())
                            result = $"<span style=\"{string.Join(";", styles)}\">{result}</span>";
                        break;
                    }

                // The unit is px only when it is "PX" in any case and em otherwise, so a size of
                // 1.5 with no unit becomes font-size:1.5em.
                case "FONT_SIZE" when WixJson.Dec(deco, "fontSize") is { } size && size > 0:
                    {
                        var unit = string.Equals(WixJson.Str(deco, "unit"), "PX", StringComparison.OrdinalIgnoreCase) ? "px" : "em";
                        result = $"<span style=\"font-size:{size.ToString(CultureInfo.InvariantCulture)}{unit}\">{result}</span>";
                        break;
                    }

                // Replaces the whole result with "@name", discarding wrappers from earlier
                // decorations, unless the raw text already starts with '@'.
                case "MENTION" when WixJson.Str(deco, "mentionData.name") is { Length: > 0 } mention && !raw.StartsWith('@'):
                    result = "@" + Encode(mention);
                    break;

                // Only a marker attribute and a pointer cursor are added here; nothing in this
                // method hides the text.
                case "SPOILER":
                    result = "<span style=\"cursor:pointer;\" data-spoiler>" + result + "</span>";
                    break;

                // Anchor and link are only collected inside the loop and applied afterwards, so
                // they end up outermost whatever the decoration order; a repeated decoration keeps
                // its last value.
                case "ANCHOR":
                    anchor = WixJson.Str(deco, "anchor");
                    break;

                case "LINK":
                    // LinkTag returns null when no acceptable URL or anchor exists, which leaves
                    // the text unlinked.
                    linkTag = LinkTag(WixJson.Get(deco, "linkData"));
                    break;
            }
        }

        if (!string.IsNullOrEmpty(linkTag))
            result = linkTag + result + "</a>";
        // The anchor becomes an empty span with an encoded id placed before the content, so
        // in-page "#name" links can target it.
        if (!string.IsNullOrEmpty(anchor))
            result = "<span id=\"" + Encode(anchor) + "\"></span>" + result;
        return result;
    }

    /// <summary>
    /// Allows hex, named, rgb() and hsl() style values up to 40 characters. Because quotes,
    /// semicolons and colons are outside the allowed set, none of them can reach the style
    /// attribute.
    /// </summary>
    protected static bool IsColor(string value) =>
        !string.IsNullOrWhiteSpace(value) && value.Length <= 40
        && value.All(c => char.IsLetterOrDigit(c) || c is ' ' or '#' or ',' or '.' or '(' or ')' or '%');

    /// <summary>
    /// Returns only the opening &lt;a&gt; tag; every caller appends the content and the closing tag
    /// itself.
    /// </summary>
    protected static string? LinkTag(JsonElement? link)
    {
        if (link is not { } linkData)
            return null;

        // Falls back to "#" plus the anchor when the URL is missing or rejected. Example: url
        // "javascript:x" with anchor "top" gives href="#top".
        var url = SafeUrl(WixJson.Str(linkData, "url")) ?? (string.IsNullOrEmpty(WixJson.Str(linkData, "anchor")) ? null : "#" + WixJson.Str(linkData, "anchor"));
        if (string.IsNullOrEmpty(url))
            return null;

        var tag = new StringBuilder("<a href=\"" + Encode(url) + "\"");
        var target = WixJson.Str(linkData, "target")?.ToUpperInvariant();
        // The target is compared upper-cased, and only BLANK opens a new tab; every other target
        // value is ignored.
        if (target == "BLANK")
            tag.Append(" target=\"_blank\"");

        var rel = new List<string>();
        if (WixJson.Bool(linkData, "rel_nofollow"))
            rel.Add("nofollow");
        if (WixJson.Bool(linkData, "rel_sponsored"))
            rel.Add("sponsored");
        if (WixJson.Bool(linkData, "rel_ugc"))
            rel.Add("ugc");
        if (WixJson.Bool(linkData, "rel_noreferrer"))
            rel.Add("noreferrer");
        // Links that open a new tab always get noopener, in addition to any rel flags set in the
        // data.
        if (target == "BLANK")
            rel.Add("noopener");
        if (rel.Any())
            tag.Append(" rel=\"" + string.Join(" ", rel.Distinct()) + "\"");

        tag.Append('>');
        return tag.ToString();
    }

    /// <summary>
    /// Both the URL and the alt text are encoded; a null or non-positive width or height is left
    /// out rather than written as 0.
    /// </summary>
    protected static string ImageTag(string url, string alt, int? width, int? height)
    {
        var tag = new StringBuilder($"<img src=\"{Encode(url)}\" alt=\"{Encode(alt)}\"");
        if (width is > 0)
            tag.Append($" width=\"{width.Value.ToString(CultureInfo.InvariantCulture)}\"");
        if (height is > 0)
            tag.Append($" height=\"{height.Value.ToString(CultureInfo.InvariantCulture)}\"");
        tag.Append(" />");
        return tag.ToString();
    }

    /// <summary>
    /// Builds the table from its rows and cells arrays rather than from child nodes. Since
    /// &amp;&amp; binds tighter than ||, a cell is a header when it is in the first row with
    /// headerRow set, or first in its row with headerColumn set. With both flags on a 2x2 table,
    /// row 0 is th th and row 1 is th td.
    /// </summary>
    protected virtual string RenderTable(JsonElement node, ConversionState state)
    {
        var headColumn = WixJson.Bool(node, "headerColumn");
        var headRow = WixJson.Bool(node, "headerRow");
        var html = new StringBuilder("<table>");
        var rowIndex = 0;
        foreach (var row in WixJson.Nodes(node, "rows"))
        {
            html.Append("<tr>");
            var cellIndex = 0;
            foreach (var cell in WixJson.Nodes(row, "cells"))
            {
                var tag = headRow && rowIndex == 0 || headColumn && cellIndex == 0 ? "th" : "td";
                var attrs = new StringBuilder();
                // Spans default to 1 and are written only when greater than 1.
                var colspan = WixJson.Int(cell, "colspan") ?? 1;
                var rowspan = WixJson.Int(cell, "rowspan") ?? 1;
                if (colspan > 1)
                    attrs.Append($" colspan=\"{colspan.ToString(CultureInfo.InvariantCulture)}\"");
                if (rowspan > 1)
                    attrs.Append($" rowspan=\"{rowspan.ToString(CultureInfo.InvariantCulture)}\"");
                // Cell content goes through Children, so paragraphs inside a cell keep their <p>
                // tags.
                html.Append($"<{tag}{attrs}>{Children(cell, state)}</{tag}>");
                cellIndex++;
            }
            html.Append("</tr>");
            rowIndex++;
        }
        html.Append("</table>");
        return html.ToString();
    }

    /// <summary>
    /// Non-object nodes render as nothing. The type is upper-cased so matching is case-insensitive,
    /// and a node with no type falls to the default branch, which renders its children and records
    /// nothing.
    /// </summary>
    protected virtual string RenderNode(JsonElement node, ConversionState state)
    {
        if (node.ValueKind != JsonValueKind.Object)
            return string.Empty;
        var type = WixJson.Str(node, "type")?.ToUpperInvariant() ?? string.Empty;
        switch (type)
        {
            case "TEXT":
                return RenderText(node, state);

            case "PARAGRAPH":
                {
                    var content = Children(node, state);
                    // An empty paragraph becomes <p><br></p> so a blank line keeps its height.
                    return $"<p{BlockStyle(WixJson.Get(node, "paragraphData"))}>{(string.IsNullOrEmpty(content) ? "<br>" : content)}</p>";
                }

            case "HEADING":
                {
                    // Level defaults to 2 and is clamped to the valid heading range, so 0 gives
                    // <h1> and 9 gives <h6>.
                    var level = Math.Clamp(WixJson.Int(node, "headingData.level") ?? 2, 1, 6);
                    return $"<h{level}{BlockStyle(WixJson.Get(node, "headingData"))}>{Children(node, state)}</h{level}>";
                }

            case "BLOCKQUOTE":
                return "<blockquote>" + Children(node, state) + "</blockquote>";

            case "BULLETED_LIST":
                return "<ul>" + Children(node, state) + "</ul>";

            case "CHECKBOX_LIST":
                state.Note("type:" + type, "Checkbox lists render as bulleted lists; check states are not kept.");
                return "<ul>" + Children(node, state) + "</ul>";

            case "ORDERED_LIST":
                {
                    // A start of 1 or less omits the attribute, since an ordered list numbers from
                    // 1 by default.
                    var start = WixJson.Int(node, "orderedListData.start") ?? 1;
                    return start > 1
                        ? $"<ol start=\"{start.ToString(CultureInfo.InvariantCulture)}\">{Children(node, state)}</ol>"
                        : "<ol>" + Children(node, state) + "</ol>";
                }

            case "LIST_ITEM":
                {
                    //paragraphs directly inside an item are joined by line breaks
                    var item = new StringBuilder();
                    // Paragraphs directly inside the item are gathered unwrapped, without their
                    // <p> tags; any other child first flushes the pending run so order is kept.
                    // Example: P "a", P "b", a list, then P "c" gives "a<br>b<ul>…</ul>c".
                    var paragraphs = new List<string>();
                    foreach (var child in WixJson.Nodes(node, "nodes"))
                    {
                        if (WixJson.Str(child, "type")?.ToUpperInvariant() == "PARAGRAPH")
                            paragraphs.Add(Children(child, state));
                        else
                        {
                            if (paragraphs.Any())
                            {
                                item.Append(string.Join("<br>", paragraphs));
                                paragraphs.Clear();
                            }
                            item.Append(RenderNode(child, state));
                        }
                    }
                    if (paragraphs.Any())
                        item.Append(string.Join("<br>", paragraphs));
                    return $"<li>{item}</li>";
                }

            // These containers have no tag of their own, so only their children are output.
            case "COLLAPSIBLE_LIST":
            case "COLLAPSIBLE_ITEM_BODY":
                return Children(node, state);

            // Becomes a details element. If several titles appear, the last one wins, and a
            // missing title leaves an empty summary; children other than title and body are
            // appended to the body.
            case "COLLAPSIBLE_ITEM":
                {
                    var title = string.Empty;
                    var body = new StringBuilder();
                    foreach (var child in WixJson.Nodes(node, "nodes"))
                    {
                        var childType = WixJson.Str(child, "type")?.ToUpperInvariant();
                        if (childType == "COLLAPSIBLE_ITEM_TITLE")
                            title = Inline(child, state);
                        else if (childType == "COLLAPSIBLE_ITEM_BODY")
                            body.Append(Children(child, state));
                        else
                            body.Append(RenderNode(child, state));
                    }
                    return $"<details><summary>{title}</summary>{body}</details>";
                }

            // Handles a title met outside a collapsible item, which still yields a summary
            // element.
            case "COLLAPSIBLE_ITEM_TITLE":
                return "<summary>" + Inline(node, state) + "</summary>";

            // The flag makes TEXT nodes reached through Children skip decorations and line-break
            // conversion; finally resets it even when rendering throws.
            case "CODE_BLOCK":
                state.InCode = true;
                try
                {
                    var code = new StringBuilder();
                    foreach (var child in WixJson.Nodes(node, "nodes"))
                        code.Append(WixJson.Str(child, "type")?.ToUpperInvariant() == "TEXT" ? Encode(WixJson.Str(child, "text")) : Children(child, state));
                    return "<pre><code>" + code + "</code></pre>";
                }
                finally { state.InCode = false; }

            case "DIVIDER":
                return "<hr class=\"wix-divider\" />";

            case "IMAGE":
                {
                    var imageData = WixJson.Get(node, "imageData").GetValueOrDefault();
                    var url = MediaUrl(WixJson.Get(imageData, "image"));
                    // An image without a usable URL is dropped entirely, caption included.
                    if (string.IsNullOrEmpty(url))
                        return string.Empty;
                    var img = ImageTag(
                        url,
                        WixJson.Str(imageData, "altText") ?? string.Empty,
                        WixJson.Int(imageData, "width"),
                        WixJson.Int(imageData, "height"));
                    // The link wraps only the image, leaving the caption outside the anchor.
                    var link = LinkTag(WixJson.Get(imageData, "link"));
                    if (!string.IsNullOrEmpty(link))
                        img = link + img + "</a>";
                    var caption = Caption(node, state, WixJson.Str(imageData, "caption"));
                    return string.IsNullOrEmpty(caption)
                        ? "<figure>" + img + "</figure>"
                        : "<figure>" + img + "<figcaption>" + caption + "</figcaption></figure>";
                }

            case "GALLERY":
                {
                    // Each item uses its image media, then its video thumbnail. Items with neither
                    // become a text link to the video URL, and items with nothing usable are
                    // skipped.
                    var gallery = new StringBuilder("<div class=\"wix-gallery\">");
                    var wrote = false;
                    foreach (var item in WixJson.Nodes(node, "items"))
                    {
                        var url = MediaUrl(WixJson.Get(item, "image.media")) ?? MediaUrl(WixJson.Get(item, "video.thumbnail"));
                        if (string.IsNullOrEmpty(url))
                        {
                            var target = SafeUrl(WixJson.Str(item, "video.url"));
                            if (!string.IsNullOrEmpty(target))
                            {
                                gallery.Append($"<a href=\"{Encode(target)}\">{Encode(WixJson.Str(item, "title") ?? target)}</a>");
                                wrote = true;
                            }
                            continue;
                        }

                        wrote = true;
                        // Alt text falls back to the item title and then to an empty string.
                        var inner = ImageTag(url, (WixJson.Str(item, "altText") ?? WixJson.Str(item, "title") ?? string.Empty), WixJson.Int(item, "image.width"), WixJson.Int(item, "image.height"));
                        var link = LinkTag(WixJson.Get(item, "link"));
                        gallery.Append(string.IsNullOrEmpty(link) ? inner : link + inner + "</a>");
                    }
                    gallery.Append("</div>");
                    // The wrote flag makes a gallery with no usable items return nothing instead
                    // of an empty div.
                    return wrote ? gallery.ToString() : string.Empty;
                }

            case "VIDEO":
                {
                    var videoData = WixJson.Get(node, "videoData").GetValueOrDefault();
                    var video = WixJson.Get(videoData, "video");
                    var source = video.HasValue ? WixJson.Str(video.Value, "url") : null;
                    var caption = Caption(node, state, WixJson.Str(videoData, "title"));
                    string embed;
                    // An embeddable source becomes an iframe pointing at WixMedia's embed URL.
                    // Otherwise the video becomes a link when HostedVideosAsLinks is on and a URL
                    // exists, or a bare poster image when it is not.
                    if (!string.IsNullOrEmpty(source) && WixMedia.IsEmbeddableVideo(source))
                        embed = "<iframe class=\"wix-video\" src=\"" + Encode(WixMedia.EmbedUrl(source)) + "\" allowfullscreen></iframe>";
                    else
                    {
                        // A source rejected by SafeUrl, or a missing one, falls back to the URL
                        // WixMedia derives from the video's files value.
                        var url = SafeUrl(source)
                                  ?? WixMedia.VideoUrl(video.HasValue ? WixJson.Str(video.Value, "files") : null);
                        var poster = MediaUrl(WixJson.Get(videoData, "thumbnail"));
                        // The link shows the poster image when there is one, and otherwise the
                        // encoded title or the URL itself.
                        if (state.Options.HostedVideosAsLinks && !string.IsNullOrEmpty(url))
                            embed = "<a class=\"wix-video\" href=\"" + Encode(url) + "\">" + (string.IsNullOrEmpty(poster) ? Encode(WixJson.Str(videoData, "title") ?? url) : ImageTag(poster, WixJson.Str(videoData, "title") ?? string.Empty, null, null)) + "</a>";
                        else
                        {
                            // The note is recorded even when there is no poster and the video ends
                            // up producing no output.
                            state.Note("video", "Hosted Wix video re-rendered as its poster image.");
                            embed = string.IsNullOrEmpty(poster) ? string.Empty : ImageTag(poster, WixJson.Str(videoData, "title") ?? string.Empty, null, null);
                        }
                    }
                    // A video that produced no embed is dropped along with its caption.
                    if (string.IsNullOrEmpty(embed))
                        return string.Empty;
                    return string.IsNullOrEmpty(caption)
                        ? "<figure>" + embed + "</figure>"
                        : "<figure>" + embed + "<figcaption>" + caption + "</figcaption></figure>";
                }

            case "GIF":
                {
                    // The original GIF is preferred over the downsized one; the image gets an
                    // empty alt and is wrapped in a paragraph.
                    var url = SafeUrl(WixJson.Str(node, "gifData.original.gif") ?? WixJson.Str(node, "gifData.downsized.gif"));
                    return string.IsNullOrEmpty(url)
                        ? string.Empty
                        : "<p>" + ImageTag(url, string.Empty, WixJson.Int(node, "gifData.width"), WixJson.Int(node, "gifData.height")) + "</p>";
                }

            case "AUDIO":
                {
                    var audioData = WixJson.Get(node, "audioData").GetValueOrDefault();
                    // Without an acceptable URL, the audio source is built from a fixed
                    // static-media prefix plus the id; with neither, the node renders nothing.
                    var url = SafeUrl(WixJson.Str(audioData, "url")) ?? (string.IsNullOrEmpty(WixJson.Str(audioData, "id")) ? null : "https://static.wixstatic.com/mp3/" + WixJson.Str(audioData, "id"));
                    if (string.IsNullOrEmpty(url))
                        return string.Empty;
                    var label = WixJson.Str(audioData, "name");
                    // The name, when present, is shown as its own paragraph above the player.
                    return (string.IsNullOrEmpty(label) ? string.Empty : "<p>" + Encode(label) + "</p>") + "<audio controls src=\"" + Encode(url) + "\"></audio>";
                }

            case "FILE":
                {
                    var fileData = WixJson.Get(node, "fileData").GetValueOrDefault();
                    // Files without a name are labelled "Download".
                    var label = WixJson.Str(fileData, "name") ?? "Download";
                    var url = SafeUrl(WixJson.Str(fileData, "url"));
                    if (string.IsNullOrEmpty(url))
                    {
                        state.Note("file", "A file without a public URL was kept as its name only.");
                        return "<p>" + Encode(label) + "</p>";
                    }
                    return $"<p><a href=\"{Encode(url)}\">{Encode(label)}</a></p>";
                }

            case "TABLE":
                return RenderTable(node, state);

            // Row and cell nodes met outside RenderTable, which reads rows and cells itself, still
            // render as table markup.
            case "TABLE_ROW":
                return "<tr>" + Children(node, state) + "</tr>";

            case "TABLE_CELL":
                return "<td>" + Children(node, state) + "</td>";

            case "EMBED":
                {
                    var html = WixJson.Str(node, "embedData.html");
                    var url = SafeUrl(WixJson.Str(node, "embedData.url") ?? WixJson.Str(node, "embedData.src") ?? WixJson.Str(node, "url"));
                    var title = WixJson.Str(node, "embedData.title") ?? url;
                    // The stored HTML is returned unchanged only when sanitizing is off and the
                    // ScriptTag pattern finds no "<script" in any letter case. Otherwise the embed
                    // falls back to a link whose text is the title or the URL.
                    if (!state.Options.SanitizeHtml && !string.IsNullOrWhiteSpace(html) && !ScriptTag().IsMatch(html))
                        return html;
                    if (!string.IsNullOrEmpty(url))
                        return $"<p><a href=\"{Encode(url)}\">{Encode(title)}</a></p>";
                    return string.Empty;
                }

            case "LINK_PREVIEW":
                {
                    var url = SafeUrl(WixJson.Str(node, "linkPreviewData.url"));
                    var title = WixJson.Str(node, "linkPreviewData.title") ?? url;
                    if (!string.IsNullOrEmpty(url))
                        return $"<p><a href=\"{Encode(url)}\">{Encode(title)}</a></p>";
                    return string.Empty;
                }

            case "HTML":
                {
                    var html = WixJson.Str(node, "htmlData.html");
                    var url = SafeUrl(WixJson.Str(node, "htmlData.url"));
                    // With sanitizing off the HTML is returned verbatim. With it on, script and
                    // style blocks and CDATA sections are removed, remaining tags become spaces,
                    // whitespace is collapsed and entities decoded, and the text is re-encoded
                    // into a paragraph. Example: "<div><b>Hi</b> there</div>" gives "<p>Hi
                    // there</p>".
                    if (!string.IsNullOrWhiteSpace(html))
                    {
                        if (!state.Options.SanitizeHtml)
                            return html;

                        state.Note("embed", "An embed's html was sanitized down to a link.");
                        var bareUrl = WebUtility.HtmlDecode(Whitespace().Replace(HtmlTag().Replace(
                            Regex.Replace(html, @"<(script|style)\b.*?</\1>|<!\[CDATA\[.*?\]\]>", string.Empty, RegexOptions.IgnoreCase | RegexOptions.Singleline), " "), " ")).Trim();
                        return string.IsNullOrEmpty(bareUrl) ? string.Empty : "<p>" + Encode(bareUrl) + "</p>";
                    }

                    // A node with only a URL becomes a link that shows the URL as its text.
                    if (!string.IsNullOrEmpty(url))
                        return $"<p><a href=\"{Encode(url)}\">{Encode(url)}</a></p>";
                    return string.Empty;
                }

            case "BUTTON":
                {
                    var text = WixJson.Str(node, "buttonData.text") ?? string.Empty;
                    var url = SafeUrl(WixJson.Str(node, "buttonData.link.url"));
                    if (string.IsNullOrEmpty(url))
                        return string.IsNullOrEmpty(text) ? string.Empty : "<p>" + Encode(text) + "</p>";
                    // Rebuilding the tag from the full link object keeps its target and rel, and
                    // the class is spliced in after "<a "; the plain tag is used only when LinkTag
                    // returns null.
                    var tag = LinkTag(WixJson.Get(node, "buttonData.link"))?.Replace("<a ", "<a class=\"wix-button\" ")
                              ?? "<a class=\"wix-button\" href=\"" + Encode(url) + "\">";
                    return "<p>" + tag + Encode(text) + "</a></p>";
                }

            case "APP_EMBED":
                {
                    var appData = WixJson.Get(node, "appEmbedData").GetValueOrDefault();
                    var label = WixJson.Str(appData, "name") ?? WixJson.Str(appData, "slug");
                    // A PRODUCT embed with a ProductUrl callback maps its slug to a URL. That
                    // result still passes through SafeUrl and falls back to the embed's own URL,
                    // and the label falls back from name to slug to the URL.
                    var href = string.Equals(WixJson.Str(appData, "type"), "PRODUCT", StringComparison.OrdinalIgnoreCase) && state.Options.ProductUrl is not null
                        ? state.Options.ProductUrl(WixJson.Str(appData, "slug"))
                        : null;
                    href = SafeUrl(href) ?? SafeUrl(WixJson.Str(appData, "url"));
                    if (!string.IsNullOrEmpty(href))
                        return $"<p><a href=\"{Encode(href)}\">{Encode(label ?? href)}</a></p>";
                    return string.IsNullOrEmpty(label) ? string.Empty : "<p>" + Encode(label) + "</p>";
                }

            // A caption outside an image or video renders as a plain paragraph.
            case "CAPTION":
                return "<p>" + Inline(node, state) + "</p>";

            case "LAYOUT":
                return "<div class=\"wix-layout\">" + Children(node, state) + "</div>";

            case "LAYOUT_CELL":
                return "<div class=\"wix-layout-cell\">" + Children(node, state) + "</div>";

            default:
                // Listed types and any GRID-prefixed type get one note per type, while other
                // non-empty unrecognised types are collected. In every default case the children
                // are still rendered, so text nested inside survives.
                if (_unportable.Contains(type) || type.StartsWith("GRID", StringComparison.Ordinal))
                    state.Note("type:" + type, $"Wix node type {type} has no portable rendering; omitted from the body content.");
                else if (!string.IsNullOrEmpty(type))
                    state.Unknown.Add(type);
                return Children(node, state);
        }
    }

    /// <summary>Converts a Wix RicosV2 document (draft.post body value, or its pre-escaped string form) to HTML.</summary>
    public virtual RicosResult Convert(JsonElement document, RicosOptions options = null)
    {
        // Missing options fall back to a default RicosOptions instance.
        var state = new ConversionState(options ?? new RicosOptions());
        var result = new RicosResult();

        // A document stored as a JSON string is parsed first; if parsing fails, the whole string
        // is encoded into a single paragraph and returned with no notes.
        if (document.ValueKind == JsonValueKind.String)
        {
            try { document = WixJson.Parse(document.GetString()); }
            catch (JsonException) { result.Html = "<p>" + Encode(document.GetString()) + "</p>"; return result; }
        }
        // Arrays, null and other non-object roots return the result without rendering anything.
        if (document.ValueKind != JsonValueKind.Object)
            return result;

        var html = new StringBuilder();
        foreach (var node in WixJson.Nodes(document, "nodes"))
            html.Append(RenderNode(node, state));

        result.Html = html.ToString();
        // Notes and unknown types are copied into the result only after the whole tree has been
        // rendered.
        foreach (var note in state.Notes)
            result.Notes[note.Key] = note.Value;
        foreach (var type in state.Unknown)
            result.UnknownTypes.Add(type);
        return result;
    }

    /// <summary>
    /// A null Html in the result becomes an empty string, so callers always get a string.
    /// </summary>
    public virtual string ToHtml(JsonElement document, RicosOptions options = null) => Convert(document, options).Html ?? string.Empty;

    public virtual string ToText(JsonElement document)
    {
        // Block ends become spaces, then tags are stripped and entities decoded, then whitespace
        // is collapsed. Example: "<p>a&amp;b</p><p>c</p>" gives "a&b c"; since decoding follows
        // stripping, an encoded "&lt;b&gt;" survives as literal "<b>" text.
        var html = BlockBreak().Replace(ToHtml(document), " ");
        html = WebUtility.HtmlDecode(HtmlTag().Replace(html, string.Empty));
        return Whitespace().Replace(html, " ").Trim();
    }
}
