/*
 * Accumulates the current, minimum, maximum and truncated mean round-trip times from non-negative
 * samples. Samples are added one at a time and never removed.
 */
namespace Ixtevia.PingPro.Core.Monitoring;

public sealed class RollingRttStatistics
{
  private long _count;
  private decimal _sum;
  public long? MinimumMs { get; private set; }
  public long? MaximumMs { get; private set; }
  public long? CurrentMs { get; private set; }
  /// <summary>
  /// The mean truncates, so samples of 3 and 4 give 3.
  /// </summary>
  public long? AverageMs => _count == 0 ? null : (long)(_sum / _count);
  public void Add(long rttMs)
  {
    ArgumentOutOfRangeException.ThrowIfNegative(rttMs);
    CurrentMs = rttMs;
    MinimumMs = MinimumMs is null ? rttMs : Math.Min(MinimumMs.Value, rttMs);
    MaximumMs = MaximumMs is null ? rttMs : Math.Max(MaximumMs.Value, rttMs);
    _sum += rttMs;
    _count++;
  }
}
