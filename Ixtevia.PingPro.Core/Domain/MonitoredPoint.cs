/*
 * Describes one ping target with operator and contract details and its own probe settings. It is
 * an immutable record, so a change means building a new copy with a with-expression.
 */
namespace Ixtevia.PingPro.Core.Domain;

public sealed record MonitoredPoint
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required string Name { get; init; }
    public required string Target { get; init; }
    public string Address { get; init; } = string.Empty;
    public double? Latitude { get; init; }
    public double? Longitude { get; init; }
    public string OperatorName { get; init; } = string.Empty;
    public string CircuitId { get; init; } = string.Empty;
    public string OperatorPhone { get; init; } = string.Empty;
    public string ContractReference { get; init; } = string.Empty;
    public string Notes { get; init; } = string.Empty;
    public bool IsMonitoringEnabled { get; init; } = true;
    public bool IsPaused { get; init; }
    public bool IsCounted { get; init; } = true;
    public bool AlertsEnabled { get; init; } = true;
    public int IntervalMs { get; init; } = 5000;
    public int TimeoutMs { get; init; } = 2000;
    public int PayloadSize { get; init; } = 32;
    public int HighLatencyMs { get; init; } = 250;
    public decimal PacketLossThresholdPercent { get; init; } = 5;
    /// <summary>
    /// A point counts only when monitoring is enabled and it is flagged as counted; IsPaused has no
    /// effect on this value.
    /// </summary>
    public bool CountsOperationally => IsMonitoringEnabled && IsCounted;

    /// <summary>
    /// Trims both inputs, so a null name or target throws NullReferenceException; every other
    /// property keeps its default, including a fresh Id.
    /// </summary>
    public static MonitoredPoint Create(string name, string target) =>
        new() { Name = name.Trim(), Target = target.Trim() };
}
