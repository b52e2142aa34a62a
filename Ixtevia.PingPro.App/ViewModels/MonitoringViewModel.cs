/*
 * Keeps the monitoring grid's rows in step with incoming snapshots and shows them through a
 * filtered, sorted ListCollectionView. UpdateSnapshots matches snapshots to rows by point id,
 * updating, adding or removing rows, and subscribes to each row so that checkbox changes refresh
 * the selection summary properties. The search, operator, status and scope setters, and both sort
 * methods, all go through Refresh, which rebuilds the comparer and re-runs the filter. The details
 * panel height and row density are loaded from and saved to a settings repository under one key.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Data;
using Ixtevia.PingPro.Core.Abstractions;
using Ixtevia.PingPro.Core.Domain;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Ixtevia.PingPro.App.ViewModels;

public sealed class MonitoringViewModel : ObservableObject
{
    /// <summary>
    /// With a property name, rows are compared by that property's value through reflection, in the
    /// given direction; without one, they use operational order. Either way, ties fall back to name
    /// and then Id, always ascending.
    /// </summary>
    private sealed class RowComparer(string? property, ListSortDirection direction) : IComparer
    {
        /// <summary>
        /// Lower ranks sort first. Unknown and any other status get 5, which places them after
        /// Paused.
        /// </summary>
        private static int Rank(PointStatus status) => status switch
        {
            PointStatus.Offline => 0,
            PointStatus.PacketLoss => 1,
            PointStatus.HighLatency => 2,
            PointStatus.Online => 3,
            PointStatus.Paused => 4,
            _ => 5
        };

        public int Compare(object? x, object? y)
        {
            // The casts hold because the view's only source is _rows.
            var left = (MonitoringRowViewModel)x!;
            var right = (MonitoringRowViewModel)y!;
            if (property is not null)
            {
                // SetManualSort rejects unknown names before storing them, so this lookup finds
                // the property.
                var prop = typeof(MonitoringRowViewModel).GetProperty(property)!;
                // Comparer.Compare treats null as smaller than any value and otherwise uses
                // IComparable with the invariant culture.
                var compared = Comparer.DefaultInvariant.Compare(prop.GetValue(left), prop.GetValue(right));
                if (compared != 0)
                {
                    return direction == ListSortDirection.Ascending ? compared : -compared;
                }
            }
            else
            {
                var byStatus = Rank(left.Status).CompareTo(Rank(right.Status));
                if (byStatus != 0)
                {
                    return byStatus;
                }

                // The ranks were equal, so checking left alone is enough: both rows are Offline.
                if (left.Status == PointStatus.Offline)
                {
                    // A null time sorts first, then earlier times, so the rows that went offline
                    // first appear first.
                    var duration = Nullable.Compare(
                        left.Snapshot.OfflineSinceUtc,
                        right.Snapshot.OfflineSinceUtc);
                    if (duration != 0)
                    {
                        return duration;
                    }
                }
            }

            var byName = StringComparer.CurrentCultureIgnoreCase.Compare(left.Name, right.Name);
            // Id settles rows with the same name, giving a deterministic order.
            return byName != 0 ? byName : left.Id.CompareTo(right.Id);
        }
    }

    /// <summary>
    /// A plain List raises no change events, so the view sees additions and removals only through
    /// DeferRefresh or Refresh.
    /// </summary>
    private readonly List<MonitoringRowViewModel> _rows = [];
    private PointStatus? _statusFilter;
    private string _searchText = "";
    /// <summary>
    /// The same text is prepended in UpdateSnapshots and checked in Matches to mean no operator
    /// filter.
    /// </summary>
    private string _operatorFilter = "Todas as operadoras";
    private RowDensity _density;
    private MonitoringRowViewModel? _selectedPoint;
    private double _detailsPanelHeight = 340;
    /// <summary>
    /// Holds the last non-zero height so ToggleDetails can reopen the panel after it collapses to
    /// 0.
    /// </summary>
    private double _lastDetailsPanelHeight = 340;
    /// <summary>
    /// Null selects operational sort; any other value is a validated MonitoringRowViewModel
    /// property name.
    /// </summary>
    private string? _manualSort;
    private ListSortDirection _sortDirection;
    private string _workspace = "Monitoramento";
    private string _pointScope = "Todos os pontos";

    /// <summary>
    /// Built from every row on each read, so hidden checked rows count as well.
    /// </summary>
    public IReadOnlyList<MonitoringSnapshot> ReportSelection => _rows
        .Where(x => x.IsSelected).Select(x => x.Snapshot).ToArray();
    /// <summary>
    /// These strings must match the cases in Matches and the check in SelectionChanged.
    /// </summary>
    public string[] PointScopes { get; } =
    [
        "Todos os pontos",
        "Contabilizados",
        "Não contabilizados",
        "Selecionados"
    ];

    public string Workspace
    {
        get => _workspace;
        set => SetProperty(ref _workspace, value);
    }

    public string PointScope
    {
        get => _pointScope;
        set
        {
            if (SetProperty(ref _pointScope, value))
            {
                Refresh();
            }
        }
    }

    public ObservableCollection<string> Operators { get; } = [];
    /// <summary>
    /// A null value means no status filter, and SelectedStatus looks up entries by value.
    /// </summary>
    public StatusOption[] StatusOptions { get; } =
    [
        new("Todos os status", null),
        new("Offline", PointStatus.Offline),
        new("Com perda", PointStatus.PacketLoss),
        new("Latência alta", PointStatus.HighLatency),
        new("Online", PointStatus.Online),
        new("Pausado", PointStatus.Paused),
        new("Aguardando", PointStatus.Unknown)
    ];

    public MonitoringViewModel(IEnumerable<MonitoringSnapshot> snapshots)
    {
        // The filter is set before the first UpdateSnapshots, so the first rows are already
        // filtered.
        PointsView = new ListCollectionView(_rows) { Filter = Matches };
        UpdateSnapshots(snapshots);
    }

    public ListCollectionView PointsView { get; }
    public IEnumerable<MonitoringRowViewModel> VisiblePoints => PointsView.Cast<MonitoringRowViewModel>();
    public bool? VisibleSelectionState
    {
        get
        {
            var visible = VisiblePoints.ToArray();
            var selected = visible.Count(x => x.IsSelected);
            // Returns a header checkbox state: false when none are checked (including when nothing
            // is visible), true when all are, null otherwise. For example, 1 of 3 visible checked
            // gives null.
            return selected == 0 ? false : selected == visible.Length ? true : null;
        }
    }

    public int SelectedCount => ReportSelection.Count;
    public int SelectionOfflineCount => ReportSelection
        .Count(x => x.Status == PointStatus.Offline);
    /// <summary>
    /// Names are trimmed and grouped ignoring case, and blank names go under "Sem operadora". For
    /// example, "Alpha" and " alpha " give "Alpha (2)", with the key taken from the first one seen.
    /// </summary>
    public string SelectionOperators => SelectedCount == 0
        ? "—"
        : string.Join(
            ", ",
            ReportSelection.GroupBy(
                x => string.IsNullOrWhiteSpace(x.Point.OperatorName)
                    ? "Sem operadora"
                    : x.Point.OperatorName.Trim(),
                StringComparer.OrdinalIgnoreCase)
            .Select(g => $"{g.Key} ({g.Count()})"));
    /// <summary>
    /// Max skips nulls, so the result is null when the selection is empty or no selected point has
    /// been tested.
    /// </summary>
    public DateTimeOffset? SelectionLastTest => ReportSelection
        .Select(x => x.LastTestUtc?.ToLocalTime())
        .Max();
    public int RegisteredCount => _rows.Count;
    public int IgnoredCount => _rows.Count(x => !x.Snapshot.Point.CountsOperationally);

    public void SelectVisible(bool selected)
    {
        // The array is a copy because, in the "Selecionados" scope, each change re-runs the filter
        // on the view being enumerated.
        foreach (var row in VisiblePoints.ToArray())
        {
            row.IsSelected = selected;
        }
    }

    public void ClearSelection()
    {
        // Every row is cleared, including rows the filter hides.
        foreach (var row in _rows)
        {
            row.IsSelected = false;
        }
    }

    private void SelectionChanged(
        object? sender,
        PropertyChangedEventArgs args)
    {
        // Every row raises this handler for all of its properties; only checkbox changes matter.
        if (args.PropertyName != nameof(MonitoringRowViewModel.IsSelected))
        {
            return;
        }

        NotifySelection();
        // In this scope an unchecked row must leave the view, so the filter runs again.
        if (PointScope == "Selecionados")
        {
            Refresh();
        }
    }

    private void NotifySelection()
    {
        OnPropertyChanged(nameof(VisibleSelectionState));
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(SelectionOfflineCount));
        OnPropertyChanged(nameof(SelectionOperators));
        OnPropertyChanged(nameof(SelectionLastTest));
    }

    public string SearchText
    {
        get => _searchText;
        set
        {
            if (SetProperty(ref _searchText, value))
            {
                Refresh();
            }
        }
    }

    public string OperatorFilter
    {
        get => _operatorFilter;
        set
        {
            if (SetProperty(ref _operatorFilter, value))
            {
                Refresh();
            }
        }
    }

    public PointStatus? StatusFilter
    {
        get => _statusFilter;
        set
        {
            if (SetProperty(ref _statusFilter, value))
            {
                OnPropertyChanged(nameof(SelectedStatus));
                Refresh();
            }
        }
    }

    public StatusOption SelectedStatus
    {
        // First throws if no option matches, so each status assigned to StatusFilter needs an
        // entry in StatusOptions.
        get => StatusOptions.First(x => x.Value == StatusFilter);
        // A null option clears the filter.
        set => StatusFilter = value?.Value;
    }

    public MonitoringRowViewModel? SelectedPoint
    {
        get => _selectedPoint;
        set => SetProperty(ref _selectedPoint, value);
    }

    public RowDensity Density
    {
        get => _density;
        set
        {
            if (SetProperty(ref _density, value))
            {
                OnPropertyChanged(nameof(RowHeight));
            }
        }
    }

    /// <summary>
    /// Normal and any undefined value give 30.
    /// </summary>
    public int RowHeight => Density switch
    {
        RowDensity.Compact => 24,
        RowDensity.Comfortable => 38,
        _ => 30
    };

    public double DetailsPanelHeight
    {
        get => _detailsPanelHeight;
        set
        {
            // NaN and infinity are ignored, which keeps the current height.
            if (!double.IsFinite(value))
            {
                return;
            }

            // The value is clamped to 0 through 900. Zero means collapsed and leaves the
            // remembered height as it was.
            var next = Math.Clamp(value, 0, 900);
            if (SetProperty(ref _detailsPanelHeight, next))
            {
                if (next > 0)
                {
                    _lastDetailsPanelHeight = next;
                }

                OnPropertyChanged(nameof(DetailsGridHeight));
            }
        }
    }

    public System.Windows.GridLength DetailsGridHeight
    {
        get => new(DetailsPanelHeight);
        // Only Value is read; the GridUnitType is not checked.
        set => DetailsPanelHeight = value.Value;
    }

    public void ToggleDetails()
    {
        DetailsPanelHeight = DetailsPanelHeight > 0 ? 0 : _lastDetailsPanelHeight;
    }

    public void UpdateSnapshots(IEnumerable<MonitoringSnapshot> snapshots)
    {
        var items = snapshots.ToArray();
        var ids = items.Select(x => x.PointId).ToHashSet();
        // Additions and removals are batched, and the view refreshes once on dispose, after the
        // new CustomSort is set.
        using (PointsView.DeferRefresh())
        {
            // ToArray lets _rows change during the loop, and unsubscribing stops removed rows from
            // reaching SelectionChanged.
            foreach (var removed in _rows.Where(x => !ids.Contains(x.Id)).ToArray())
            {
                removed.PropertyChanged -= SelectionChanged;
                _rows.Remove(removed);
            }

            // Holds only the rows that survived removal, and new rows are appended to the end.
            var byId = _rows.ToDictionary(x => x.Id);
            foreach (var snapshot in items)
            {
                if (byId.TryGetValue(snapshot.PointId, out var existing))
                {
                    existing.Update(snapshot);
                }
                else
                {
                    var created = new MonitoringRowViewModel(snapshot);
                    created.PropertyChanged += SelectionChanged;
                    _rows.Add(created);
                }
            }

            PointsView.CustomSort = new RowComparer(_manualSort, _sortDirection);
        }

        // Number follows insertion order in _rows, starting at 0, not the sorted view order.
        for (var i = 0; i < _rows.Count; i++)
        {
            _rows[i].Number = i;
        }
        NotifySelection();
        OnPropertyChanged(nameof(RegisteredCount));
        OnPropertyChanged(nameof(IgnoredCount));

        // Distinct, non-blank, ordinal-ordered names, with the no-filter entry first. The
        // collection is rebuilt only when the content differs, so an unchanged list raises no
        // collection events.
        var values = items
            .Select(x => x.Point.OperatorName)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct()
            .Order()
            .Prepend("Todas as operadoras")
            .ToArray();
        if (!Operators.SequenceEqual(values))
        {
            Operators.Clear();
            foreach (var value in values)
            {
                Operators.Add(value);
            }
        }

        // A selected point whose id left the snapshot set is deselected.
        if (SelectedPoint is not null && !ids.Contains(SelectedPoint.Id))
        {
            SelectedPoint = null;
        }
        OnPropertyChanged(nameof(VisiblePoints));
        OnPropertyChanged(nameof(VisibleSelectionState));
    }

    public void SetManualSort(string property, ListSortDirection direction)
    {
        // Unknown names are ignored, so the reflection lookup in RowComparer finds the property.
        if (typeof(MonitoringRowViewModel).GetProperty(property) is null)
        {
            return;
        }

        _manualSort = property;
        _sortDirection = direction;
        Refresh();
    }

    public void RestoreOperationalSort()
    {
        _manualSort = null;
        Refresh();
    }

    private void Refresh()
    {
        // The comparer captures the sort fields when it is built, so it is rebuilt on every
        // refresh.
        PointsView.CustomSort = new RowComparer(_manualSort, _sortDirection);
        PointsView.Refresh();
        OnPropertyChanged(nameof(VisiblePoints));
        OnPropertyChanged(nameof(VisibleSelectionState));
    }

    private bool Matches(object item)
    {
        var row = (MonitoringRowViewModel)item;
        // A row must pass the scope, status, operator and search checks. The search text is
        // trimmed and matched case-insensitively as a substring of four fields; for example, "
        // abc " matches the name "XABCY". The operator must match exactly.
        var scopeMatches = PointScope switch
        {
            "Contabilizados" => row.Snapshot.Point.CountsOperationally,
            "Não contabilizados" => !row.Snapshot.Point.CountsOperationally,
            "Selecionados" => row.IsSelected,
            _ => true
        };

        return scopeMatches
            && (StatusFilter is null || row.Status == StatusFilter)
            && (string.IsNullOrEmpty(OperatorFilter) || OperatorFilter == "Todas as operadoras" || row.OperatorName == OperatorFilter)
            && (string.IsNullOrWhiteSpace(SearchText) || new[] { row.Name, row.Target, row.Address, row.OperatorName }.Any(x => x.Contains(SearchText.Trim(), StringComparison.CurrentCultureIgnoreCase)));
    }

    public async Task LoadPreferencesAsync(ISettingsRepository repository)
    {
        // When nothing is stored, the current values stay.
        var preferences = await repository.GetAsync<MonitoringPreferences>("ui.monitoring");
        if (preferences is null)
        {
            return;
        }

        // This goes through the setter first, which clamps the value and may set
        // _lastDetailsPanelHeight. The next line then overwrites that with the stored value:
        // positive finite values capped at 900, and 180 otherwise.
        DetailsPanelHeight = preferences.DetailsPanelHeight;
        _lastDetailsPanelHeight = double.IsFinite(preferences.LastDetailsPanelHeight)
            && preferences.LastDetailsPanelHeight > 0
            ? Math.Min(preferences.LastDetailsPanelHeight, 900)
            : 180;
        // If the stored numeric value is not a defined RowDensity, Normal is used instead.
        Density = Enum.IsDefined<RowDensity>(preferences.Density)
            ? preferences.Density
            : RowDensity.Normal;
    }

    /// <summary>
    /// Stores the current height, the last non-zero height and the density under the key that
    /// LoadPreferencesAsync reads.
    /// </summary>
    public Task SavePreferencesAsync(ISettingsRepository repository) =>
        repository.SetAsync(
            "ui.monitoring",
            new MonitoringPreferences(
                DetailsPanelHeight,
                _lastDetailsPanelHeight,
                Density));
}
