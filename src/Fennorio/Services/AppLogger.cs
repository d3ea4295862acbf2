/*
 * Appends timestamped lines to a file in the app data directory. A one-slot semaphore serialises
 * every write and the reset. IOExceptions during a write are swallowed, so a failed write is
 * simply lost.
 */
namespace Fennorio.Services;

public sealed class AppLogger
{
    private readonly int _maxLines;
    private readonly string _filePath;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Counts writes by this instance only; it starts at zero on each construction.
    /// </summary>
    private int _writes;

    public AppLogger(int maxLines, string fileName)
    {
        _maxLines = maxLines;
        _filePath = Path.Combine(FileSystem.AppDataDirectory, fileName);
    }

    public string GetLogFilePath() => _filePath;

    public Task InfoAsync(string message) => WriteAsync("INFO", message);

    public Task ErrorAsync(Exception ex, string message) => WriteAsync("ERROR", message + " " + ex);

    public async Task ResetLogsAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (File.Exists(_filePath))
                File.Delete(_filePath);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task WriteAsync(string level, string message)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            await File.AppendAllTextAsync(_filePath, $"{DateTime.UtcNow:o} [{level}] {message}{Environment.NewLine}").ConfigureAwait(false);

            // Trimming runs only on every 500th write, so the file can grow past _maxLines in
            // between. With _maxLines = 1000, writes 500 and 1000 each cut the file back to its
            // newest 1000 lines.
            if (++_writes % 500 != 0)
                return;

            var lines = await File.ReadAllLinesAsync(_filePath).ConfigureAwait(false);
            if (lines.Length > _maxLines)
                await File.WriteAllLinesAsync(_filePath, lines[^_maxLines..]).ConfigureAwait(false);
        }
        catch (IOException)
        {
        }
        finally
        {
            _gate.Release();
        }
    }
}
