/*
 * Imports a Wix blog into nopCommerce blog posts and comments in two phases. ExtractAsync stages
 * the data. On a fresh step it stages categories and tags, then published posts, then drafts if
 * enabled, then comments if enabled. Between phases the step's ExtractCursor moves from empty to
 * "drafts|" to "comments|", so a resumed run skips the phases already finished. LoadAsync first
 * saves the terms as detached maps, then loads posts in batches. Before each batch it refills
 * _comments with that batch's comment rows, so LoadPostAsync and LoadCommentsAsync can attach
 * comments once each post is saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;
using Nop.Core;
using Nop.Core.Domain.Blogs;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Media;
using Nop.Services.Blogs;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Imports Wix Blog: categories, tags, posts and comments
/// </summary>
public class BlogMigrator : EntityMigratorBase
{
    /// <summary>
    /// Unpublished posts get this past end date, so their display window is already closed.
    /// Otherwise they would still be imported as live posts.
    /// </summary>
    public static readonly DateTime HiddenPostEndDateUtc = new(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// ExtractCursor values that mark the start of the drafts phase and the comments phase; they
    /// are compared with ordinal StartsWith.
    /// </summary>
    protected const string DraftsPrefix = "drafts|";
    protected const string CommentsPrefix = "comments|";
    protected readonly IBlogService _blogService;
    /// <summary>
    /// Comment staging rows keyed by their parent post source key. LoadAsync replaces this
    /// dictionary for every load batch, so LoadCommentsAsync only sees comments of posts in the
    /// current batch. A post with no entry simply gets no comments.
    /// </summary>
    protected Dictionary<string, List<MigrationStaging>> _comments = new(StringComparer.Ordinal);

    public BlogMigrator(MigrationServices services, IBlogService blogService) : base(services)
    {
        _blogService = blogService;
    }

    /// <summary>
    /// Uses the configured BlogLanguageId only when it is positive and matches a known language.
    /// Otherwise it falls back to the default language, then the first language, and finally 0 when
    /// there are no languages. Unlike GetPostLanguageId, it does not check Published.
    /// </summary>
    public static int GetBlogLanguageId(MigrationContext context)
    {
        int languageId = context.Settings.BlogLanguageId;
        if (languageId > 0 && context.Languages.Any(language => language.Id == languageId))
            return languageId;
        return context.DefaultLanguage?.Id ?? context.Languages.FirstOrDefault()?.Id ?? 0;
    }

    /// <summary>
    /// A post's own Wix "language" key is used only when it resolves to an existing, published
    /// language; any other case falls back to the blog language.
    /// </summary>
    protected static int GetPostLanguageId(MigrationContext context, JsonElement json)
    {
        string languageKey = WixJson.Str(json, "language");
        if (!string.IsNullOrEmpty(languageKey) &&
            CustomerMigrator.GetLanguageId(context, languageKey) is { } languageId &&
            context.Languages.Any(language => language.Id == languageId && language.Published))
            return languageId;
        return GetBlogLanguageId(context);
    }

    /// <summary>
    /// Builds a case-insensitive map from staging source key to display name for every staged
    /// category and tag, preferring label, then name, then title. The map is held in the context
    /// under "blog.terms", so repeated calls for a run reuse it. Terms with an empty name are left
    /// out, and a later row with the same key overwrites an earlier one.
    /// </summary>
    protected async Task<Dictionary<string, string>> GetTermNamesAsync(MigrationContext context)
    {
        return await context.GetOrAddAsync("blog.terms", async () =>
        {
            Dictionary<string, string> result = new(StringComparer.OrdinalIgnoreCase);
            foreach (WixEntityType entityType in
                     new[] { WixEntityType.BlogCategory, WixEntityType.BlogTag })
            foreach (MigrationStaging row in
                     await _services.StagingService.GetAllAsync(context.Run.Id,
                         MigrationStepType.Blogs, entityType))
            {
                JsonElement term = WixJson.Parse(row.Json);
                string name = HtmlHelper.SingleLine(
                    WixJson.Str(term, "label") ?? WixJson.Str(term, "name") ??
                    WixJson.Str(term, "title"));
                if (!string.IsNullOrEmpty(name)) result[row.SourceKey] = name;
            }

            return result;
        });
    }

    /// <summary>
    /// Returns the comma-separated nop Tags string, or an empty string when BlogCategoriesAsTags is
    /// off. Hashtags and tags are also dropped when the setting is off. Category ids are turned
    /// into names through the term map, and unknown ids yield null, which the whitespace filter
    /// removes. Example: category "News" plus hashtags "#sale" and "news" becomes "News,sale".
    /// Commas inside a tag are replaced with spaces so they cannot split it.
    /// </summary>
    protected async Task<string> GetTagsAsync(MigrationContext context, JsonElement json)
    {
        if (!context.Settings.BlogCategoriesAsTags) return string.Empty;
        Dictionary<string, string> names = await GetTermNamesAsync(context);
        return string.Join(",",
            WixJson.Strings(json, "categoryIds")
                .Select(id => names.GetValueOrDefault(WixKey.For("bcat", id)))
                .Concat(WixJson.Strings(json, "hashtags"))
                .Concat(WixJson.Strings(json, "tags"))
                .Where(tag => !string.IsNullOrWhiteSpace(tag))
                .Select(tag => tag.TrimStart('#').Replace(',', ' ').Trim())
                .Where(tag => tag.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Scans the seoData.tags entries. The first "title" entry's children give the title, and the
    /// first "meta" entry whose props.name is "description" gives its props.content. The ??=
    /// operators keep the first match. Either value stays null when no entry supplies it.
    /// </summary>
    protected static (string Title, string Description) GetSeo(JsonElement json)
    {
        string seoTitle = null;
        string seoDescription = null;
        foreach (JsonElement entry in WixJson.Nodes(json, "seoData.tags"))
        {
            if (string.Equals(WixJson.Str(entry, "type"), "title",
                    StringComparison.OrdinalIgnoreCase))
                seoTitle ??= HtmlHelper.SingleLine(WixJson.Str(entry, "children"));
            else if (string.Equals(WixJson.Str(entry, "type"), "meta",
                         StringComparison.OrdinalIgnoreCase) &&
                     string.Equals(WixJson.Str(entry, "props.name"), "description",
                         StringComparison.OrdinalIgnoreCase))
                seoDescription ??= HtmlHelper.SingleLine(WixJson.Str(entry, "props.content"));
        }

        return (seoTitle, seoDescription);
    }

    /// <summary>
    /// BoolN is compared to false, so the early null only happens when both flags are present and
    /// explicitly false. A missing flag does not block the URL. After that, the candidate image
    /// nodes are tried in order and the first that WixMedia.Url resolves wins.
    /// </summary>
    protected static string GetCoverUrl(JsonElement json)
    {
        if (WixJson.BoolN(json, "coverImage.image.src.file") == false &&
            WixJson.BoolN(json, "coverImage.image.src.isDefaultImage") == false)
            return null;
        return WixMedia.Url(WixJson.Get(json, "coverImage.image.src")) ??
               WixMedia.Url(WixJson.Get(json, "image.src")) ??
               WixMedia.Url(WixJson.Get(json, "coverImage.url")) ??
               WixMedia.Url(WixJson.Get(json, "coverImage"));
    }

    /// <summary>
    /// Returns a paragraph with the cover image for the top of the post body. The result is empty
    /// when embedding is off, there is no cover URL, or the download fails. With downloading off,
    /// or ContentImagesMode.Keep, the remote URL is used as is. Otherwise the picture is tracked by
    /// a per-post map key whose ExtraJson holds the source URL. This means a rerun downloads again
    /// only when the picture is gone or the URL changed.
    /// </summary>
    protected async Task<string> GetImageHtmlAsync(MigrationContext context,
        MigrationStaging row, JsonElement json, string title, int postId)
    {
        string url = GetCoverUrl(json);
        if (!context.Settings.EmbedCoverImageInBody || string.IsNullOrEmpty(url)) return string.Empty;
        string alt = HtmlHelper.SingleLine(WixJson.Str(json, "coverImage.altText") ??
            WixJson.Str(json, "coverImage.image.altText") ?? title);
        if (!context.Settings.DownloadImages || context.Settings.ContentImagesMode == ContentImagesMode.Keep)
            return $"<p><img src=\"{WebUtility.HtmlEncode(url)}\" alt=\"{WebUtility.HtmlEncode(alt)}\" /></p>";

        string imageKey = WixKey.For("wimg", "blogcover|" + WixKey.Id(row.SourceKey));
        MigrationMap imageMap = await _services.MapService.GetAsync(context.StoreId, imageKey);
        Picture picture = imageMap == null ? null :
            await _services.PictureService.GetPictureByIdAsync(imageMap.NopEntityId);
        // When imageMap is null, picture is null too, so the OR stops before imageMap.ExtraJson is
        // read.
        if (picture == null || imageMap.ExtraJson != url)
        {
            var images = await DownloadImagesAsync(context, new[] { url });
            (byte[] data, string contentType, string error) = images[url];
            // A failed download only adds a warning; the post is still imported, just without the
            // cover image.
            if (data == null)
            {
                await WarnAsync(context, "Skipped blog cover image for " + title + ": " + error,
                    WixEntityType.BlogPost, row.SourceKey);
                return string.Empty;
            }

            picture = picture == null ? await InsertPictureAsync(data, contentType, title, alt) :
                      await UpdatePictureAsync(picture, data, contentType, title, alt);
            // The source URL is saved as ExtraJson, which the comparison above checks on the next
            // run. The post id is saved as the parent.
            await _services.MapService.SaveAsync(context.StoreId, WixEntityType.ProductMedia, imageKey,
                "wtype|4", picture.Id, context.Run.Id, true, extraJson: url, parentNopEntityId: postId);
        }

        string pictureUrl =
            await _services.PictureService.GetPictureUrlAsync(picture.Id, 0, true, "postimg");
        return $"<p><img src=\"{WebUtility.HtmlEncode(pictureUrl)}\" alt=\"{WebUtility.HtmlEncode(alt)}\" /></p>";
    }

    /// <summary>
    /// Returns the migrated customer for the comment's memberId when that member is mapped.
    /// Otherwise it gets or creates a guest keyed by "blog-commenter|" plus a display name. The
    /// name is the memberId, then nickname, then name, so unmapped members keep a stable identity.
    /// Comments with none of these all share one "wix-comment" guest. Here _createdDate is tried
    /// before createdDate, the reverse of LoadCommentsAsync.
    /// </summary>
    protected async Task<Customer> GetCommentAuthorAsync(MigrationContext context, JsonElement comment)
    {
        string memberId = WixJson.Str(comment, "memberId");
        if (!string.IsNullOrEmpty(memberId) &&
            await GetMappedCustomerAsync(context, WixKey.For("member", memberId)) is { } customer) return customer;

        string displayName = memberId ?? WixJson.Str(comment, "nickname") ??
            WixJson.Str(comment, "name") ?? "wix-comment";
        return await GetOrCreateGuestByEmailAsync(context, null, "blog-commenter|" + displayName,
            "Blog commenter", "0", null,
            WixJson.Date(comment, "_createdDate") ?? WixJson.Date(comment, "createdDate"),
            $"wix-blog-commenter:id={(string.IsNullOrEmpty(memberId) ? "0" : "member")},name={displayName};");
    }

    /// <summary>
    /// Imports the staged comments of one post in staging order. DELETED comments are skipped. A
    /// null or APPROVED status imports as approved, and every other status imports unapproved.
    /// Comments already mapped are never re-inserted and their text is never changed. Only their
    /// approval is synced, and only when OverwriteExisting is on. The count of skipped comments is
    /// logged once per post.
    /// </summary>
    protected async Task LoadCommentsAsync(MigrationContext context, string postKey, BlogPost post)
    {
        if (!context.Settings.ImportBlogComments ||
            !_comments.TryGetValue(postKey, out List<MigrationStaging> rows)) return;
        int skipped = 0;
        foreach (MigrationStaging row in rows.OrderBy(row => row.SortOrder))
        {
            JsonElement comment = WixJson.Parse(row.Json);
            string status = WixJson.Str(comment, "status")?.ToUpperInvariant();
            if (status == "DELETED") { ++skipped; continue; }
            bool approved = status is null or "APPROVED";
            // Looking up the map by the comment's source key is what keeps reruns from inserting
            // duplicate comments.
            MigrationMap commentMap = await _services.MapService.GetAsync(context.StoreId, row.SourceKey);
            BlogComment blogComment = commentMap == null ? null :
                await _blogService.GetBlogCommentByIdAsync(commentMap.NopEntityId);
            if (blogComment != null)
            {
                if (context.Settings.OverwriteExisting && blogComment.IsApproved != approved)
                {
                    blogComment.IsApproved = approved;
                    await _blogService.UpdateBlogCommentAsync(blogComment);
                }

                continue;
            }

            // The text comes from the Ricos "text" content first, then from the plain commentText
            // or message fields. A comment that still has no text is counted as skipped.
            string commentText = WixJson.Get(comment, "text") is { } content
                ? _services.RicosConverter.ToText(content)
                : null;
            if (string.IsNullOrWhiteSpace(commentText))
                commentText = WixJson.Str(comment, "commentText") ?? WixJson.Str(comment, "message");
            if (string.IsNullOrWhiteSpace(commentText)) { ++skipped; continue; }
            Customer author = await GetCommentAuthorAsync(context, comment);
            DateTime createdUtc = WixJson.Date(comment, "createdDate") ??
                                  WixJson.Date(comment, "_createdDate") ?? DateTime.UtcNow;
            blogComment = new BlogComment
            {
                BlogPostId = post.Id,
                CustomerId = author.Id,
                CommentText = commentText.Trim(),
                IsApproved = approved,
                StoreId = context.StoreId,
                CreatedOnUtc = createdUtc
            };
            await _blogService.InsertBlogCommentAsync(blogComment);
            // nop comments have no reply threading, so the Wix reply target and raw status are
            // kept only in the map's ExtraJson.
            JsonObject extra = new()
            {
                ["wixStatus"] = WixJson.Str(comment, "status"),
                ["wixStage"] = WixJson.Str(comment, "stageId"),
                ["status"] = status,
                ["inReplyToCommentId"] = WixJson.Str(comment, "inReplyToCommentId")
            };
            await _services.MapService.SaveAsync(context.StoreId, WixEntityType.Comment,
                row.SourceKey, "bcom", blogComment.Id, context.Run.Id, true,
                parentNopEntityId: post.Id, extraJson: extra.ToJsonString());
        }

        if (skipped > 0)
            await LogAsync(context, MigrationLogLevel.Info,
                $"Skipped {skipped} blog comment(s) for {post.Title} without approved/live text.",
                entityType: WixEntityType.BlogPost, key: postKey, nopEntityId: post.Id);
    }

    /// <summary>
    /// Loads one staged post: draft or published, new or changed. It returns Skipped, Inserted or
    /// Updated with the post id. Comments are loaded in every outcome, including when the post
    /// itself is skipped as unchanged.
    /// </summary>
    protected async Task<LoadResult> LoadPostAsync(MigrationContext context,
        MigrationStaging row, JsonElement json)
    {
        WixMigrationSettings settings = context.Settings;
        // ExtractAsync adds the "_nopWixDraft" marker only to rows read from the drafts endpoint.
        bool isDraft = WixJson.TryGet(json, "_nopWixDraft", out _);
        string slug = WixJson.Str(json, "slug") ?? WixJson.Str(json, "originalSlug");
        // The title falls back to the slug and then the staging key, so it is never empty, and it
        // is capped at 400 characters.
        string title = HtmlHelper.SingleLine(WixJson.Str(json, "title")) ?? slug ?? row.SourceKey;
        title = CommonHelper.EnsureMaximumLength(title, 400);
        DateTime? updatedAt = WixJson.Date(json, "lastPublishedDate") ??
            WixJson.Date(json, "updatedAt") ?? WixJson.Date(json, "_updatedDate");
        // The hash covers the whole raw staging JSON. With the update date, it lets ShouldUpdate
        // skip posts that did not change since the last run.
        string hash = MigrationMapService.GetContentHash(row.Json);
        MigrationMap map = await _services.MapService.GetAsync(context.StoreId, row.SourceKey);
        BlogPost post = map == null ? null : await _blogService.GetBlogPostByIdAsync(map.NopEntityId);
        // An existing post that does not need an update keeps its fields, but new comments for it
        // are still imported.
        if (post != null && !ShouldUpdate(context, map, updatedAt, hash))
        {
            await LoadCommentsAsync(context, row.SourceKey, post);
            return LoadResult.Skipped(null, post.Id);
        }

        bool isNew = post == null;
        // A post counts as published only when it is not a staged draft and has a
        // firstPublishedDate.
        bool published = !isDraft && WixJson.Date(json, "firstPublishedDate") != null;
        string body = await ConvertRicosAsync(context, WixJson.Get(json, "richContent"));
        // When Ricos content yields nothing, plainContent is used. Each non-empty line becomes an
        // encoded paragraph, so "A\n\nB" becomes "<p>A</p><p>B</p>".
        if (string.IsNullOrWhiteSpace(body) && !string.IsNullOrWhiteSpace(WixJson.Str(json, "plainContent")))
            body = string.Join(string.Empty, WixJson.Str(json, "plainContent").Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(line => "<p>" + HtmlHelper.Encode(line.Trim()) + "</p>"));
        body = await CleanHtmlAsync(context, body, title);
        string excerpt = HtmlHelper.SingleLine(WixJson.Str(json, "excerpt"));
        (string seoTitle, string seoDescription) = GetSeo(json);
        DateTime date = WixJson.Date(json, "firstPublishedDate") ??
            WixJson.Date(json, "createdDate") ?? WixJson.Date(json, "_createdDate") ??
            DateTime.UtcNow;
        // CreatedOnUtc is set only when the post is created; updates keep the original value.
        post ??= new BlogPost { IncludeInSitemap = true, CreatedOnUtc = date };
        // Language, store limit and the start and end dates count as admin-editable. They are
        // written only for new posts or when OverwriteAdminEditableFields is on.
        post.LanguageId = isNew || settings.OverwriteAdminEditableFields
            ? GetPostLanguageId(context, json)
            : post.LanguageId;
        post.Title = title;
        // The overview is the excerpt, or else the first 300 characters of body text. It is built
        // before the cover image is added, so image markup never leaks into it.
        post.BodyOverview = HtmlHelper.Encode(string.IsNullOrWhiteSpace(excerpt)
            ? HtmlHelper.Truncate(HtmlHelper.TextFromHtml(body), 300) : excerpt);
        post.Tags = await GetTagsAsync(context, json);
        post.AllowComments = WixJson.Bool(json, "commentingEnabled", true);
        post.MetaTitle = CommonHelper.EnsureMaximumLength(seoTitle ?? title, 400);
        // The SEO description is used as given. Only the excerpt or body text fallback is
        // truncated to 400 characters.
        post.MetaDescription = seoDescription ?? HtmlHelper.Truncate(
            excerpt ?? HtmlHelper.SingleLine(HtmlHelper.TextFromHtml(body)), 400);
        if (isNew || settings.OverwriteAdminEditableFields)
        {
            post.LimitedToStores = settings.LimitToTargetStore;
            // Published posts start at their first publish date with no end. Unpublished ones get
            // no start date and the past end date, which hides them.
            post.StartDateUtc = published ? date : null;
            post.EndDateUtc = published ? null : HiddenPostEndDateUtc;
        }

        post.Body = body;
        // A new post is inserted first, with a provisional map that has no update date and an
        // empty hash, because the cover image needs post.Id as its parent. The full map save
        // further down overwrites the provisional values.
        if (isNew)
        {
            await _blogService.InsertBlogPostAsync(post);
            await _services.MapService.SaveAsync(context.StoreId, WixEntityType.BlogPost, row.SourceKey,
                "BlogPost", post.Id, context.Run.Id, true, slug: slug ?? string.Empty,
                updatedAt: null, contentHash: string.Empty);
        }

        string imageHtml = await GetImageHtmlAsync(context, row, json, title, post.Id);
        post.Body = imageHtml + body;
        // When both the body and the image are empty, the encoded title is used so the post body
        // is never blank.
        if (string.IsNullOrWhiteSpace(post.Body))
            post.Body = HtmlHelper.Encode(title);
        await _blogService.UpdateBlogPostAsync(post);
        // The slug is rewritten only for new posts or when overwriting is on; in other cases it is
        // only created when the post has no active slug yet.
        if (isNew || settings.OverwriteAdminEditableFields ||
            string.IsNullOrEmpty(
                await _services.UrlRecordService.GetActiveSlugAsync(post.Id,
                    "BlogPost", 0)))
            await _services.SlugHelper.EnsureSlugAsync(post, slug, title);
        await SaveStoreMappingAsync(context, post);
        if (!published)
            await LogAsync(context, MigrationLogLevel.Info,
                $"Imported hidden blog post {title} ({(isDraft ? "draftPost.isDraft=" + WixJson.Str(json, "draftPost.isDraft") + ", draft only" : "no first publish date")}; hidden by end date).",
                entityType: WixEntityType.BlogPost, key: row.SourceKey, nopEntityId: post.Id);
        JsonObject extra = new()
        {
            ["wixState"] = WixJson.Str(json, "state"),
            ["authorMemberId"] = WixJson.Str(json, "memberId"),
            ["firstPublishedAt"] = WixJson.Str(json, "firstPublishedDate"),
            ["lastPublishedAt"] = WixJson.Str(json, "lastPublishedDate"),
            ["contentUnavailable"] = WixJson.Bool(json, "contentUnavailable"),
            ["isPinned"] = WixJson.Bool(json, "isPinned"),
            ["minutesToRead"] = WixJson.Int(json, "minutesToRead"),
            ["viewCount"] = WixJson.Int(json, "metrics.views"),
            ["likeCount"] = WixJson.Int(json, "metrics.likes"),
            ["stagedDraft"] = isDraft
        };
        string wixUrl = WixJson.Str(json, "url.path");
        // The source path is the URL base without a trailing slash plus url.path; it stays null
        // when the post has no path.
        string sourcePath = wixUrl == null ? null :
            (WixJson.Str(json, "url.base")?.TrimEnd('/') ?? string.Empty) + wixUrl;
        // The final map keeps the CreatedByPlugin flag of an existing map. It stores the update
        // date, content hash and extra Wix fields used by the change check on later runs.
        await _services.MapService.SaveAsync(context.StoreId, WixEntityType.BlogPost, row.SourceKey,
            "BlogPost", post.Id, context.Run.Id, map?.CreatedByPlugin ?? true,
            slug ?? string.Empty, 0, updatedAt, hash, extra.ToJsonString(),
            GetSourcePath(context, sourcePath));
        await LoadCommentsAsync(context, row.SourceKey, post);
        return isNew ? LoadResult.Inserted(post.Id) : LoadResult.Updated(post.Id);
    }

    /// <summary>
    /// Blog categories and tags have no nop entity, so each one is saved as a "detached" map with
    /// entity id 0. Its TargetUrl points at the blog search for its name when categories become
    /// tags, and at "/blog/" otherwise. Example: "Tips, Tricks" becomes
    /// "/blog/search/Tips%20%20Tricks". Nothing is written in a dry run.
    /// </summary>
    protected async Task MapTermsAsync(MigrationContext context)
    {
        if (context.IsDryRun) return;
        foreach (WixEntityType entityType in
                 new[] { WixEntityType.BlogCategory, WixEntityType.BlogTag })
        foreach (MigrationStaging row in
                 await _services.StagingService.GetAllAsync(context.Run.Id, MigrationStepType.Blogs, entityType))
        {
            JsonElement term = WixJson.Parse(row.Json);
            string name = HtmlHelper.SingleLine(WixJson.Str(term, "label") ??
                                                WixJson.Str(term, "name") ?? WixJson.Str(term, "title")) ?? string.Empty;
            string url = context.Settings.BlogCategoriesAsTags && name.Length > 0
                ? "/blog/search/" + Uri.EscapeDataString(name.Replace(',', ' ').Trim())
                : "/blog/";
            string wixUrl = WixJson.Str(term, "url.path");
            string sourcePath = wixUrl == null ? null :
                (WixJson.Str(term, "url.base")?.TrimEnd('/') ?? string.Empty) + wixUrl;
            JsonObject extra = new()
            {
                ["name"] = name, [WixMigrationDefaults.ExtraJsonKeys.TargetUrl] = url, ["rank"] = WixJson.Int(term, "rank"),
                ["slug"] = WixJson.Str(term, "slug")
            };
            await _services.MapService.SaveAsync(context.StoreId, entityType, row.SourceKey,
                "detached", 0, context.Run.Id, true,
                WixJson.Str(term, "slug") ?? string.Empty, 0, extraJson: extra.ToJsonString(),
                sourcePath: GetSourcePath(context, sourcePath));
        }
    }

    /// <summary>
    /// Runs one optional extraction and turns a WixApiException into a warning, so one failing
    /// endpoint does not stop the step. Authentication, throttling and server errors are still
    /// thrown, and so is any other exception type.
    /// </summary>
    protected async Task TryExtractAsync(MigrationContext context, string what, Func<Task> read)
    {
        try { await read(); }
        catch (WixApiException exception) when (!exception.IsAuthenticationError &&
                                                !exception.IsThrottled && !exception.IsServerError)
        {
            await WarnAsync(context, $"Skipped {what}: {exception.Message}");
        }
    }

    public override MigrationStepType StepType => MigrationStepType.Blogs;

    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);
        MigrationStep step = context.Step;
        WixMigrationSettings settings = context.Settings;

        // Without a site prefix, the endpoints are built with "blog".
        string prefix = context.Site?.BlogPrefix ?? "blog";
        // Only on a fresh step is old staging for this step deleted and the categories and tags
        // read again. A resumed run keeps what it already staged.
        if (step.Extracted == 0 && string.IsNullOrEmpty(step.ExtractCursor))
        {
            await _services.StagingService.DeleteStepAsync(context.Run.Id, StepType);
            foreach ((WixEndpoint endpoint, WixEntityType entityType, string family) in new[]
                     {
                         (WixEndpoints.BlogCategories(prefix), WixEntityType.BlogCategory, "bcat"),
                         (WixEndpoints.BlogTags(prefix), WixEntityType.BlogTag, "btag")
                     })
                await TryExtractAsync(context, endpoint.Name, async () =>
                {
                    IList<JsonElement> all = await _services.PagedReader.ReadAllAsync(settings,
                        endpoint, new JsonObject(), null, context.CancellationToken);
                    // Items without "_id" are dropped, and the position index counts only the
                    // items kept.
                    await _services.StagingService.InsertBatchAsync(all
                        .Where(item => !string.IsNullOrEmpty(WixJson.Str(item, "_id")))
                        .Select((item, index) => NewRow(context, entityType,
                            WixKey.For(family, WixJson.Str(item, "_id")), null, index,
                            json: item.GetRawText())).ToList());
                });
        }

        string cursor = step.ExtractCursor ?? string.Empty;
        bool inComments = cursor.StartsWith(CommentsPrefix, StringComparison.Ordinal);
        // The posts phase runs for any cursor without the drafts or comments prefix. It asks for
        // the extra fields needed by the load and sorts by firstPublishedDate ascending.
        if (!inComments && !cursor.StartsWith(DraftsPrefix, StringComparison.Ordinal))
        {
            JsonObject body = new()
            {
                ["fields"] = new JsonArray("url", "seoData", "richContent", "plainContent",
                    "coverImage", "hashtags"),
                ["query"] = new JsonObject
                {
                    ["sort"] = new JsonArray(new JsonObject { ["fieldName"] = "firstPublishedDate", ["order"] = "ASC" })
                }
            };
            await ExtractPagedAsync(context, WixEndpoints.Posts(prefix), body,
                (post, position) => RootRow(context, WixEntityType.BlogPost,
                    WixKey.For("bpost", WixJson.Str(post, "id")), position, post));
            // The cursor is saved at the drafts phase so a restart after this point does not read
            // posts again.
            step.ExtractCursor = DraftsPrefix;
            await SaveStepAsync(context);
        }

        // Drafts whose postState is PUBLISHED or UNPUBLISHED, or that have no id, are skipped. The
        // rest are marked with "_nopWixDraft" and staged under the same "bpost" key family as
        // posts.
        if (!inComments && settings.ImportDraftPosts)
            await TryExtractAsync(context, "Draft posts", () =>
                ExtractPagedAsync(context, WixEndpoints.DraftPosts(prefix),
                    new JsonObject { ["fields"] = new JsonArray("title", "slug"), ["paging"] = new JsonObject() },
                    (draft, position) =>
                    {
                        string postState = WixJson.Str(draft, "postState")?.ToUpperInvariant();
                        if (postState is "PUBLISHED" or "UNPUBLISHED" ||
                            string.IsNullOrEmpty(WixJson.Str(draft, "id")))
                            return new List<MigrationStaging>();
                        JsonObject json = JsonNode.Parse(draft.GetRawText()).AsObject();
                        json["_nopWixDraft"] = true;
                        return new List<MigrationStaging> {
                            NewRow(context, WixEntityType.BlogPost,
                                WixKey.For("bpost", WixJson.Str(draft, "id")), null, position,
                                json: json.ToJsonString())
                        };
                    }, null, DraftsPrefix));

        // The cursor moves to the comments phase even when drafts are disabled or their read
        // failed, so a restart goes straight to comments.
        if (!inComments)
        {
            step.ExtractCursor = CommentsPrefix;
            await SaveStepAsync(context);
        }

        if (settings.ImportBlogComments)
        {
            JsonObject body = new()
            {
                ["appId"] = WixMigrationDefaults.WixBlogAppId,
                ["filter"] = new JsonObject()
            };
            await TryExtractAsync(context, "Comments", async () =>
                await ExtractPagedAsync(context, WixEndpoints.Comments, body,
                    (comment, position) =>
                    {
                        // The parent key is built from the comment's target id in the "bpost"
                        // family, which is the key that LoadAsync groups comments by. Comments
                        // without an id or a target are dropped.
                        string postKey = WixJson.Str(comment, "targetId") ??
                                         WixJson.Str(comment, "target.id");
                        if (string.IsNullOrEmpty(WixJson.Str(comment, "_id")) ||
                            string.IsNullOrEmpty(postKey)) return new List<MigrationStaging>();
                        return new List<MigrationStaging> {
                            NewRow(context, WixEntityType.Comment,
                                WixKey.For("bcom", WixJson.Str(comment, "_id")),
                                WixKey.For("bpost", postKey),
                                position, comment.GetRawText())
                        };
                    }, null, CommentsPrefix));
        }

        // The extracted count covers only staged posts, not terms, drafts counted as posts
        // included, or comments.
        int extracted = await _services.StagingService.CountAsync(context.Run.Id, StepType,
            new[] { WixEntityType.BlogPost });
        await EndExtractAsync(context, extracted);
    }

    /// <summary>
    /// Terms are mapped before any post loads. For each batch of staged posts, that batch's comment
    /// children are fetched and grouped into _comments before LoadPostAsync runs on its rows.
    /// </summary>
    public override async Task LoadAsync(MigrationContext context)
    {
        await MapTermsAsync(context);
        if (context.Site?.Languages?.Count > 1)
            await InfoOnceAsync(context, "Wix blog language migration",
                "Wix blog is single-language in every collection; all blog posts are migrated with BlogLanguageId.");
        await LoadRootsAsync(context, new[] { WixEntityType.BlogPost },
            WixMigrationDefaults.LoadBatchDefault, async batch =>
            {
                IList<MigrationStaging> comments = context.Settings.ImportBlogComments
                    ? await _services.StagingService.GetChildrenAsync(context.Run.Id,
                        batch.Select(row => row.SourceKey), WixEntityType.Comment)
                    : new List<MigrationStaging>();
                _comments = comments.GroupBy(row => row.ParentKey).ToDictionary(
                    group => group.Key, group => group.ToList(), StringComparer.Ordinal);
            }, (row, json) => LoadPostAsync(context, row, json));
    }
}
