/*
 * Holds one point's immutable runtime record: probe counters, round-trip time figures, consecutive
 * success and failure streaks, and outage timestamps. Because it is a record with init-only
 * setters, changes are made by building a new copy.
 */
namespace Ixtevia.PingPro.Core.Domain;

public sealed record PointRuntimeState
{
    public required Guid PointId { get; init; }

    /// <summary>
    /// A new state reads Unknown until a status is assigned.
    /// </summary>
    public PointStatus Status { get; init; } = PointStatus.Unknown;

    public long Sent { get; init; }

    public long Responded { get; init; }

    public int? Ttl { get; init; }

    public long? LastSuccessfulRttMs { get; init; }

    public long? CurrentRttMs { get; init; }

    public long? MinimumRttMs { get; init; }

    public long? MaximumRttMs { get; init; }

    public long? AverageRttMs { get; init; }

    /// <summary>
    /// Unlike the nullable long RTT fields, this is a decimal that starts at 0 rather than null.
    /// </summary>
    public decimal RttSumMs { get; init; }

    public int ConsecutiveFailures { get; init; }

    public int ConsecutiveSuccesses { get; init; }

    public DateTimeOffset? LastTestUtc
    {
        get;
        // The setter stores the value converted to UTC, so 10:00 at +02:00 becomes 08:00 at
        // +00:00, and null stays null. The four timestamps below follow the same rule.
        init => field = value?.ToUniversalTime();
    }

    public DateTimeOffset? LastSuccessUtc
    {
        get;
        init => field = value?.ToUniversalTime();
    }

    public DateTimeOffset? OfflineSinceUtc
    {
        get;
        init => field = value?.ToUniversalTime();
    }

    public DateTimeOffset? LastDownUtc
    {
        get;
        init => field = value?.ToUniversalTime();
    }

    public DateTimeOffset? LastRestoredUtc
    {
        get;
        init => field = value?.ToUniversalTime();
    }

    public TimeSpan? LastDowntime { get; init; }
}
