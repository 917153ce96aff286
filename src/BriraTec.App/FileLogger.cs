using BriraTec.Core.Modules;

namespace BriraTec.App;

/// <summary>
/// Writes one line per message to logs/app-yyyyMMdd.log in the data folder.
/// </summary>
public sealed class FileLogger : ILogger
{
    private readonly string _directory;
    private readonly object _lock = new();

    public FileLogger(string dataDirectory)
    {
        _directory = Path.Combine(dataDirectory, "logs");
        Directory.CreateDirectory(_directory);
    }

    public void Info(string message) => Write("INFO", message);

    public void Warn(string message) => Write("WARN", message);

    public void Error(string message, Exception? ex = null) =>
        Write("ERROR", ex is null ? message : message + Environment.NewLine + ex);

    private void Write(string level, string message)
    {
        var path = Path.Combine(_directory, $"app-{DateTime.Now:yyyyMMdd}.log");
        lock (_lock)
        {
            // 日志写不进去也不能影响主流程
            try { File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}"); }
            catch { }
        }
    }
}
