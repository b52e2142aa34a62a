/*
 * Lets callers read the current UTC time through a replaceable clock.
 */
namespace Ixtevia.PingPro.Core.Abstractions;

public interface IClock
{
    DateTimeOffset UtcNow { get; }
}
