namespace InsurgenceInstaller.Logging;

/// <summary>
/// Appends timestamped lines to one file, so a failed install leaves something to read. Steps log
/// from worker threads, hence the lock.
/// </summary>
public sealed class InstallLog
{
    private readonly object _gate = new();

    public InstallLog(string? path)
    {
        Path = path;
    }

    /// <summary>The file written to, or null when nothing is kept.</summary>
    public string? Path { get; }

    public void Info(string message) => Write("INFO", message);

    public void Warn(string message) => Write("WARN", message);

    public void Error(string message, Exception exception) => Write("ERROR", $"{message}: {exception}");

    private void Write(string level, string message)
    {
        if (Path is null)
        {
            return;
        }

        lock (_gate)
        {
            File.AppendAllText(Path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}");
        }
    }
}
