using Microsoft.Extensions.Logging;

namespace Proctor.Agent.Core;

// The agent's own file logger.
//
// The provider lives in Core, not the Avalonia host, so the headless suite exercises it: a log the
// agent cannot write is exactly the evidence you lose when everything else also broke.
//
// Logging must never be able to crash the thing it is logging about: every path below swallows its
// own IO failure and carries on.
public sealed class FileLogProvider : IDisposable
{
    // Rolling to a single ".1" copy rather than a numbered backlog: one old generation is what a
    // support interaction needs, and more would be disk the school did not ask this software to use.
    private const long MaxBytes = 4L * 1024 * 1024;

    private readonly string _path;
    private readonly Lock _gate = new();

    public FileLogProvider(string path)
    {
        _path = path;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The roll happens only at construction, so one run can grow the log past 4 MiB; it is
        // rolled on the next start.
        Roll();
    }

    public static string DefaultPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ProctorAgent", "agent.log");

    public ILogger CreateLogger(string categoryName) => new Writer(this, categoryName);

    public void Dispose()
    {
        // Nothing held open between writes; nothing to flush.
    }

    private void Roll()
    {
        try
        {
            // Below 4 MiB, or with no file yet, the current log is kept and appended to.
            if (!File.Exists(_path) || new FileInfo(_path).Length < MaxBytes) return;
            // Overwrites ".1" in place: the previous old generation is dropped.
            File.Move(_path, _path + ".1", overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    private void Append(string line)
    {
        try
        {
            // The lock serialises appends from all loggers of this provider so lines do not
            // interleave within this process.
            lock (_gate)
            {
                // ASCII would be the wrong encoding here: a framework message or a path with
                // non-ASCII characters must survive intact.
                File.AppendAllText(_path, line + "\r\n", System.Text.Encoding.UTF8);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    private sealed class Writer : ILogger
    {
        private readonly FileLogProvider _owner;
        private readonly string _category;

        public Writer(FileLogProvider owner, string category)
        {
            _owner = owner;
            _category = category;
        }

        // The log has no scopes: a scope's state would be written nowhere.
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        // Information and up, and nothing below it: a support log answers "what did it do" without
        // the verbose categories filling it.
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel level, EventId id, TState state, Exception? error,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(level)) return;

            // The full category name is the assembly namespace, which is useless in a support log:
            // keep the last component rather than logging the whole thing twice.
            string shortName = _category[(_category.LastIndexOf('.') + 1)..];
            // Local time with its offset, so entries from before and after a time-zone change
            // still order correctly.
            var text = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} {level,-11} {shortName} {formatter(state, error)}";
            // The exception goes on following lines, after the formatted message.
            if (error is not null) text += "\r\n" + error;
            _owner.Append(text);
        }
    }
}

// One factory over one provider, so every logger the agent creates lands in one file.
public sealed class FileLoggerFactory : ILoggerFactory
{
    private readonly FileLogProvider _provider;

    public FileLoggerFactory(FileLogProvider provider) => _provider = provider;

    public ILogger CreateLogger(string categoryName) => _provider.CreateLogger(categoryName);

    /// <summary>
    /// Other providers are ignored: everything goes to the one file.
    /// </summary>
    void ILoggerFactory.AddProvider(ILoggerProvider provider)
    {
    }

    public void Dispose() => _provider.Dispose();
}
