/*
 * Turns a set of monitoring snapshots into per-status counts and keeps a short, newest-first list
 * of availability events for the dashboard.
 */
using System.Collections.ObjectModel;
using Ixtevia.PingPro.Core.Domain;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Ixtevia.PingPro.App.ViewModels;

public sealed class DashboardViewModel : ObservableObject
{
    public int TotalCounted { get; private set; }
    public int Online { get; private set; }
    public int Offline { get; private set; }
    public int PacketLoss { get; private set; }
    public int HighLatency { get; private set; }
    public int Paused { get; private set; }
    public ObservableCollection<string> RecentEvents { get; } = [];

    public void UpdateSnapshots(IEnumerable<MonitoringSnapshot> snapshots)
    {
        // Only points flagged to count operationally are included; ToArray enumerates the input
        // once for the six counts below. Statuses outside these five appear only in TotalCounted.
        var counted = snapshots.Where(x => x.Point.CountsOperationally).ToArray();
        TotalCounted = counted.Length;
        Online = counted.Count(x => x.Status == PointStatus.Online);
        Offline = counted.Count(x => x.Status == PointStatus.Offline);
        PacketLoss = counted.Count(x => x.Status == PointStatus.PacketLoss);
        HighLatency = counted.Count(x => x.Status == PointStatus.HighLatency);
        Paused = counted.Count(x => x.Status == PointStatus.Paused);
        // The setters raise nothing, so an empty property name tells bindings to refresh every
        // property at once.
        OnPropertyChanged(string.Empty);
    }

    public void AddEvent(AvailabilityEvent entry)
    {
        // A restore event shows its restore time; a down event falls back to the down time.
        var moment = entry.RestoredAtUtc ?? entry.DownAtUtc;
        RecentEvents.Insert(0, $"{moment.ToLocalTime():dd/MM HH:mm:ss}  ·  {entry.Snapshot.Name}  ·  " +
                               (entry.Kind == AvailabilityEventKind.Down ? "Queda" : "Restabelecido"));
        // Caps the list at 20 by dropping the oldest entries from the end.
        while (RecentEvents.Count > 20)
        {
            RecentEvents.RemoveAt(RecentEvents.Count - 1);
        }
    }
}
