/*
 * Builds and owns the application's object graph: it checks, migrates and backs up the SQLite
 * database, then creates the license, settings, point, history and alert services and hands them
 * to the main view model. A dispatcher timer drives Refresh, which pulls coordinator snapshots and
 * queued availability events into the view models. The same timer saves runtime checkpoints and
 * license checkpoints on their own intervals. Point edits go to the repository first, and the
 * coordinator is then reloaded from the stored set. Disposal stops the timer and probes, then
 * flushes history, runtime rows, notifications and the license in a fixed order.
 */
using Ixtevia.PingPro.App.ViewModels;
using Ixtevia.PingPro.Infrastructure.Diagnostics;
using Ixtevia.PingPro.Infrastructure.Licensing;
using Ixtevia.PingPro.Infrastructure.Network;
using Ixtevia.PingPro.Infrastructure.Notifications;
using Ixtevia.PingPro.Infrastructure.Persistence;
using Ixtevia.PingPro.Core.Abstractions;
using Ixtevia.PingPro.Core.Domain;
using Ixtevia.PingPro.Core.Monitoring;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Windows.Threading;
using Serilog;

namespace Ixtevia.PingPro.App.Services;

/// <summary>Sole long-lived object graph for UI, monitoring and SQLite. Added services must enter this owner.</summary>
public sealed class AppCompositionRoot : IAsyncDisposable
{
    private readonly MainViewModel _viewModel;
    private readonly LicenseService _license;
    private readonly SqliteRuntimeRepository _runtime;
    /// <summary>
    /// Single-slot gate, so a timer save and the final shutdown save never write runtime rows at
    /// the same time.
    /// </summary>
    private readonly SemaphoreSlim _runtimeWrites = new(1, 1);
    /// <summary>
    /// Starts at the default value, so the first tick always saves runtime state.
    /// </summary>
    private DateTimeOffset _lastRuntimeSave;
    private DateTimeOffset _lastCheckpoint;
    /// <summary>
    /// OnTick is async void and can run again while a checkpoint is still awaited, so this flag
    /// keeps checkpoints from overlapping.
    /// </summary>
    private bool _checkpointing;
    private bool _shutdown;
    /// <summary>
    /// Set only after stored checkpoints are restored, so no save can overwrite the saved rows with
    /// empty state before they are loaded.
    /// </summary>
    private bool _runtimeReady;
    private readonly SqliteSettingsRepository _settings;
    private readonly DispatcherTimer _timer;
    private readonly AvailabilityPersistenceService _persistence;
    private readonly AvailabilityNotificationService _notifications;
    /// <summary>
    /// Buffers events for the dashboard until Refresh drains them on the next tick.
    /// </summary>
    private readonly ConcurrentQueue<AvailabilityEvent> _events = new();
    private Task? _disposeTask;

    public AppPaths Paths { get; private set; } = AppPaths.Default();

    public FirstRunViewModel FirstRun { get; private set; } = null!;
    public SqlitePointRepository Points { get; }
    public MonitoringCoordinator Coordinator { get; }

    /// <summary>
    /// Places the secrets store and the pending-events spool in the same directory as the database
    /// file.
    /// </summary>
    private AppCompositionRoot(MainViewModel viewModel, SqliteConnectionFactory factory,
        MonitoringSettings settings, LicenseService license)
    {
        _runtime = new(factory);
        _license = license;
        viewModel.License = new(license, license.ImportAsync);
        _viewModel = viewModel;
        _settings = new(factory);
        Points = new(factory);
        var mailTransport = new MailKitSmtpTransport();
        var notificationDispatcher = new SmtpNotificationDispatcher(mailTransport);
        _notifications = new(notificationDispatcher);
        _viewModel.Alerts = new(
            _settings,
            new SmtpSecretStore(Path.Combine(Path.GetDirectoryName(factory.DatabasePath)!, "secrets")),
            notificationDispatcher);
        var repository = new SqliteEventRepository(factory);
        _viewModel.History = new(repository, _settings, factory.DatabasePath);
        _persistence = new(repository, error => { LoggingBootstrapper.Report("History persistence", error); },
            Path.Combine(Path.GetDirectoryName(factory.DatabasePath)!, "pending-events"));
        Coordinator = new(new SystemPingTransport(), settings, license);
        Coordinator.AvailabilityChanged += OnAvailability;
        Coordinator.Faulted += OnFault;
        _timer = new() { Interval = TimeSpan.FromMilliseconds(settings.UiRefreshMilliseconds) };
        _timer.Tick += OnTick;
    }

    /// <summary>
    /// Fails with InvalidDataException before the database is migrated if the integrity check is
    /// unhealthy. The default trial file moves to the data directory, and the legacy location
    /// depends on whether custom paths were supplied.
    /// </summary>
    public static async Task<AppCompositionRoot> CreateAsync(MainViewModel viewModel, AppPaths? paths = null)
    {
        var maintenance = new DatabaseMaintenance(paths ?? AppPaths.Default());
        if (!(await maintenance.CheckIntegrityAsync()).IsHealthy) throw new InvalidDataException("Banco local precisa de recuperação.");
        var factory = new SqliteConnectionFactory((paths ?? AppPaths.Default()).DatabasePath);
        await new DatabaseMigrator(factory).InitializeAsync();
        await maintenance.CreateBackupAsync();
        Log.Information("Local database opened and backup verified");
        var settingsRepository = new SqliteSettingsRepository(factory);
        // A missing "monitoring" entry falls back to default settings.
        var settings = await settingsRepository.GetAsync<MonitoringSettings>("monitoring") ?? new MonitoringSettings();
        var appPaths = paths ?? AppPaths.Default();
        var installation = await new MachineFingerprintProvider().GetInstallationIdAsync(settingsRepository);
        var legacy = paths is null ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Ixtevia", "PingPro", "trial.dat") : Path.Combine(appPaths.BaseDirectory, "local", "trial.dat");
        var trialStore = new TrialStateStore(factory, Path.Combine(appPaths.DataDirectory, "trial.dat"), legacy);
        var license = await LicenseService.CreateAsync(factory, trialStore, new SystemClock(), installation, new(
            "-----BEGIN PUBLIC KEY-----\nMIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEA6A/PT9nO7XP+XQ52fI7E\nFrGczKAOGA4POmdN9j+QpEcUggiGel3F/ZCd2jd73yY81jcfiUZEJiezXNCTpByd\n5UF3pFegnVV84dxKVASDaIZNcDeI/tZynBEVOV6xsv0WAXT1a5XeclI4RDQ8eVfJ\nqDwXtr/FLvEHdX9hlUxjcdnUVZN1Muv8gaBKjd22RHqTbYEbW87a252TQhyjUE8y\n+vXVliublTTy+6PVifG5tQ6ms4CUa++uBGp+LrPP84fdCgPOhhcveORGy075C+kR\ndhpYGUvjpGaOLg0uJ7T19BGKCqknCCQioY5x1G35U9t2HZgTfA+fOZywtuCLax9t\nG6n+Y8SJK1+Ue3mLQZ23x2jODr9hnXbxXkRq8vI8CT8xCEJTJ33Fp4rDKVGkyZBo\nj3uAYyB/JiQGckrxzzBEZF+s73OWre/KUYoqjwiZJnafl/PZelad+vzZSp4MZhH/\n4+VEvq708rfIvsfSctEKi4G1EwV02wQT4C7wGvR6VRPxAgMBAAE=\n-----END PUBLIC KEY-----"));
        var root = new AppCompositionRoot(viewModel, factory, settings, license) { Paths = appPaths };
        // If any step after construction throws, the root is disposed before the exception is
        // rethrown.
        try
        {
        viewModel.Settings = new(root._settings, async () =>
        {
            var previous = viewModel.Settings.SavedPreferences;
            root.Coordinator.UpdateThresholds(
                viewModel.Settings.FailuresToOffline,
                viewModel.Settings.SuccessesToRecover);
            await root.SavePreferencesAsync();
            ThemeService.ApplyAll(previous.Theme);
        });
        await viewModel.Settings.InitializeAsync();
        // First-run completion starts monitoring through StartAsync.
        root.FirstRun = new(root._settings, root.StartAsync);
        await viewModel.Monitoring.LoadPreferencesAsync(root._settings);
        await viewModel.History.InitializeAsync();
        await viewModel.Alerts.InitializeAsync();
        // Points are loaded before checkpoints are restored, and runtime saving is enabled only
        // after that.
        root.Coordinator.ReplacePoints(await root.Points.GetAllAsync());
        root.Coordinator.RestoreCheckpoints(await root._runtime.LoadAsync());
        root._runtimeReady = true;
        root.Refresh();
        root._timer.Start();
        viewModel.StatusMessage = "Pronto · monitoramento não iniciado";
        return root;
        }
        catch { await root.DisposeAsync(); throw; }
    }

    /// <summary>Keeps persistent queues truthful even while the user is on another screen.</summary>
    private void OnAvailability(object? sender, AvailabilityEvent entry)
    {
        // The local queue feeds the dashboard; the other two queues persist and notify
        // independently of it.
        _events.Enqueue(entry);
        _persistence.Enqueue(entry);
        _notifications.Enqueue(entry);
    }

    private void OnFault(object? sender, Exception error) => LoggingBootstrapper.Report("Monitoring", error);

    /// <summary>Tick is UI-thread work reading immutable snapshots; writes are the only background side effect.</summary>
    private async void OnTick(object? sender, EventArgs e)
    {
        if (_shutdown) return;
        Refresh();
        // With a 1000 ms UI refresh, this runs on about every fifth tick. The timestamp is set
        // before saving, so a failed save waits another 5 s.
        if (DateTimeOffset.UtcNow - _lastRuntimeSave >= TimeSpan.FromSeconds(5))
        {
            _lastRuntimeSave = DateTimeOffset.UtcNow;
            try { await SaveRuntimeAsync(); }
            catch (Exception error) { OnFault(this, error); }
        }
        // Shutdown is checked again because disposal may have started during the await above.
        if (_shutdown || _checkpointing || DateTimeOffset.UtcNow - _lastCheckpoint < TimeSpan.FromMinutes(1)) return;
        _checkpointing = true;
        try
        {
            await Task.Run(_license.CheckpointAsync);
            // Updated only on success, so a failed checkpoint is retried on the next tick.
            _lastCheckpoint = DateTimeOffset.UtcNow;
        }
        catch (Exception error) { OnFault(this, error); }
        finally { _checkpointing = false; }
    }

    public void Refresh()
    {
        _license.Refresh();
        _viewModel.License?.Refresh();
        _viewModel.Alerts?.RefreshResult();
        // While storage is delayed, this message replaces whatever status was shown, and it is
        // rewritten on every refresh.
        if (_persistence.StorageDelayed)
            _viewModel.StatusMessage = "Histórico aguardando gravação: banco ocupado ou armazenamento indisponível. " +
                "Verifique o disco; novas tentativas são automáticas.";
        _viewModel.LastRefresh = DateTimeOffset.Now;
        var snapshots = Coordinator.Snapshots;
        _viewModel.Monitoring.UpdateSnapshots(snapshots);
        _viewModel.Dashboard.UpdateSnapshots(snapshots);
        while (_events.TryDequeue(out var entry)) _viewModel.Dashboard.AddEvent(entry);
    }

    public async Task StartAsync()
    {
        // The license is checkpointed before probing starts; if that throws, the coordinator is
        // not started.
        await Task.Run(_license.CheckpointAsync);
        await Coordinator.StartAsync();
        _viewModel.SetMonitoringState(true);
        _viewModel.StatusMessage = "Monitoramento em execução";
        Log.Information("Monitoring started");
    }

    public async Task PauseAsync()
    {
        await Coordinator.PauseAsync();
        _viewModel.SetMonitoringState(false);
        Refresh();
        _viewModel.StatusMessage = "Monitoramento pausado";
        Log.Information("Monitoring paused");
    }

    public async Task SavePointAsync(MonitoredPoint point)
    {
        await Points.UpsertAsync(point);
        // The coordinator always receives the full stored set rather than just the edited point.
        Coordinator.ReplacePoints(await Points.GetAllAsync());
        Refresh();
    }

    public async Task ImportPointsAsync(IEnumerable<MonitoredPoint> points)
    {
        await Points.UpsertManyAsync(points);
        Coordinator.ReplacePoints(await Points.GetAllAsync());
        Refresh();
    }

    public async Task DeletePointAsync(Guid id)
    {
        await Points.DeleteAsync(id);
        Coordinator.ReplacePoints(await Points.GetAllAsync());
        Refresh();
    }

    /// <summary>Serialized with the final save so an orderly shutdown never overlaps SQLite runtime rows.</summary>
    private async Task SaveRuntimeAsync(bool finalSave = false)
    {
        await _runtimeWrites.WaitAsync();
        // After shutdown, only the final save writes, so a late timer save cannot follow the final
        // rows.
        try { if (_runtimeReady && (!_shutdown || finalSave)) await Task.Run(() => _runtime.SaveAsync(Coordinator.Checkpoints)); }
        finally { _runtimeWrites.Release(); }
    }

    public Task SavePreferencesAsync() => _viewModel.Monitoring.SavePreferencesAsync(_settings);

    /// <summary>
    /// Repeated or concurrent calls share one disposal task.
    /// </summary>
    public ValueTask DisposeAsync() => new(_disposeTask ??= DisposeCoreAsync());

    private async Task DisposeCoreAsync()
    {
        // The timer is stopped first so no tick starts a new save or checkpoint during teardown.
        _shutdown = true; _timer.Stop(); _timer.Tick -= OnTick;
        // Stop probes first, then persist runtime/history/license in an order that never races the queue writer.
        await Coordinator.DisposeAsync();
        Coordinator.AvailabilityChanged -= OnAvailability;
        Coordinator.Faulted -= OnFault;
        Exception? failure = null;
        // Pending history is flushed before the final runtime save, and the license checkpoint
        // runs last. Each stage runs even if an earlier one fails.
        foreach (Func<Task> stage in (Func<Task>[])[() => _persistence.DisposeAsync().AsTask(), () => SaveRuntimeAsync(true), () => _notifications.DisposeAsync().AsTask(), _license.CheckpointAsync])
        {
            try { await stage(); }
            catch (Exception error) { failure ??= error; OnFault(this, error); }
        }
        Log.Information("Monitoring composition stopped");
        // Only the first failure is rethrown, with its original stack; later ones are only
        // reported.
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
    }
}
