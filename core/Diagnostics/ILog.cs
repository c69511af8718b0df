namespace PatchVault.Core.Diagnostics;

/// <summary>
/// The log every part writes to. Implementations are safe to call from any thread.
/// </summary>
public interface ILog
{
    void Info(string message);

    void Warn(string message, Exception? exception = null);

    void Error(string message, Exception? exception = null);
}

/// <summary>
/// Discards everything; stands in where a caller passes no log.
/// </summary>
public sealed class NullLog : ILog
{
    public static readonly NullLog Instance = new();

    private NullLog()
    {
    }

    public void Info(string message)
    {
    }

    public void Warn(string message, Exception? exception = null)
    {
    }

    public void Error(string message, Exception? exception = null)
    {
    }
}
