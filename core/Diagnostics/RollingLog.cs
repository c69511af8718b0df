using System.Globalization;

namespace PatchVault.Core.Diagnostics;

/// <summary>
/// A text log with one file a day under Root\logs. Only the newest few files are kept, so a
/// resident app cannot fill the disk over months.
/// </summary>
public sealed class RollingLog : ILog, IDisposable
{
    private const string Prefix = "patchvault-";

    private readonly object _gate = new();
    private readonly int _keepFiles;
    private StreamWriter? _writer;
    private string? _day;
    private bool _disposed;

    public RollingLog(string? directory = null, int keepFiles = 7)
    {
        Directory = directory ?? Path.Combine(AppPaths.Root, "logs");
        _keepFiles = keepFiles;
    }

    public string Directory { get; }

    public void Info(string message) => Write("INFO", message, null);

    public void Warn(string message, Exception? exception = null) => Write("WARN", message, exception);

    public void Error(string message, Exception? exception = null) => Write("ERROR", message, exception);

    private void Write(string level, string message, Exception? exception)
    {
        var now = DateTimeOffset.Now;
        var line = $"{now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)} {level} {message}";
        if (exception is not null)
        {
            line += Environment.NewLine + exception;
        }

        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            try
            {
                var day = now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                if (_writer is null || _day != day)
                {
                    Open(day);
                }

                _writer!.WriteLine(line);
            }
            catch (IOException)
            {
                // Logging never takes the app down; the line is lost and the next write tries again.
                _writer?.Dispose();
                _writer = null;
            }
        }
    }

    private void Open(string day)
    {
        _writer?.Dispose();
        System.IO.Directory.CreateDirectory(Directory);
        var stream = new FileStream(Path.Combine(Directory, Prefix + day + ".log"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
        _writer = new StreamWriter(stream) { AutoFlush = true };
        _day = day;

        // The date in the name sorts, so the oldest files are the first by name.
        var files = System.IO.Directory.GetFiles(Directory, Prefix + "*.log");
        Array.Sort(files, StringComparer.OrdinalIgnoreCase);
        foreach (var old in files.Take(Math.Max(0, files.Length - _keepFiles)))
        {
            File.Delete(old);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            _writer?.Dispose();
            _writer = null;
        }
    }
}
