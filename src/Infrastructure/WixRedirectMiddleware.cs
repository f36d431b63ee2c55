using MelveVo.Plugin.Misc.WixMigrationToolkit.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Infrastructure;

/// <summary>
/// Middleware die oude URL's doorstuurt:
/// - Lokale 301/302 naar de nieuwe URL, vóór elke andere verwerking.
/// - Treffers via MigrationRedirectService; hit-teller best-effort.
/// - Fail-soft: elke fout is nooit blocking voor het storefront (-> request gaat normaal door).
/// </summary>
public class WixRedirectMiddleware
{
    private static readonly HashSet<string> TechnicalSegments = new(StringComparer.OrdinalIgnoreCase)
    {
        "admin", "plugins", "js", "css", "lib", "images", "Userfiles", "Themes",
        "api", "sitemap.xml", "robots.txt", "favicon.ico", "health", "widget",
        "control-room", "live-inspection", "__smoke", "content"
    };

    private readonly RequestDelegate _next;

    public WixRedirectMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    /// <summary>Snelle afvanger: alleen schone GET/HEAD paden.</summary>
    protected static bool IsCandidate(HttpRequest request)
    {
        if (!HttpMethods.IsGet(request.Method) && !HttpMethods.IsHead(request.Method))
            return false;

        var path = request.Path.Value;
        if (string.IsNullOrEmpty(path) || path == "/" || path.Length > WixMigrationDefaults.PathMaxLength)
            return false;

        var first = path.TrimStart('/').Split('/')[0];
        if (TechnicalSegments.Contains(first)
            || WixMigrationDefaults.WixSkippedSegments.Contains(first, StringComparer.OrdinalIgnoreCase))
            return false;

        // Bestanden (statics) overslaan.
        var last = path.TrimEnd('/').Split('/')[^1];
        return !last.Contains('.');
    }

    /// <summary>Zoekt de redirect-treffer; null als er niets te doen is.</summary>
    protected static async Task<(string targetUrl, int statusCode, RedirectMatch match, MigrationRedirectService service)> FindRedirectAsync(
        HttpContext context)
    {
        var services = context.RequestServices;
        var store = await services.GetRequiredService<IStoreContext>().GetCurrentStoreAsync();
        var storeId = store?.Id ?? 0;

        var settings = await services.GetRequiredService<ISettingService>().LoadSettingAsync<WixMigrationSettings>(storeId);
        if (!settings.RedirectsEnabled)
            return (null, 0, null, null);

        var redirectService = services.GetRequiredService<MigrationRedirectService>();

        // Taal-prefix (/en/, /nl/) strippen.
        var (prefix, path) = await redirectService.SplitLanguagePrefixAsync(context.Request.Path.Value, storeId);

        var match = !string.IsNullOrEmpty(prefix)
            ? await redirectService.FindRowAsync(storeId, context.Request.Path.Value, path)
            : null;

        match ??= await redirectService.FindAsync(storeId, path, context.Request.Query);

        if (match == null || string.IsNullOrWhiteSpace(match.TargetUrl))
            return (null, 0, null, null);

        var target = MigrationRedirectService.BuildTargetUrl(
            match, prefix, context.Request.QueryString, settings.RedirectPreserveQueryString);

        // Beveiliging: nooit een protocol-relatieve redirect uitsturen.
        if (target.StartsWith('\\') || target.StartsWith("//", StringComparison.Ordinal)
            || target.StartsWith("/\\", StringComparison.Ordinal))
        {
            // Veilige recovery: '/' + alle voorloop-'/' en '\' strippen.
            target = "/" + target.TrimStart('/', '\\');
        }

        // Loop-guard alleen voor lokale (relatieve) targets.
        var pathOnly = target.Split('?')[0];
        var isLocal = !Uri.TryCreate(target, UriKind.Absolute, out _) || target.StartsWith('/');
        if (isLocal
            && string.Equals(MigrationRedirectService.NormalizePath(pathOnly),
                MigrationRedirectService.NormalizePath(context.Request.Path.Value), StringComparison.OrdinalIgnoreCase))
        {
            return (null, 0, null, null);
        }

        // App in submap (PathBase): lokale targets krijgen dezelfde base prepend zodat de
        // browser niet naar het wortelpad springt.
        if (isLocal && context.Request.PathBase.HasValue)
        {
            target = context.Request.PathBase.Value.TrimEnd('/') + target;
        }

        var status = match.StatusCode is 301 or 302
            ? match.StatusCode
            : (settings.RedirectStatusCode == 302 ? 302 : 301);

        return (target, status, match, redirectService);
    }

    /// <summary>Zet de Location-URL om naar pure ASCII met percent-encoding (RFC 3986) — nodig voor
    /// tekens boven 255 zoals é/€, die de Kestrel-header-encoder anders niet kan serialiseren.</summary>
    protected static string ToAsciiUrl(string url)
    {
        if (url.All(c => c > ' ' && c < 127))
            return url;

        var sb = new System.Text.StringBuilder(url.Length * 2);
        Span<byte> utf8 = stackalloc byte[4];
        foreach (var rune in url.EnumerateRunes())
        {
            if (rune.Value > 0x20 && rune.Value < 0x7F)
            {
                sb.Append((char)rune.Value);
            }
            else
            {
                var count = rune.EncodeToUtf8(utf8);
                for (var i = 0; i < count; i++)
                {
                    sb.Append('%').Append(utf8[i].ToString("X2"));
                }
            }
        }

        return sb.ToString();
    }

    /// <summary>Middleware-entry: terminal (response start = einde). Nooit blocking — fout => content.</summary>
    public async Task InvokeAsync(HttpContext context)
    {
        if (!DataSettingsManager.IsDatabaseInstalled() || !IsCandidate(context.Request))
        {
            await _next(context);
            return;
        }

        string targetUrl = null;
        var statusCode = 301;

        try
        {
            RedirectMatch match;
            MigrationRedirectService svc;
            (targetUrl, statusCode, match, svc) = await FindRedirectAsync(context);

            if (targetUrl != null)
            {
                // Best-effort hit-teller; mag de redirect nooit blokkeren.
                try
                {
                    await svc.IncrementHitAsync(match);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // ignore
                }
            }
        }
        catch (Exception ex)
        {
            // Fail-soft: bij welke fout dan ook gewoon content; loggen is best-effort.
            targetUrl = null;
            try
            {
                var logger = context.RequestServices.GetService<ILogger>();
                if (logger != null)
                {
                    await logger.ErrorAsync(
                        $"{WixMigrationDefaults.SystemName} redirect: {context.Request.Path} — {ex.Message}", ex);
                }
            }
            catch
            {
                // ignore
            }
        }

        if (targetUrl == null || context.Response.HasStarted)
        {
            await _next(context);
            return;
        }

        context.Response.StatusCode = statusCode;
        // RFC 3986: Location moet ASCII zijn; percent-encode niet-ASCII (bv. é/€ in een redirect-doel) zodat
        // de Kestrel-header-encoder niet vastloopt op waarden > 255.
        context.Response.Headers.Location = ToAsciiUrl(targetUrl);
        // 301 cachebaar; 302 expliciet niet.
        context.Response.Headers.CacheControl = statusCode == 301 ? "public, max-age=86400" : "no-store";
    }
}
