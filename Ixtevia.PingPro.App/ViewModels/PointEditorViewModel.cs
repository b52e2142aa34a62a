using Ixtevia.PingPro.Core.Domain;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Ixtevia.PingPro.App.ViewModels;

/// <summary>
/// Editable copy of one point; the original is only replaced through ToPoint, so cancelling the
/// dialog changes nothing.
/// </summary>
public sealed partial class PointEditorViewModel(MonitoredPoint point) : ObservableObject
{
    /// <summary>
    /// Kept so that ToPoint carries over every member of the original that the editor does not
    /// list.
    /// </summary>
    private readonly MonitoredPoint _original = point;

    [ObservableProperty] private string _name = point.Name;
    [ObservableProperty] private string _target = point.Target;
    [ObservableProperty] private string _address = point.Address;
    /// <summary>
    /// For CanSave, latitude must lie within -90..90 and longitude within -180..180. Both null is
    /// also accepted.
    /// </summary>
    [ObservableProperty] private double? _latitude = point.Latitude;
    [ObservableProperty] private double? _longitude = point.Longitude;
    [ObservableProperty] private string _operatorName = point.OperatorName;
    [ObservableProperty] private string _circuitId = point.CircuitId;
    [ObservableProperty] private string _operatorPhone = point.OperatorPhone;
    [ObservableProperty] private string _contractReference = point.ContractReference;
    [ObservableProperty] private string _notes = point.Notes;
    [ObservableProperty] private bool _isMonitoringEnabled = point.IsMonitoringEnabled;
    [ObservableProperty] private bool _isPaused = point.IsPaused;
    [ObservableProperty] private bool _isCounted = point.IsCounted;
    [ObservableProperty] private bool _alertsEnabled = point.AlertsEnabled;
    /// <summary>
    /// CanSave accepts 250 and refuses 249 here. TimeoutMs must lie within 100..60000.
    /// </summary>
    [ObservableProperty] private int _intervalMs = point.IntervalMs;
    [ObservableProperty] private int _timeoutMs = point.TimeoutMs;
    /// <summary>
    /// CanSave puts no bounds on PayloadSize, HighLatencyMs or PacketLossThresholdPercent.
    /// </summary>
    [ObservableProperty] private int _payloadSize = point.PayloadSize;
    [ObservableProperty] private int _highLatencyMs = point.HighLatencyMs;
    [ObservableProperty] private decimal _packetLossThresholdPercent = point.PacketLossThresholdPercent;

    /// <summary>
    /// Interval and timeout use the bounds of ApplicationPreferences.Validate; one coordinate
    /// without the other is refused, since the map needs both.
    /// </summary>
    public bool CanSave =>
        !string.IsNullOrWhiteSpace(Name) && !string.IsNullOrWhiteSpace(Target)
        && IntervalMs is >= 250 and <= 3_600_000 && TimeoutMs is >= 100 and <= 60_000
        && (Latitude, Longitude) switch
        {
            (null, null) => true,
            ({ } latitude, { } longitude) => latitude is >= -90 and <= 90 && longitude is >= -180 and <= 180,
            _ => false
        };

    /// <summary>
    /// The with expression copies the original and overwrites only the listed members. Name and
    /// Target are trimmed, and the other text is kept as typed. ToPoint does not check CanSave
    /// itself.
    /// </summary>
    public MonitoredPoint ToPoint() => _original with
    {
        Name = Name.Trim(),
        Target = Target.Trim(),
        Address = Address,
        Latitude = Latitude,
        Longitude = Longitude,
        OperatorName = OperatorName,
        CircuitId = CircuitId,
        OperatorPhone = OperatorPhone,
        ContractReference = ContractReference,
        Notes = Notes,
        IsMonitoringEnabled = IsMonitoringEnabled,
        IsPaused = IsPaused,
        IsCounted = IsCounted,
        AlertsEnabled = AlertsEnabled,
        IntervalMs = IntervalMs,
        TimeoutMs = TimeoutMs,
        PayloadSize = PayloadSize,
        HighLatencyMs = HighLatencyMs,
        PacketLossThresholdPercent = PacketLossThresholdPercent
    };
}
