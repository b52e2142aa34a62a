namespace Ixtevia.PingPro.Core.Monitoring;

/// <summary>
/// One probe's outcome; the coordinator stamps it with the time and turns it into a MonitoringSample.
/// </summary>
public sealed record PingTransportResult(bool Success, long? RoundtripTimeMs, int? Ttl, string? ErrorCode);
