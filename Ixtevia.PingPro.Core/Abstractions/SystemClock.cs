/*
 * Supplies IClock with the machine's real current UTC time.
 */
namespace Ixtevia.PingPro.Core.Abstractions;

public sealed class SystemClock : IClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
