/*
 * Adapts a MonitoringSnapshot for display as one row, turning its fields into labels, colours and
 * formatted times. Every derived property reads the current Snapshot each time it is read, so none
 * of them cache a value. Update swaps in a new snapshot and raises a single notification that
 * refreshes every binding at once. IsSelected and Number are the only values the row stores
 * itself, so they survive each Update.
 */
using System.Runtime.CompilerServices;
using Ixtevia.PingPro.Core.Domain;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Ixtevia.PingPro.App.ViewModels;

public sealed class MonitoringRowViewModel : ObservableObject
{
    private bool _isSelected;
    private int _number;

    public MonitoringRowViewModel(MonitoringSnapshot snapshot) => Snapshot = snapshot;

    public MonitoringSnapshot Snapshot { get; private set; }
    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
    public Guid Id => Snapshot.PointId;
    public string Name => Snapshot.Name;
    public string Target => Snapshot.Target;
    public string Address => Snapshot.Point.Address;
    public string OperatorName => Snapshot.Point.OperatorName;
    public PointStatus Status => Snapshot.Status;
    public string StatusText => Status switch
    {
        PointStatus.Online => "Online", PointStatus.Offline => "Offline", PointStatus.PacketLoss => "Com perda", PointStatus.HighLatency => "Latência alta", PointStatus.Paused => "Pausado", _ => "Aguardando"
    };
    public int? Ttl => Snapshot.Runtime.Ttl;
    public long? CurrentRttMs => Snapshot.Runtime.CurrentRttMs;
    public long? MinimumRttMs => Snapshot.Runtime.MinimumRttMs;
    public long? MaximumRttMs => Snapshot.Runtime.MaximumRttMs;
    public long? AverageRttMs => Snapshot.Runtime.AverageRttMs;
    public long Sent => Snapshot.Sent;
    public long Responded => Snapshot.Responded;
    public decimal LossPercent => Snapshot.LossPercent;
    /// <summary>
    /// The conversion uses the machine's local time zone when the property is read.
    /// </summary>
    public DateTimeOffset? LastTestLocal => Snapshot.LastTestUtc?.ToLocalTime();
    public string MonitoringText => Snapshot.Point.IsMonitoringEnabled ? "Sim" : "Não";
    public string CountingText => Snapshot.Point.IsCounted ? "Sim" : "Não";
    public string AlertsText => Snapshot.Point.AlertsEnabled ? "Sim" : "Não";
    public bool IsCounted => Snapshot.Point.IsCounted;
    public int Number
    {
        get => _number;
        // NumberText is computed from Number, so it is announced only when Number actually
        // changes.
        set { if (SetProperty(ref _number, value)) { OnPropertyChanged(nameof(NumberText)); } }
    }
    /// <summary>
    /// Pads to at least three digits, so 7 becomes "007", while 1234 stays "1234".
    /// </summary>
    public string NumberText => Number.ToString("000");
    public string StatusColor => Status switch
    {
        PointStatus.Online => "#10A943",
        PointStatus.Offline => "#FF3A38",
        PointStatus.PacketLoss or PointStatus.HighLatency => "#F3A300",
        _ => "#8895A7"
    };
    /// <summary>
    /// Only the minimum is checked for null. For values 12, 40 and 20 the result is "12 / 40 / 20
    /// ms".
    /// </summary>
    public string RttSummary => MinimumRttMs is null ? "—" : $"{MinimumRttMs} / {MaximumRttMs} / {AverageRttMs} ms";
    /// <summary>
    /// Invariant formatting keeps a dot as the decimal separator whatever the locale. The text
    /// appears only when both coordinates are present.
    /// </summary>
    public string CoordinatesText => Snapshot.Point.Latitude is { } lat && Snapshot.Point.Longitude is { } lon ? FormattableString.Invariant($"{lat:F6}, {lon:F6}") : "Não cadastradas";
    public string CurrentRttText => CurrentRttMs is { } value ? $"{value} ms" : "—";
    /// <summary>
    /// Minutes are truncated and clamped at zero, so 90 seconds offline reads as 1 minute. Other
    /// non-online states show their status label.
    /// </summary>
    public string DowntimeText => Snapshot.Runtime.OfflineSinceUtc is { } since && Status == PointStatus.Offline ? $"Indisponível há {Math.Max(0, (int)(DateTimeOffset.UtcNow - since).TotalMinutes)} minutos" : Status != PointStatus.Online ? StatusText : "Respondendo normalmente";
    public DateTimeOffset? LastDownLocal => Snapshot.Runtime.LastDownUtc?.ToLocalTime();
    public DateTimeOffset? LastRestoredLocal => Snapshot.Runtime.LastRestoredUtc?.ToLocalTime();
    public DateTimeOffset? LastSuccessLocal => Snapshot.Runtime.LastSuccessUtc?.ToLocalTime();
    /// <summary>
    /// When the point is not currently offline, the last downtime is shown as
    /// days.hours:minutes:seconds, so 1 day, 2 h, 3 min and 4 s reads "01.02:03:04".
    /// </summary>
    public string DowntimeDuration => Snapshot.Runtime.OfflineSinceUtc is { } since && Status == PointStatus.Offline ? $"{Math.Max(0, (int)(DateTimeOffset.UtcNow - since).TotalMinutes)} minutos" : Snapshot.Runtime.LastDowntime is { } lastDowntime ? lastDowntime.ToString("dd\\.hh\\:mm\\:ss") : "—";

    public void Update(MonitoringSnapshot value)
    {
        Snapshot = value;
        // An empty property name tells bindings that all properties changed. This is needed
        // because the derived getters have no fields of their own to notify from.
        OnPropertyChanged(string.Empty);
    }
}
