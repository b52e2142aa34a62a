/*
 * Records the result of one probe, with its time stored in UTC.
 */
namespace Ixtevia.PingPro.Core.Domain;

public sealed record MonitoringSample(
    bool Success,
    long? RoundtripTimeMs,
    int? Ttl,
    string? ErrorCode,
    DateTimeOffset ObservedAtUtc)
{
    /// <summary>
    /// Both this initializer and the init accessor convert to UTC, so the constructor and
    /// with-expressions store the same form.
    /// </summary>
    private readonly DateTimeOffset observedAtUtc = ObservedAtUtc.ToUniversalTime();

    public DateTimeOffset ObservedAtUtc
    {
        get => observedAtUtc;
        init => observedAtUtc = value.ToUniversalTime();
    }
}
