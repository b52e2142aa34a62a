/*
 * Tests the SQLite-backed storage, history retention, the data-folder lease, the pending-folder
 * write queue and file logging, each against its own temporary folder. OpenAsync builds a
 * connection factory on that folder's database path and runs the migrator before returning, so a
 * second call on the same folder reopens the file the first one wrote. Outage builds history
 * events. Until polls for results of background work. BrokenEvents is a store whose appends always
 * fail, so the pending-folder path can be driven without a real disk fault.
 */
using Ixtevia.PingPro.Core.Abstractions;
using Ixtevia.PingPro.Core.Domain;
using Ixtevia.PingPro.Core.Monitoring;
using Ixtevia.PingPro.Infrastructure.Diagnostics;
using Ixtevia.PingPro.Infrastructure.Persistence;
using Serilog;

namespace Ixtevia.PingPro.Tests.Persistence;

public sealed class PersistenceTests : IDisposable
{
    /// <summary>
    /// A fixed instant keeps every derived timestamp and expected duration deterministic.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// xUnit creates a new class instance per test, so each test gets an empty folder; Dispose
    /// removes it.
    /// </summary>
    private readonly TempDirectory _temp = new();
    private readonly MonitoredPoint _point = MonitoredPoint.Create("Matriz", "127.0.0.1");

    public void Dispose() => _temp.Dispose();

    /// <summary>
    /// The migrator has to run before any repository uses the factory; on an existing file it must
    /// leave stored rows in place, which SettingsAndPointsSurviveARestart relies on.
    /// </summary>
    private async Task<SqliteConnectionFactory> OpenAsync()
    {
        var factory = new SqliteConnectionFactory(new AppPaths(_temp.Path).DatabasePath);
        await new DatabaseMigrator(factory).InitializeAsync();
        return factory;
    }

    /// <summary>
    /// The snapshot's runtime state carries only the point id; a null restored time means the
    /// outage is still open.
    /// </summary>
    private static AvailabilityEvent Outage(MonitoredPoint point, DateTimeOffset down, DateTimeOffset? restored = null) =>
        new() { Id = Guid.NewGuid(), Snapshot = new(point, new() { PointId = point.Id }), DownAtUtc = down, RestoredAtUtc = restored };

    /// <summary>
    /// Polls every 20 ms for about 5 s (at most 250 waits), then asserts once more, so a timeout
    /// fails the test instead of hanging it.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        for (var waited = 0; !condition() && waited < 5000; waited += 20) await Task.Delay(20);
        Assert.True(condition());
    }

    [Fact]
    public async Task SettingsAndPointsSurviveARestart()
    {
        var factory = await OpenAsync();
        // A key that was never set reads back as null rather than throwing.
        Assert.Null(await new SqliteSettingsRepository(factory).GetAsync<RetentionPolicy>("history.retention"));
        await new SqliteSettingsRepository(factory).SetAsync("history.retention", new RetentionPolicy(30));
        var points = new SqlitePointRepository(factory);
        var other = MonitoredPoint.Create("Filial", "10.0.0.1");
        await points.UpsertManyAsync([_point, other]);
        // Upserting an existing id replaces that row's fields instead of adding a second point.
        await points.UpsertAsync(_point with { Name = "Matriz 2", Latitude = -23.5 });
        await points.DeleteAsync(other.Id);

        var reopened = await OpenAsync();
        Assert.Equal(new RetentionPolicy(30), await new SqliteSettingsRepository(reopened).GetAsync<RetentionPolicy>("history.retention"));
        // After reopening, only the edited _point remains; the deleted point is gone.
        Assert.Equal([_point with { Name = "Matriz 2", Latitude = -23.5 }], await new SqlitePointRepository(reopened).GetAllAsync());
    }

    [Fact]
    public async Task CheckpointSavedAndLoadedCarriesTheOpenOutageOn()
    {
        // With two failures to go offline, the second timed-out probe opens the outage; one
        // success is enough to close it.
        var settings = new MonitoringSettings { FailuresToOffline = 2, SuccessesToRecover = 1 };
        var machine = new PointStateMachine(_point, settings);
        machine.Apply(new(false, null, null, "TimedOut", T0));
        var opened = machine.Apply(new(false, null, null, "TimedOut", T0.AddSeconds(5))).Changed!;
        var runtime = new SqliteRuntimeRepository(await OpenAsync());
        var gone = new PointStateMachine(MonitoredPoint.Create("Removido", "10.0.0.2"), settings);
        // The second save omits the removed point, and the Single below expects its checkpoint to
        // be gone, so a save replaces the whole stored set.
        await runtime.SaveAsync([machine.Checkpoint, gone.Checkpoint]);
        await runtime.SaveAsync([machine.Checkpoint]);

        var loaded = Assert.Single(await runtime.LoadAsync());
        // The machine resumes from the loaded checkpoint, not from a fresh state.
        var resumed = new PointStateMachine(_point, settings, loaded);
        // The success at T0+10 s closes the outage opened at T0+5 s with the same id and a 5 s
        // duration; Sent is 3 because the two failed probes came through the checkpoint.
        var restored = resumed.Apply(new(true, 12, 64, null, T0.AddSeconds(10)));
        Assert.Equal(opened.Id, restored.Changed?.Id);
        Assert.Equal(TimeSpan.FromSeconds(5), restored.Changed?.Duration);
        Assert.Equal(3, restored.Snapshot.Sent);
    }

    [Fact]
    public async Task HistoryHoldsOneRowPerOutageCountsAndClears()
    {
        var events = new SqliteEventRepository(await OpenAsync());
        var open = Outage(_point, T0);
        await events.AppendAsync(open);
        Assert.Null(Assert.Single(await events.QueryAsync(T0, T0.AddDays(1))).RestoredAtUtc);
        // Appending the same Id again with a restored time updates the existing row, which the
        // Single below confirms.
        await events.AppendAsync(open with { RestoredAtUtc = T0.AddMinutes(3) });

        var row = Assert.Single(await events.QueryAsync(T0, T0.AddDays(1)));
        // The duration is restored minus down: T0+3 min minus T0 gives 3 minutes.
        Assert.Equal((open.Id, TimeSpan.FromMinutes(3)), (row.Id, row.Duration!.Value));
        Assert.Equal(1, await events.CountAsync());
        // The oldest timestamp is the event's down time, T0.
        Assert.Equal(T0, await events.GetOldestTimestampAsync());
        await events.ClearAsync();
        Assert.Equal(0, await events.CountAsync());
        Assert.Null(await events.GetOldestTimestampAsync());
    }

    [Fact]
    public async Task QueryEndIsExclusiveAndFiltersByPoint()
    {
        var events = new SqliteEventRepository(await OpenAsync());
        var other = MonitoredPoint.Create("Filial", "10.0.0.1");
        // Down times: _point at T0+1 h, other at T0, and _point at exactly T0+1 day.
        AvailabilityEvent[] stored = [Outage(_point, T0.AddHours(1)), Outage(other, T0), Outage(_point, T0.AddDays(1))];
        foreach (var entry in stored) await events.AppendAsync(entry);

        // The event at exactly T0+1 day is excluded because the end is exclusive; results come
        // back by down time, so other (T0) precedes stored[0] (T0+1 h).
        Assert.Equal([stored[1].Id, stored[0].Id], (await events.QueryAsync(T0, T0.AddDays(1))).Select(x => x.Id));
        Assert.Equal([stored[0].Id, stored[2].Id], (await events.QueryAsync(T0, T0.AddDays(2), _point.Id)).Select(x => x.Id));
    }

    [Fact]
    public async Task RetentionDeletesOnlyOldClosedEvents()
    {
        var events = new SqliteEventRepository(await OpenAsync());
        var retention = new HistoryRetentionService(events);
        // oldOpen went down 100 days ago and is still open; recentClosed went down 40 days ago but
        // was restored 20 days ago.
        var oldOpen = Outage(_point, T0.AddDays(-100));
        var recentClosed = Outage(_point, T0.AddDays(-40), T0.AddDays(-20));
        foreach (var entry in new[] { oldOpen, Outage(_point, T0.AddDays(-90), T0.AddDays(-89)), recentClosed }) await events.AppendAsync(entry);

        // A null number of days deletes nothing.
        await retention.ApplyAsync(null, T0);
        Assert.Equal(3, await events.CountAsync());
        // The cutoff is T0 minus 30 days. Only the event restored 89 days ago goes: oldOpen stays
        // because it is open, and recentClosed stays because it was restored after the cutoff even
        // though it went down before it.
        await retention.ApplyAsync(30, T0);
        Assert.Equal([oldOpen.Id, recentClosed.Id], (await events.QueryAsync(T0.AddYears(-1), T0)).Select(x => x.Id));
    }

    [Fact]
    public void LeaseAllowsOneHolderAndPassesFolderErrorsOn()
    {
        // While the first lease is held a second attempt returns null; after disposal the folder
        // can be taken again.
        using (var held = DataDirectoryLease.TryAcquire(_temp.Path))
        {
            Assert.NotNull(held);
            Assert.Null(DataDirectoryLease.TryAcquire(_temp.Path));
        }
        using (var again = DataDirectoryLease.TryAcquire(_temp.Path)) Assert.NotNull(again);

        // A file where the folder should be makes TryAcquire throw instead of returning null, so a
        // folder error is not mistaken for another holder.
        var notAFolder = Path.Combine(_temp.Path, "arquivo");
        File.WriteAllText(notAFolder, "");
        Assert.ThrowsAny<IOException>(() => DataDirectoryLease.TryAcquire(notAFolder));
    }

    [Fact]
    public async Task FailedWritesWaitInThePendingFolderAndAreWrittenInOrderAfterARestart()
    {
        var pending = Path.Combine(_temp.Path, "pending-events");
        List<Exception> errors = [];
        var open = Outage(_point, T0);
        // Failures reach the service's error callback, which here collects them in errors.
        var failing = new AvailabilityPersistenceService(new BrokenEvents(), errors.Add, pending);
        failing.Enqueue(open);
        failing.Enqueue(open with { RestoredAtUtc = T0.AddMinutes(1) });
        // Waits until the failing append marks storage as delayed and the entries have been parked
        // as files.
        await Until(() => failing.StorageDelayed);
        Assert.NotEmpty(Directory.GetFiles(pending));
        await failing.DisposeAsync();
        Assert.NotEmpty(errors);
        // The service is disposed while appends still fail; one pending file remains for each of
        // the two enqueued entries.
        Assert.Equal(2, Directory.GetFiles(pending).Length);

        var events = new SqliteEventRepository(await OpenAsync());
        // A second service on the same pending folder, now backed by a working repository; its
        // error callback rethrows instead of collecting.
        await using var working = new AvailabilityPersistenceService(events, e => throw e, pending);
        // Done when the backlog is drained and the pending folder is empty.
        await Until(() => !working.StorageDelayed && Directory.GetFiles(pending).Length == 0);
        // Written out of order, the open append would have replaced the restored one.
        Assert.NotNull(Assert.Single(await events.QueryAsync(T0, T0.AddDays(1))).RestoredAtUtc);
    }

    [Fact]
    public void ReportedFaultsGoToADailyFileUnderTheLogsFolder()
    {
        var logs = Path.Combine(_temp.Path, "logs");
        // Log.Logger is process-wide; CloseAndFlush below flushes and closes the sink so the file
        // is complete before it is read.
        Log.Logger = LoggingBootstrapper.Create(logs);
        LoggingBootstrapper.Report("Teste de registro", new InvalidOperationException("falha simulada"));
        Log.CloseAndFlush();

        // Single asserts that the report went to exactly one file in the logs folder.
        var text = File.ReadAllText(Assert.Single(Directory.GetFiles(logs)));
        Assert.Contains("Teste de registro", text);
        Assert.Contains("falha simulada", text);
    }

    /// <summary>
    /// Appends always throw IOException; the other members throw NotSupportedException because
    /// these tests only append through this store.
    /// </summary>
    private sealed class BrokenEvents : IEventRepository
    {
        public Task AppendAsync(AvailabilityEvent entry, CancellationToken cancellationToken = default) => throw new IOException("disco indisponível");
        public Task<IReadOnlyList<AvailabilityEvent>> QueryAsync(DateTimeOffset fromUtc, DateTimeOffset toUtc, Guid? pointId = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task DeleteOlderThanAsync(DateTimeOffset cutoffUtc, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<DateTimeOffset?> GetOldestTimestampAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task ClearAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<long> CountAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }
}
