/*
 * Appends timestamped debug messages to a log file in the plugin's folder and offers clearing,
 * locating and reading that file. One static semaphore serializes writes, clears and reads across
 * all instances, so rotation never interleaves with an append. The path is resolved once through
 * the engine's file provider and cached for the process. Read and clear return failures as an
 * error string instead of throwing.
 */
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Logger;

public class ZENDATRALogger
{
    private const long MAXSIZE = 10485760; // 10 MB
    /// <summary>
    /// Static, so every logger instance shares the same single-slot lock.
    /// </summary>
    private static readonly SemaphoreSlim _semaphore = new(1, 1);
    private readonly bool showDebugInfo;

    public ZENDATRALogger(bool showDebugInfo = false)
    {
        this.showDebugInfo = showDebugInfo;
    }

    private static string _logFilePath;

    private static string LogFilePath()
    {
        if (_logFilePath == null)
        {
            var pluginFolder = PluginInfo.SystemName.Replace("MelveVo.Plugin.", "");
            // A system name equal to the stripped prefix leaves an empty folder name, so a fixed
            // one is used.
            if (pluginFolder.Length == 0) pluginFolder = "ZENDATRAPlugin";
            _logFilePath = EngineContext.Current.Resolve<Nop.Core.Infrastructure.INopFileProvider>()
                .MapPath("Plugins/" + pluginFolder + "/log.txt");
        }
        return _logFilePath;
    }

    private static string BackupLogFilePath()
    {
        // For example, Plugins/X/log.txt maps to Plugins/X/log.backup.
        return Path.ChangeExtension(LogFilePath(), ".backup");
    }

    public async Task LogMessageAsync(string message)
    {
        try
        {
            // Returns before taking the lock, so a disabled logger touches no file.
            if (!showDebugInfo) return;
            message = string.Format("{0}{1}{2}", DateTime.Now.ToString("MM/dd/yy HH:mm:ss"), Environment.NewLine,
                message);

            await _semaphore.WaitAsync();
            try
            {
                var fileInfo = new FileInfo(LogFilePath());
                // Rotation overwrites any earlier backup, so only one older file is kept.
                if (fileInfo.Exists && fileInfo.Length > MAXSIZE)
                    File.Move(fileInfo.FullName, BackupLogFilePath(), true);

                await using var fs = new FileStream(fileInfo.FullName, FileMode.Append, FileAccess.Write,
                    FileShare.ReadWrite | FileShare.Delete);
                await using var sw = new StreamWriter(fs);
                await sw.WriteLineAsync(message);
            }
            finally
            {
                _semaphore.Release();
            }
        }
        catch
        {
            // Never let logging break the import.
        }
    }

    public async Task<string> ClearLogFileAsync()
    {
        await _semaphore.WaitAsync();
        try
        {
            foreach (var path in new[] { LogFilePath(), BackupLogFilePath() })
                if (File.Exists(path))
                    File.Delete(path);

            // An empty string means success; otherwise the exception message is returned.
            return string.Empty;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
        finally
        {
            _semaphore.Release();
        }
    }

    public string GetFileName()
    {
        return Path.GetFileName(LogFilePath());
    }

    public string GetLogFilePath()
    {
        return LogFilePath();
    }

    public async Task<(byte[] Data, string Error)> ReadAllBytesAsync()
    {
        await _semaphore.WaitAsync();
        try
        {
            var path = LogFilePath();
            if (!File.Exists(path))
                return (null, string.Empty);

            await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            await using var ms = new MemoryStream();
            await fs.CopyToAsync(ms);
            return (ms.ToArray(), string.Empty);
        }
        catch (Exception ex)
        {
            return (null, ex.Message);
        }
        finally
        {
            _semaphore.Release();
        }
    }
}
