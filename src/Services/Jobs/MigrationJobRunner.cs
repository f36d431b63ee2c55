using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Logger;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Nop.Core.Caching;
using Nop.Services.Logging;
using Nop.Services.ScheduleTasks;
using Nop.Services.Stores;
using System.Globalization;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs;

/// <summary>
/// Starts a migration run detached from the triggering request, so the run continues as a background process.
/// </summary>
public class MigrationJobRunner
{
    #region Fields
    private static readonly SemaphoreSlim _startGate = new(1, 1);
    private static volatile int _currentRunId;
    protected readonly IHostApplicationLifetime _applicationLifetime;
    protected readonly ILocker _locker;
    protected readonly IServiceScopeFactory _serviceScopeFactory;
    #endregion Fields

    #region Ctor

    public MigrationJobRunner(IHostApplicationLifetime applicationLifetime, ILocker locker, IServiceScopeFactory serviceScopeFactory)
    {
        _applicationLifetime = applicationLifetime;
        _locker = locker;
        _serviceScopeFactory = serviceScopeFactory;
    }
    #endregion Ctor
    
    #region Methods

    /// <summary>
    /// Builds a detached <see cref="HttpContext"/> so the migration executes in the selected store.
    /// </summary>
    protected static HttpContext BuildSyntheticHttpContext(IServiceProvider requestServices, string storeUrl)
    {
        var scheme = Uri.UriSchemeHttp;
        string authority = string.Empty, pathBase = string.Empty;
        if (!string.IsNullOrWhiteSpace(storeUrl) && Uri.TryCreate(storeUrl.Trim(), UriKind.Absolute, out var uri))
        {
            scheme = uri.Scheme;
            authority = uri.Authority;              // host[:port]
            pathBase = uri.AbsolutePath.TrimEnd('/');
        }

        var context = new DefaultHttpContext
        {
            RequestServices = requestServices
        };
        context.Request.Scheme = scheme;
        if (!string.IsNullOrEmpty(authority))
            context.Request.Host = new HostString(authority);
        context.Request.PathBase = string.IsNullOrEmpty(pathBase) ? PathString.Empty : new PathString(pathBase);
        context.Request.Path = new PathString("/" + NopTaskDefaults.ScheduleTaskPath);
        context.Request.Method = HttpMethods.Post;
        return context;
    }

    /// <summary>
    /// Executes the run on a background task: re-applies the culture of the triggering admin request,
    /// binds a synthetic HttpContext for the run's store and runs the engine under the shared run lock,
    /// so no other server repeats the same work concurrently.
    /// </summary>
    protected async Task RunDetachedAsync(int runId, TaskCompletionSource<bool> started, CultureInfo culture)
    {
        var alwaysLogger = new ZENDATRALogger(true);
        var stoppingRegistration = new CancellationTokenRegistration();

        try
        {
            CultureInfo.CurrentCulture = culture;
            CultureInfo.CurrentUICulture = culture;

            using var scope = _serviceScopeFactory.CreateScope();
            var serviceProvider = scope.ServiceProvider;

            var run = await serviceProvider.GetRequiredService<MigrationRunService>().GetRunByIdAsync(runId);
            if (run == null)
            {
                started.TrySetResult(false);
                return;
            }

            // Realise the selected store by forming a hybrid/synthetic HttpContext
            var store = await serviceProvider.GetRequiredService<IStoreService>().GetStoreByIdAsync(run.StoreId);
            var httpContextAccessor = serviceProvider.GetRequiredService<IHttpContextAccessor>();
            var actionContextAccessor = serviceProvider.GetService<IActionContextAccessor>();
            var context = BuildSyntheticHttpContext(serviceProvider, store?.Url);
            httpContextAccessor.HttpContext = context;
            if (actionContextAccessor != null)
                actionContextAccessor.ActionContext = new ActionContext(context, new Microsoft.AspNetCore.Routing.RouteData(), new ActionDescriptor());

            try
            {
                var engine = serviceProvider.GetRequiredService<MigrationEngine>();
                using var lifetimeCancellation = new CancellationTokenSource();
                stoppingRegistration = _applicationLifetime.ApplicationStopping.Register(() =>
                {
                    try
                    {
                        lifetimeCancellation.Cancel();
                    }
                    catch (ObjectDisposedException)
                    {
                        // A normal shutdown may dispose the source before the host notifies us.
                    }
                });

                var lockTaken = false;

                // Declaring started from inside the lock is the handoff back to the admin redirect.
                await _locker.RunWithHeartbeatAsync(
                    WixMigrationDefaults.RunLockKey,
                    WixMigrationDefaults.RunLockExpiration,
                    WixMigrationDefaults.HeartbeatInterval,
                    async cancellationToken =>
                    {
                        lockTaken = true;
                        _currentRunId = runId;
                        started.TrySetResult(true);
                        await engine.RunAsync(runId, cancellationToken);
                    },
                    lifetimeCancellation);
                if (!lockTaken)
                    started.TrySetResult(false);
            }
            finally
            {
                if (_currentRunId == runId)
                    _currentRunId = 0;
                if (actionContextAccessor != null)
                    actionContextAccessor.ActionContext = null;
                httpContextAccessor.HttpContext = null;
            }
        }
        catch (Exception exception)
        {
            // Do not keep the admin waiting indefinitely
            started.TrySetResult(false);

            // Detached from the admin request, an unobserved exception would otherwise vanish.
            var error = $"{WixMigrationDefaults.SystemName}: background migration run {runId} ended unexpectedly: {exception.Message}";
            try
            {
                using var loggingScope = _serviceScopeFactory.CreateScope();
                await loggingScope.ServiceProvider.GetRequiredService<ILogger>().ErrorAsync(error, exception);
            }
            catch
            {
            }

            await alwaysLogger.LogMessageAsync($"{error}{Environment.NewLine}{exception}");
        }
        finally
        {
            stoppingRegistration.Dispose();
        }
    }

    /// <summary>
    /// True when another server holds a non-stale Running run other than <paramref name="runId"/>,
    /// so this request backs off instead of starting a parallel engine.
    /// </summary>
    protected virtual async Task<bool> IsRunningElsewhereAsync(int runId)
    {
        using var scope = _serviceScopeFactory.CreateScope();
        var runService = scope.ServiceProvider.GetRequiredService<MigrationRunService>();
        var settingsService = scope.ServiceProvider.GetRequiredService<MigrationSettingsService>();

        var settings = await settingsService.LoadAsync();
        var staleAfter = TimeSpan.FromMinutes(Math.Clamp(settings.StaleAfterMinutes, 1, 60));

        return (await runService.GetRunsByStatusAsync(MigrationRunStatus.Running))
            .Any(run => run.Id != runId
                && !string.IsNullOrEmpty(run.MachineName)
                && !string.Equals(run.MachineName, Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                && !MigrationRunService.IsStale(run, staleAfter));
    }

    /// <summary>
    /// Starts the run in the background. Returns false when the run lock is held or another server is executing a run;
    /// otherwise returns once the run has started or failed to start, or true once <see cref="WixMigrationDefaults.StartWait"/> has elapsed.
    /// </summary>
    public async virtual Task<bool> TryStartAsync(int runId)
    {
        await _startGate.WaitAsync();
        try
        {
            if (await _locker.IsTaskRunningAsync(WixMigrationDefaults.RunLockKey))
                return false;

            // Another server may have claimed a run between the load and here.
            if (await IsRunningElsewhereAsync(runId))
                return false;

            var started = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var culture = CultureInfo.CurrentCulture;

            using (ExecutionContext.IsFlowSuppressed() ? (AsyncFlowControl?)null : ExecutionContext.SuppressFlow())
            {
                _ = Task.Run(() => RunDetachedAsync(runId, started, culture));
            }

            return await Task.WhenAny(started.Task, Task.Delay(WixMigrationDefaults.StartWait)) != started.Task || started.Task.Result;
        }
        finally
        {
            _startGate.Release();
        }
    }

    /// <summary>
    /// Convenience wrapper around the migration run lock.
    /// </summary>
    public virtual async Task<bool> IsRunningAsync()
    {
        return await _locker.IsTaskRunningAsync(WixMigrationDefaults.RunLockKey);
    }

    /// <summary>
    /// The id of the run this server is executing right now — zero between runs.
    /// </summary>
    public virtual int CurrentRunId => _currentRunId;

    /// <summary>
    /// Reports whether <paramref name="run"/> is being executed, either by this server or by another one,
    /// judged by its heartbeat and the shared run lock.
    /// </summary>
    public virtual async Task<bool> IsExecutingAsync(MigrationRun run, TimeSpan staleAfter)
    {
        if (run == null)
            return false;

        if (_currentRunId == run.Id)
            return true;

        if (_currentRunId != 0 || run.Status != MigrationRunStatus.Running)
            return false;

        var live = !MigrationRunService.IsStale(run, staleAfter);
        if (live)
            live = await IsRunningAsync();

        return live;
    }

    /// <summary>
    /// Asks the executing run to stop by cancelling the shared run lock. Returns whether the run was executing at all.
    /// </summary>
    public virtual async Task<bool> CancelAsync(MigrationRun run, TimeSpan staleAfter)
    {
        if (!await IsExecutingAsync(run, staleAfter))
            return false;

        await _locker.CancelTaskAsync(WixMigrationDefaults.RunLockKey, WixMigrationDefaults.RunLockExpiration);
        return true;
    }
    #endregion Methods
}
