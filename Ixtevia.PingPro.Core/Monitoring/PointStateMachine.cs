/*
 * Turns probe samples for one point into running counters, a status and outage events. The
 * constructor can resume from a checkpoint. Apply folds each sample into the state and into a
 * window of at most 20 recent samples, and Snapshot and Checkpoint build views for readers and for
 * persistence. An outage opens after FailuresToOffline consecutive failures and closes after
 * SuccessesToRecover consecutive successes, and Apply returns an event only on those two
 * transitions.
 */
using Ixtevia.PingPro.Core.Domain;

namespace Ixtevia.PingPro.Core.Monitoring;

/// <summary>Econômica em capacidade para milhões de eventos diários sem retenção eterna.</summary>
public sealed class PointStateMachine
{
  private MonitoredPoint _point;
  private readonly MonitoringSettings _settings;
  private PointRuntimeState _state;
  /// <summary>
  /// The outage that is currently open, or null. Whether it is set decides which branch of Apply
  /// runs.
  /// </summary>
  private AvailabilityEvent? _openEvent;
  private readonly Queue<MonitoringSample> _quality = [];
  private const int QualityWindowSize = 20;

  /// <summary>Reconstrói o estado persistido sem reabrir incidentes nem perder contadores acumulados da execução.</summary>
  public PointStateMachine(MonitoredPoint point, MonitoringSettings settings,
    MonitoringCheckpoint? checkpoint = null)
  {
    // A FailuresToOffline of 0 would open an outage on the very first sample, even a successful
    // one.
    ArgumentOutOfRangeException.ThrowIfLessThan(settings.FailuresToOffline, 1);
    ArgumentOutOfRangeException.ThrowIfLessThan(settings.SuccessesToRecover, 1);
    _point = point;
    _settings = settings;
    _state = checkpoint?.Runtime ?? new() { PointId = point.Id };
    // The checkpoint is refused if its state or open event belongs to another point, or if the
    // saved event is already restored.
    if (_state.PointId != point.Id ||
      (checkpoint?.OpenEvent is { } ev && (ev.PointId != point.Id || ev.RestoredAtUtc is not null)))
      throw new ArgumentException("Estado persistido pertence a outro ponto ou incidente encerrado.");
    _openEvent = checkpoint?.OpenEvent;
    // Only the newest 20 saved samples are kept, so a larger saved list cannot overfill the
    // window.
    foreach (var sample in (checkpoint?.RecentSamples ?? []).TakeLast(QualityWindowSize)) _quality.Enqueue(sample);
  }

  /// <summary>Captura a situação restaurável antes de novas amostras; amostras antigas podem se repetir na retomada.</summary>
  public MonitoringCheckpoint Checkpoint => new(_state, _openEvent, [.. _quality]);

  /// <summary>Cópia imutável apenas para leitura externa sem risco de corrida com o ciclo de coleta.</summary>
  public MonitoringSnapshot Snapshot => new(_point, _point.IsPaused ? _state with { Status = PointStatus.Paused } : _state);

  /// <summary>Atualiza configuração preservando contadores; pausa zera falhas iniciais pendentes.</summary>
  public void UpdatePoint(MonitoredPoint point)
  {
    if (point.Id != _point.Id)
      throw new ArgumentException("Identificador de ponto diferente.", nameof(point));
    // Toggling pause or monitoring clears both streaks, so failures from before a pause cannot add
    // to later ones and open an outage.
    if (point.IsPaused != _point.IsPaused || point.IsMonitoringEnabled != _point.IsMonitoringEnabled)
      _state = _state with { ConsecutiveFailures = 0, ConsecutiveSuccesses = 0 };
    _point = point;
  }

  /// <summary>ICMP sem round trip nunca conta sucesso.</summary>
  public PointTransition Apply(MonitoringSample sample)
  {
    // Disabled or paused points keep their state unchanged and report no event.
    if (!_point.IsMonitoringEnabled || _point.IsPaused) return new(Snapshot, null);
    // The rewritten sample is what enters the window, so a flagged success that has no round trip
    // counts as loss there.
    bool success = sample.Success && sample.RoundtripTimeMs is >= 0;
    sample = sample with { Success = success };
    long? rtt = success ? sample.RoundtripTimeMs : null;
    // The average divides the running sum by the responded count and truncates. For example, RTTs
    // of 10 and 15 give 12.
    long responded = _state.Responded + (success ? 1 : 0);
    decimal sum = _state.RttSumMs + (rtt ?? 0);
    _state = _state with
    {
      Sent = _state.Sent + 1,
      Responded = responded,
      RttSumMs = sum,
      LastSuccessfulRttMs = rtt ?? _state.LastSuccessfulRttMs,
      CurrentRttMs = rtt,
      Ttl = success ? sample.Ttl : null,
      MinimumRttMs = rtt is null ? _state.MinimumRttMs : Math.Min(_state.MinimumRttMs ?? rtt.Value, rtt.Value),
      MaximumRttMs = rtt is null ? _state.MaximumRttMs : Math.Max(_state.MaximumRttMs ?? rtt.Value, rtt.Value),
      AverageRttMs = responded == 0 ? null : (long)(sum / responded),
      LastTestUtc = sample.ObservedAtUtc,
      LastSuccessUtc = success ? sample.ObservedAtUtc : _state.LastSuccessUtc,
      ConsecutiveFailures = success ? 0 : _state.ConsecutiveFailures + 1,
      ConsecutiveSuccesses = success ? _state.ConsecutiveSuccesses + 1 : 0
    };
    _quality.Enqueue(sample);
    // Enqueuing a 21st sample drops the oldest one.
    if (_quality.Count > QualityWindowSize) _quality.Dequeue();

    // If an outage is open and recovery is not yet reached, no branch below runs, so Status stays
    // Offline.
    AvailabilityEvent? changed = null;
    // With FailuresToOffline set to 3, the third failure in a row opens the event. Later failures
    // do not reopen it, because this branch requires that no event is open.
    if (_openEvent is null && _state.ConsecutiveFailures >= _settings.FailuresToOffline)
    {
      _state = _state with
      {
        Status = PointStatus.Offline,
        OfflineSinceUtc = sample.ObservedAtUtc,
        LastDownUtc = sample.ObservedAtUtc
      };
      _openEvent = new() { Id = Guid.NewGuid(), DownAtUtc = sample.ObservedAtUtc, Snapshot = Snapshot };
      changed = _openEvent;
    }
    else if (_openEvent is not null && _state.ConsecutiveSuccesses >= _settings.SuccessesToRecover)
    {
      // A sample older than the down time would give a negative downtime, so the restore time is
      // clamped to DownAtUtc and the downtime becomes zero.
      var restored = sample.ObservedAtUtc < _openEvent.DownAtUtc
        ? _openEvent.DownAtUtc
        : sample.ObservedAtUtc;
      _state = _state with
      { Status = PointStatus.Online, OfflineSinceUtc = null, LastRestoredUtc = restored, LastDowntime = restored - _openEvent.DownAtUtc };
      // The point is taken as it was captured at the down time, with the current AlertsEnabled,
      // and paired with the state after recovery.
      var restoredSnapshot = new MonitoringSnapshot(_openEvent.Snapshot.Point with { AlertsEnabled = _point.AlertsEnabled }, _state);
      changed = _openEvent with { RestoredAtUtc = restored, Snapshot = restoredSnapshot };
      _openEvent = null;
      // The window restarts from the recovering sample, so failures from the outage do not show up
      // at once as packet loss.
      _quality.Clear();
      _quality.Enqueue(sample);
    }
    else if (_openEvent is null)
    {
      // The window always holds at least the sample just added, so the count is never zero. For
      // example, 3 failures in 20 samples gives 15%.
      decimal lossPercent = _quality.Count(x => !x.Success) * 100m / _quality.Count;
      var okSamples = _quality.Where(x => x.Success).ToArray();
      decimal averageRtt = okSamples.Length == 0 ? 0 : okSamples.Average(x => (decimal)x.RoundtripTimeMs!.Value);
      PointStatus status;
      // Loss is checked first, then the latest or average RTT against HighLatencyMs; a null rtt
      // compares as false. Unknown applies only if nothing has ever responded.
      if (lossPercent > _point.PacketLossThresholdPercent)
        status = PointStatus.PacketLoss;
      else if (rtt > _point.HighLatencyMs || averageRtt > _point.HighLatencyMs)
        status = PointStatus.HighLatency;
      else status = responded == 0 ? PointStatus.Unknown : PointStatus.Online;
      _state = _state with { Status = status };
    }
    return new(Snapshot, changed);
  }
}
