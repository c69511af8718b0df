/*
 * Supplies the current UTC time behind an interface, so callers can be handed another clock.
 */
namespace PatchVault.Core.Platform;

public interface IClock
{
    DateTimeOffset UtcNow { get; }
}

public sealed class SystemClock : IClock
{
    public static readonly SystemClock Instance = new();

    private SystemClock()
    {
    }

    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
