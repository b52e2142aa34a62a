/*
 * Backs a screen of availability history. LoadAsync fetches the events in a local date range, plus
 * the total count and oldest timestamp, from the repository. Filter then narrows that cached list
 * in memory into Rows by point, operator and state, without querying again. The retention choice
 * is kept in settings under one key and is enforced through HistoryRetentionService before each
 * reload. InitializeAsync restores the saved retention, applies it and performs the first load.
 */
using System.Collections.ObjectModel;
using System.IO;
using Ixtevia.PingPro.Core.Abstractions;
using Ixtevia.PingPro.Core.Domain;
using Ixtevia.PingPro.Infrastructure.Persistence;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Ixtevia.PingPro.App.ViewModels;

public sealed record RetentionOption(string Label, int? Days);
/// <summary>
/// Wraps one event for display, reading every column through the event's snapshot and converting
/// times to local on each read.
/// </summary>
public sealed record HistoryRow(AvailabilityEvent Event)
{
    public string Name => Event.Snapshot.Name;
    public string Target => Event.Snapshot.Target;
    public string Address => Event.Snapshot.Point.Address;
    public string OperatorName => Event.Snapshot.Point.OperatorName;
    public DateTimeOffset DownLocal => Event.DownAtUtc.ToLocalTime();
    public DateTimeOffset? RestoredLocal => Event.RestoredAtUtc?.ToLocalTime();
    public TimeSpan? Duration => Event.Duration;
    /// <summary>
    /// A duration of 1 day, 2 h, 3 min and 4 s renders as "1d 02:03:04"; a null duration shows the
    /// open label.
    /// </summary>
    public string DurationText => Duration is { } duration ? $"{(int)duration.TotalDays}d {duration.Hours:00}:{duration.Minutes:00}:{duration.Seconds:00}" : "Em aberto";
    public decimal LossPercent => Event.Snapshot.LossPercent;
    public long? MinimumRttMs => Event.Snapshot.Runtime.MinimumRttMs;
    public long? MaximumRttMs => Event.Snapshot.Runtime.MaximumRttMs;
    public long? AverageRttMs => Event.Snapshot.Runtime.AverageRttMs;
    public string State => Event.RestoredAtUtc is null ? "Em aberto" : "Restabelecido";
}

public sealed class HistoryViewModel : ObservableObject
{
    private readonly IEventRepository repository;
    private readonly ISettingsRepository settings;
    private readonly string databasePath;
    /// <summary>
    /// Holds the last result of LoadAsync; Filter rebuilds Rows from this list, so changing a
    /// filter never reaches the repository.
    /// </summary>
    private IReadOnlyList<AvailabilityEvent> events = [];
    /// <summary>
    /// While set, Filter matches by point id and ignores the point text.
    /// </summary>
    private Guid? _pointIdFilter;
    private string _pointFilter = "";
    private string _operatorFilter = "";
    private HistoryStateFilter _stateFilter;
    /// <summary>
    /// The default window is the last seven days through today.
    /// </summary>
    private DateTime? _fromDate = DateTime.Today.AddDays(-7);
    private DateTime? _toDate = DateTime.Today;
    private RetentionOption _selectedRetention = new("365 dias", 365);

    public HistoryViewModel(IEventRepository repository, ISettingsRepository settings, string databasePath)
    {
        this.repository = repository;
        this.settings = settings;
        this.databasePath = databasePath;
    }

    /// <summary>Abre o histórico já filtrado em um ponto específico.</summary>
    public void FocusPoint(Guid pointId, string label)
    {
        // Writes the fields directly because the PointFilter setter would clear the id, then
        // raises that setter's notification by hand.
        _pointIdFilter = pointId;
        _pointFilter = label;
        OnPropertyChanged(nameof(PointFilter));
        Filter();
    }

    public ObservableCollection<HistoryRow> Rows { get; } = [];
    public RetentionOption[] RetentionOptions { get; } =
    [
        new("30 dias", 30), new("90 dias", 90), new("180 dias", 180), new("365 dias", 365), new("Não excluir automaticamente", null)
    ];
    /// <summary>
    /// Changing a date only notifies; the new range takes effect at the next LoadAsync.
    /// </summary>
    public DateTime? FromDate { get => _fromDate; set => SetProperty(ref _fromDate, value); }
    public DateTime? ToDate { get => _toDate; set => SetProperty(ref _toDate, value); }
    /// <summary>
    /// Typing a point text drops any focused-point id, so the text search applies instead.
    /// </summary>
    public string PointFilter { get => _pointFilter; set { if (SetProperty(ref _pointFilter, value)) { _pointIdFilter = null; Filter(); } } }
    public string OperatorFilter { get => _operatorFilter; set { if (SetProperty(ref _operatorFilter, value)) Filter(); } }
    public HistoryStateFilter StateFilter { get => _stateFilter; set { if (SetProperty(ref _stateFilter, value)) Filter(); } }
    public RetentionOption SelectedRetention
    {
        get => _selectedRetention;
        // A null value is ignored; the choice is not persisted until ApplyRetentionAsync.
        set { if (value is not null && SetProperty(ref _selectedRetention, value)) OnPropertyChanged(nameof(RetentionNotice)); }
    }
    public string RetentionNotice => SelectedRetention.Days is { } days
        ? $"Excluir apenas eventos encerrados há mais de {days} dias. Pontos cadastrados e eventos abertos são preservados."
        : "Sem exclusão automática: o banco continuará crescendo. Os pontos cadastrados são preservados.";
    /// <summary>
    /// These are set only by LoadAsync, which announces them through one all-properties
    /// notification.
    /// </summary>
    public long RecordCount { get; private set; }
    public DateTimeOffset? OldestLocal { get; private set; }
    public string DatabaseSizeText { get; private set; } = "";
    public string StatusMessage { get; private set; } = "";

    public async Task InitializeAsync()
    {
        var saved = await settings.GetAsync<RetentionPolicy>("history.retention") ?? new RetentionPolicy(365);
        // A saved day count that matches no option falls back to the 365-day entry at index 3.
        SelectedRetention = RetentionOptions.FirstOrDefault(x => x.Days == saved.Days) ?? RetentionOptions[3];
        await new HistoryRetentionService(repository).ApplyAsync(SelectedRetention.Days, DateTimeOffset.UtcNow);
        await LoadAsync();
    }

    public async Task LoadAsync()
    {
        // A missing or reversed range throws; the same day in both fields is valid.
        if (FromDate is null || ToDate is null || FromDate.Value.Date > ToDate.Value.Date)
            throw new ArgumentException("Informe um período válido para consultar o histórico.");

        var fromUtc = new DateTimeOffset(DateTime.SpecifyKind(FromDate.Value.Date, DateTimeKind.Local)).ToUniversalTime();
        // The upper bound is local midnight after ToDate, so the whole last day is covered; equal
        // dates give a 24-hour window.
        var toUtc = new DateTimeOffset(DateTime.SpecifyKind(ToDate.Value.Date.AddDays(1), DateTimeKind.Local)).ToUniversalTime();
        // The three repository calls run on the thread pool, and the results are assigned after
        // the await.
        var (loaded, total, oldest) = await Task.Run(async () =>
        {
            var rows = await repository.QueryAsync(fromUtc, toUtc);
            var count = await repository.CountAsync();
            var oldestValue = await repository.GetOldestTimestampAsync();
            return (rows, count, oldestValue);
        });
        events = loaded;
        RecordCount = total;
        OldestLocal = oldest?.ToLocalTime();
        // Adds the write-ahead-log file beside the database and skips missing files; 5,242,880
        // bytes show as 5.00 MB.
        var sizeBytes = new[] { databasePath, databasePath + "-wal" }.Where(File.Exists).Sum(path => new FileInfo(path).Length);
        DatabaseSizeText = $"Banco: {sizeBytes / 1024.0 / 1024.0:N2} MB (aproximado)";
        Filter();
        StatusMessage = $"{Rows.Count} registros no filtro · {RecordCount} registros no histórico";
        // An empty property name tells bindings that every property may have changed.
        OnPropertyChanged(string.Empty);
    }

    private void Filter()
    {
        Rows.Clear();
        // With All every event passes; otherwise Open keeps events with no restore time, and any
        // other value keeps restored ones.
        foreach (var row in events.Where(
            x => (_pointIdFilter is { } focusedId
                    ? x.Snapshot.PointId == focusedId
                    : string.IsNullOrWhiteSpace(PointFilter) || x.Snapshot.Name.Contains(PointFilter, StringComparison.CurrentCultureIgnoreCase) || x.Snapshot.Target.Contains(PointFilter, StringComparison.CurrentCultureIgnoreCase))
              && (string.IsNullOrWhiteSpace(OperatorFilter) || x.Snapshot.Point.OperatorName.Contains(OperatorFilter, StringComparison.CurrentCultureIgnoreCase))
              && (StateFilter == HistoryStateFilter.All || (StateFilter == HistoryStateFilter.Open) == x.RestoredAtUtc is null)))
            Rows.Add(new(row));
        StatusMessage = $"{Rows.Count} registros no filtro · {RecordCount} registros no histórico";
        OnPropertyChanged(nameof(StatusMessage));
    }

    public async Task ApplyRetentionAsync()
    {
        // The choice is saved before it is applied, so the next InitializeAsync enforces the same
        // policy.
        await settings.SetAsync("history.retention", new RetentionPolicy(SelectedRetention.Days));
        await new HistoryRetentionService(repository).ApplyAsync(SelectedRetention.Days, DateTimeOffset.UtcNow);
        await LoadAsync();
    }

    public async Task ClearAsync()
    {
        // Reloads afterwards so Rows, the count and the size reflect the emptied store.
        await repository.ClearAsync();
        await LoadAsync();
    }
}
