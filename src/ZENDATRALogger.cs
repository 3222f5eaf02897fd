using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Payments.OpayoPayment;

/// <summary>
/// The plugin's debug log file, under the host's App_Data folder
/// </summary>
public class ZENDATRALogger
{
    //one lock for every instance, so appends from parallel requests do not mix
    private static readonly SemaphoreSlim _lock = new(1, 1);

    private readonly string _filePath;

    public ZENDATRALogger(INopFileProvider fileProvider)
    {
        _filePath = fileProvider.MapPath("~/App_Data/Payments.Opayo/debug.log");
    }

    /// <summary>
    /// Appends a timestamped entry to the log file
    /// </summary>
    public async Task LogMessageAsync(string message)
    {
        await _lock.WaitAsync();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath));
            await File.AppendAllTextAsync(_filePath, $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff} UTC {message}{Environment.NewLine}");
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Deletes the log file
    /// </summary>
    public void ClearLogFile()
    {
        _lock.Wait();
        try
        {
            if (File.Exists(_filePath))
                File.Delete(_filePath);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Reads the log file; null when there is none
    /// </summary>
    public async Task<byte[]> ReadAllBytesAsync()
    {
        await _lock.WaitAsync();
        try
        {
            return File.Exists(_filePath) ? await File.ReadAllBytesAsync(_filePath) : null;
        }
        finally
        {
            _lock.Release();
        }
    }

    public string GetLogFilePath()
    {
        return _filePath;
    }
}
