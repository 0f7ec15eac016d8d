/*
 * Appends quoted CSV lines of UTC timestamp, level and message to one file under the plug-in's
 * Logs folder, and can clear or read that file. A single static semaphore guards every write,
 * clear and read across all instances, so within the process an append never overlaps a delete or
 * a read. The enabled flag only gates writing; clearing and reading work either way.
 */
using System.Text;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Misc.BexioAccounting.Logger;

/// <summary>
/// The plug-in's debug log: one CSV line per message (timestamp;level;message) in the plug-in's Logs folder
/// </summary>
public class ZENDATRALogger
{
    private const string LogFolder = "~/Plugins/MelveVo.BexioAccounting/Logs";
    private static readonly SemaphoreSlim FileLock = new(1, 1);
    private readonly bool _enabled;

    /// <param name="enabled">Whether messages are written</param>
    public ZENDATRALogger(bool enabled)
    {
        _enabled = enabled;
    }

    public string GetLogFilePath() =>
        Path.Combine(EngineContext.Current.Resolve<INopFileProvider>().MapPath(LogFolder), "BexioAccountingLog.csv");

    public Task LogMessageAsync(string message) => WriteAsync("INFO", message);

    public Task LogErrorAsync(Exception exception) => WriteAsync("ERROR", exception?.ToString());

    private async Task WriteAsync(string level, string message)
    {
        if (!_enabled)
            return;

        // Wraps a value in quotes and doubles any inner quotes, so semicolons and quotes in a
        // message stay in one field. A null value, such as a null exception, becomes an empty
        // field.
        static string Quote(string value) => "\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\"";
        var line = string.Join(";", Quote(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff")), Quote(level), Quote(message)) + Environment.NewLine;
        var path = GetLogFilePath();

        await FileLock.WaitAsync();
        try
        {
            // Creates the Logs folder on first use and does nothing when it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await File.AppendAllTextAsync(path, line, Encoding.UTF8);
        }
        finally
        {
            FileLock.Release();
        }
    }

    public void ClearLogFile()
    {
        var path = GetLogFilePath();
        FileLock.Wait();
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        finally
        {
            FileLock.Release();
        }
    }

    /// <returns>The log file contents, or null when there is no log file</returns>
    public async Task<byte[]> ReadAllBytesAsync()
    {
        var path = GetLogFilePath();
        await FileLock.WaitAsync();
        try
        {
            return File.Exists(path) ? await File.ReadAllBytesAsync(path) : null;
        }
        finally
        {
            FileLock.Release();
        }
    }
}
