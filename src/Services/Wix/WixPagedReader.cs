using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;

/// <summary>
/// Reads a Wix-hosted list across all of its pages using the paging style declared on a
/// <see cref="WixEndpoint"/>. The reader is the only place that knows how a response envelope
/// is shaped, so each export just asks for "every record" and never sees a cursor or an offset.
/// </summary>
/// <remarks>
/// The three paging styles:
/// <list type="bullet">
/// <item><description><see cref="WixPaging.Offset"/> sends <c>limit</c> and <c>offset</c> with the
/// request. It stops on an empty page, on a <c>hasNext</c> flag that says no more pages follow, on
/// reaching the reported total, or, when neither is reported, on a short page.</description></item>
/// <item><description><see cref="WixPaging.Cursor"/> replays the cursor the previous page handed
/// back and stops when none comes back, when a page is empty, or when the same cursor comes back
/// twice.</description></item>
/// <item><description><see cref="WixPaging.None"/> is a single request whose reply carries the
/// whole list.</description></item>
/// </list>
/// </remarks>
public class WixPagedReader
{
    /// <summary>The cursor string that marks an exhausted reader.</summary>
    public const string EndPosition = "end";

    private const string CursorPrefix = "cursor:";
    private const string OffsetPrefix = "offset:";

    protected readonly WixRestClient _client;

    public WixPagedReader(WixRestClient client)
    {
        _client = client;
    }

    #region Request building/paging.

    /// <summary>
    /// Returns — creating it on demand — the object a page of a <c>POST</c> request carries its paging
    /// block in. Empty names the root object; otherwise the named container property is used.
    /// </summary>
    protected static JsonObject GetContainer(JsonObject body, string container)
    {
        if (string.IsNullOrEmpty(container))
            return body;

        if (body[container] is JsonObject existing)
            return existing;

        JsonObject created = new();
        body[container] = created;

        return created;
    }

    /// <summary>Builds one page of a list read.</summary>
    protected static WixRequest BuildRequest(WixEndpoint endpoint, JsonObject body,
        IList<KeyValuePair<string, string>> query, int limit, string cursor, int offset)
    {
        WixRequest request = new()
        {
            Method = endpoint.Method,
            Path = endpoint.Path,
            Query = new List<KeyValuePair<string, string>>()
        };

        if (query is not null)
        {
            foreach (KeyValuePair<string, string> pair in query)
                request.Query.Add(pair);
        }

        if (endpoint.Method == HttpMethod.Get)
        {
            string prefix = string.IsNullOrEmpty(endpoint.PagingContainer) ? "paging" : endpoint.PagingContainer;

            if (endpoint.Paging == WixPaging.Offset)
            {
                request.Query.Add(new KeyValuePair<string, string>(prefix + ".limit", limit.ToString(CultureInfo.InvariantCulture)));
                request.Query.Add(new KeyValuePair<string, string>(prefix + ".offset", offset.ToString(CultureInfo.InvariantCulture)));
            }
            else if (endpoint.Paging == WixPaging.Cursor)
            {
                request.Query.Add(new KeyValuePair<string, string>("paging.limit", limit.ToString(CultureInfo.InvariantCulture)));

                if (!string.IsNullOrEmpty(cursor))
                    request.Query.Add(new KeyValuePair<string, string>("paging.cursor", cursor));
            }

            return request;
        }

        // POST endpoints carry the paging block in the request body. The caller's search criteria
        // stay untouched: every page uses its own copy, with the paging block rewritten onto it.
        JsonObject page = body?.DeepClone() as JsonObject ?? new JsonObject();

        if (endpoint.Paging == WixPaging.Offset)
        {
            JsonObject paging = GetContainer(page, endpoint.PagingContainer);
            paging["paging"] = new JsonObject { ["limit"] = limit, ["offset"] = offset };
        }
        else if (endpoint.Paging == WixPaging.Cursor)
        {
            // The cursor itself only travels on "cursorPaging".
            JsonObject paging = GetContainer(page, endpoint.PagingContainer);

            // The caller's filter and sort ride on the same "cursorPaging" object and stay.
            JsonObject cursorPaging = GetContainer(paging, "cursorPaging");
            cursorPaging["limit"] = limit;

            if (!string.IsNullOrEmpty(cursor))
            {
                paging.Remove("nextCursor");
                paging.Remove("cursor");

                cursorPaging["cursor"] = cursor;
            }
        }

        request.Body = page.ToJsonString();

        return request;
    }

    /// <summary>Reads the cursor a cursor-paged response carries for the next page, or null at the end.</summary>
    protected static string GetNextCursor(JsonElement json)
    {
        foreach (string path in new[] { "pagingMetadata", "metadata", "cursors" })
        {
            if (!WixJson.TryGet(json, path, out JsonElement metadata))
                continue;

            string cursor = WixJson.Str(metadata, "nextCursor");

            // An exhausted cursor is either an explicit "hasNext": false or a null/blank nextCursor.
            if (WixJson.BoolN(metadata, "hasNext") == false)
                return null;

            if (!string.IsNullOrEmpty(cursor))
                return cursor;
        }

        if (!string.IsNullOrEmpty(WixJson.Str(json, "nextCursor")))
            return WixJson.Str(json, "nextCursor");

        return null;
    }

    /// <summary>Reads the total record count a response reports, or null when it reports none.</summary>
    public static int? GetTotal(JsonElement json)
    {
        return WixJson.Int(json, "totalResults")
               ?? WixJson.Int(json, "totalResultsCount")
               ?? WixJson.Int(json, "total")
               ?? WixJson.Int(json, "count")
               ?? WixJson.Int(json, "pagingMetadata.total")
               ?? WixJson.Int(json, "pagingMetadata.count");
    }

    /// <summary>Returns the records of a response, whether the endpoint is pointed at a root array or at a collection property.</summary>
    public static IList<JsonElement> GetItems(WixEndpoint endpoint, JsonElement json)
    {
        if (json.ValueKind == JsonValueKind.Array)
            return json.EnumerateArray().ToList();

        if (!string.IsNullOrEmpty(endpoint.ItemsProperty))
            return WixJson.Nodes(json, endpoint.ItemsProperty);

        return new List<JsonElement> { json };
    }

    #endregion

    #region Methods.

    /// <summary>Sends one request and returns its body element.</summary>
    protected virtual async Task<JsonElement> ReadPageAsync(WixMigrationSettings settings, WixEndpoint endpoint, WixRequest request, CancellationToken cancellationToken)
    {
        WixResponse response = await _client.SendAsync(settings, request, cancellationToken);

        if (!response.IsSuccess)
            throw new WixApiException($"{endpoint.Name} ({endpoint.Path}): {response.Error ?? "no description was given"}", response);

        return response.Json;
    }

    /// <summary>Reads and returns every record of a list.</summary>
    public virtual async Task<IList<JsonElement>> ReadAllAsync(WixMigrationSettings settings, WixEndpoint endpoint, JsonObject body, IList<KeyValuePair<string, string>> query, CancellationToken cancellationToken)
    {
        List<JsonElement> items = new();

        await foreach (WixPage page in ReadPagesAsync(settings, endpoint, body, query, null, endpoint.MaxLimit > 0 ? endpoint.MaxLimit : WixMigrationDefaults.MaxPageSize, cancellationToken))
        {
            items.AddRange(page.Items);
        }

        return items;
    }

    /// <summary>
    /// Sends a single capped request to an endpoint and describes what came back: its status
    /// code or error, the reported total (<see cref="WixProbe.Total"/>) and the items the
    /// reply carries, without reading the collection's other pages.
    /// </summary>
    public virtual async Task<WixProbe> ProbeAsync(WixMigrationSettings settings, WixEndpoint endpoint, JsonObject body, IList<KeyValuePair<string, string>> query, CancellationToken cancellationToken)
    {
        WixRequest request = endpoint.Paging != WixPaging.None
            ? BuildRequest(endpoint, body, query, 1, null, 0)
            : new WixRequest
            {
                Method = endpoint.Method,
                Path = endpoint.Path,
                Query = query,
                Body = endpoint.Method == HttpMethod.Get ? null : (body ?? new JsonObject()).ToJsonString()
            };

        WixResponse response = await _client.SendAsync(settings, request, cancellationToken);

        WixProbe probe = new()
        {
            StatusCode = response.StatusCode,
            Success = response.IsSuccess,
            Error = response.Error,
            ErrorCode = response.ErrorCode,
            Json = response.Json
        };

        if (response.IsSuccess)
        {
            IList<JsonElement> page = GetItems(endpoint, response.Json);

            probe.ItemCount = page.Count;
            probe.Total = endpoint.Paging == WixPaging.None ? page.Count : GetTotal(response.Json);

            bool? more = WixJson.BoolN(response.Json, "hasNext")
                         ?? WixJson.BoolN(response.Json, "pagingMetadata.hasNext")
                         ?? WixJson.BoolN(response.Json, "cursors.hasNext");

            if (probe.Total is null && more is false)
                probe.Total = page.Count;

            probe.First = page.FirstOrDefault();
        }

        return probe;
    }

    /// <summary>
    /// Reads a list as a sequence of pages, one per request, stopping as soon as the receiver
    /// stops asking. A caller resumes an interrupted read by passing back the cursor of the last
    /// page it persisted; offsets and cursors are both accepted.
    /// </summary>
    public virtual async IAsyncEnumerable<WixPage> ReadPagesAsync(WixMigrationSettings settings, WixEndpoint endpoint, JsonObject body, IList<KeyValuePair<string, string>> query, string position, int pageSize, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        if (position == EndPosition)
            yield break;

        int limit = Math.Clamp(pageSize, 1, endpoint.MaxLimit > 0 ? endpoint.MaxLimit : WixMigrationDefaults.MaxPageSize);
        string cursor = null;
        int offset = 0;

        if (position?.StartsWith(CursorPrefix, StringComparison.Ordinal) == true)
            cursor = position[CursorPrefix.Length..];
        else if (position?.StartsWith(OffsetPrefix, StringComparison.Ordinal) == true)
            int.TryParse(position[OffsetPrefix.Length..], NumberStyles.Integer, CultureInfo.InvariantCulture, out offset);

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            JsonElement json = await ReadPageAsync(settings, endpoint, BuildRequest(endpoint, body, query, limit, cursor, offset), cancellationToken);
            IList<JsonElement> items = GetItems(endpoint, json);
            WixPage page = new()
            {
                Items = items,
                PageSize = limit
            };

            switch (endpoint.Paging)
            {
                case WixPaging.Cursor:
                {
                    string next = GetNextCursor(json);

                    page.Total = GetTotal(json);
                    page.Cursor = string.IsNullOrEmpty(next) || items.Count == 0 || next == cursor
                        ? EndPosition
                        : CursorPrefix + next;

                    cursor = next;

                    break;
                }

                case WixPaging.Offset:
                {
                    // A total is only trusted when no flag says more pages follow. A hasNext flag
                    // decides first; without a flag or a total, a short or empty page ends the read.
                    int? total = (WixJson.Bool(json, "hasNext") || WixJson.Bool(json, "pagingMetadata.hasNext") || WixJson.Bool(json, "cursors.hasNext")) ? null : GetTotal(json);
                    bool? hasNext = WixJson.BoolN(json, "pagingMetadata.hasNext")
                                    ?? WixJson.BoolN(json, "hasNext")
                                    ?? WixJson.BoolN(json, "cursors.hasNext");

                    page.Total = total;

                    offset += items.Count;

                    bool done = items.Count == 0 || (hasNext.HasValue ? !hasNext.Value : total.HasValue ? offset >= total.Value : items.Count < limit);

                    page.Cursor = done ? EndPosition : OffsetPrefix + offset.ToString(CultureInfo.InvariantCulture);

                    break;
                }

                default:
                    page.Total = items.Count;
                    page.Cursor = EndPosition;

                    break;
            }

            yield return page;

            if (page.Cursor == EndPosition)
                yield break;
        }
    }

    #endregion
}
