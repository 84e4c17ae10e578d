/*
 * Writes log lines of Information level and above to one file, shared by every logger this
 * provider creates. Each FileLogger formats its line and hands it to the provider's Write, which
 * serializes writers on a lock, rotates the file past a size limit and swallows any I/O error.
 */
using Microsoft.Extensions.Logging;

namespace DORMETOR.App.Hosting;

/////////////////////////////////////////////////////
////  FILE LOGGING PROVIDER                        //
/////////////////////////////////////////////////////

public sealed class FileLoggerProvider : ILoggerProvider
{
    public FileLoggerProvider(string path)
    {
        _path = path;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    }
    private readonly string _path;
    private readonly object _gate = new();

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    internal void Write(string line)
    {
        lock (_gate)
        {
            try
            {
                // At 2,097,152 bytes (2 MiB) "logs/app.log" moves to "logs/app.old.log", replacing
                // any earlier backup, so at most one old file is kept.
                if (File.Exists(_path) && new FileInfo(_path).Length > 2_097_152)
                    File.Move(_path, Path.ChangeExtension(_path, ".old.log"), overwrite: true);
                File.AppendAllText(_path, line + Environment.NewLine);
            }
            catch { /* logging must never take the server down */ }
        }
    }

    /// <summary>
    /// Nothing to release, since every write opens and closes the file.
    /// </summary>
    public void Dispose() { }

    private sealed class FileLogger : ILogger
    {
        public FileLogger(FileLoggerProvider provider, string category) { _p = provider; _cat = category; }
        private readonly FileLoggerProvider _p; private readonly string _cat;

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state,
            Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            // Keeps the text after the last dot, e.g. "DORMETOR.App.Hosting.DeepgramClient"
            // becomes "DeepgramClient".
            var cat = _cat.Contains('.') ? _cat[(_cat.LastIndexOf('.') + 1)..] : _cat;
            // The level is cut to four letters: "Information" gives INFO, "Warning" WARN, "Error"
            // ERRO.
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{logLevel.ToString()[..4].ToUpperInvariant()}] {cat}: {formatter(state, exception)}";
            // Only the exception type and message are appended, not the stack trace.
            if (exception is not null) line += " | " + exception.GetType().Name + ": " + exception.Message;
            _p.Write(line);
        }
    }
}
