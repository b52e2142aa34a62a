/*
 * Runs the licensing service against a real SQLite database and trial files in a throwaway
 * directory, with a test clock that each test moves by hand. StartAsync migrates the schema and
 * builds a new service on each call, so a second call within one test acts as a restart that reads
 * back whatever the earlier instance or the test left in the database and files. ExecuteAsync
 * works on the same database to delete rows or count them, so tests can tamper with stored state
 * and check what an import wrote.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Ixtevia.PingPro.Core.Abstractions;
using Ixtevia.PingPro.Infrastructure.Licensing;
using Ixtevia.PingPro.Infrastructure.Persistence;

namespace Ixtevia.PingPro.Tests.Licensing;

public sealed class LicenseServiceTests : IDisposable
{
    private readonly TempDirectory _temp = new();
    /// <summary>
    /// A fixed starting instant keeps the day arithmetic exact; tests move UtcNow forward or back
    /// directly.
    /// </summary>
    private readonly TestClock _clock = new(new DateTimeOffset(2026, 3, 1, 12, 0, 0, TimeSpan.Zero));
    private readonly SqliteConnectionFactory _factory;

    public LicenseServiceTests() => _factory = new(Path.Combine(_temp.Path, "data", "pingpro.db"));

    public void Dispose() => _temp.Dispose();

    /// <summary>
    /// A second, older trial location; one test writes an earlier start here to show that the
    /// earlier of the two starts is the one counted.
    /// </summary>
    private string LegacyPath => Path.Combine(_temp.Path, "local", "trial.dat");

    private async Task<LicenseService> StartAsync()
    {
        await new DatabaseMigrator(_factory).InitializeAsync();
        // Both trial files sit inside the temp directory, so they persist across every StartAsync
        // call in one test.
        var store = new TrialStateStore(_factory, Path.Combine(_temp.Path, "data", "trial.dat"), LegacyPath);
        // The installation id matches the one in the forged payload below, so that licence is
        // refused for its signature and not for its id.
        return await LicenseService.CreateAsync(_factory, store, _clock, "ABCD-1234", TestSupport.VendorPublicKeyPem);
    }

    private async Task<long> ExecuteAsync(string sql)
    {
        await using var connection = await _factory.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        // A statement that yields no row, such as DELETE, returns a null scalar, which becomes 0
        // here.
        return Convert.ToInt64(await command.ExecuteScalarAsync() ?? 0L);
    }

    [Fact]
    public async Task TrialCountsDownFromSevenDaysThenAsksForALicence()
    {
        var service = await StartAsync();
        Assert.Equal(7, service.TrialDaysRemaining);
        Assert.True(service.CanMonitor);

        // After 6.5 days, half a day is left and the count reads 1, so partial days round up; at a
        // full 7 days monitoring stops.
        _clock.UtcNow += TimeSpan.FromDays(6.5);
        service.Refresh();
        Assert.Equal(1, service.TrialDaysRemaining);

        _clock.UtcNow += TimeSpan.FromDays(0.5);
        service.Refresh();
        Assert.False(service.CanMonitor);
        Assert.Contains("Importe uma licença", service.StatusText);
    }

    [Fact]
    public async Task ClockSetBackBeforeTheLastCheckpointEndsTheTrialAcrossRestarts()
    {
        var service = await StartAsync();
        _clock.UtcNow += TimeSpan.FromDays(2);
        await service.CheckpointAsync();

        // The clock now reads one day earlier than the checkpoint saved at day 2, which counts as
        // the clock having been set back.
        _clock.UtcNow -= TimeSpan.FromDays(1);
        service.Refresh();
        Assert.False(service.CanMonitor);
        Assert.Contains("relógio", service.StatusText);
        // A checkpoint with the clock behind does not move the recorded one back.
        await service.CheckpointAsync();
        // A fresh service still refuses while the clock stays behind the stored day-2 checkpoint,
        // so the verdict outlives the in-memory instance.
        Assert.False((await StartAsync()).CanMonitor);
    }

    [Fact]
    public async Task RemovingTheDatabaseRowKeepsTheStartAndAnEarlierLegacyStartWins()
    {
        await StartAsync();
        // With the trial row deleted, the restart still counts from the first start: 3 days later,
        // 7 − 3 = 4 days remain.
        await ExecuteAsync("DELETE FROM trial");
        _clock.UtcNow += TimeSpan.FromDays(3);
        Assert.Equal(4, (await StartAsync()).TrialDaysRemaining);

        // This legacy start, 6.5 days back, is earlier than the stored start 3 days back, so it
        // wins and leaves half a day, shown as 1.
        var legacyStart = _clock.UtcNow - TimeSpan.FromDays(6.5);
        Directory.CreateDirectory(Path.GetDirectoryName(LegacyPath)!);
        await File.WriteAllTextAsync(LegacyPath, JsonSerializer.Serialize(new TrialState(legacyStart, legacyStart)));
        Assert.Equal(1, (await StartAsync()).TrialDaysRemaining);
    }

    [Fact]
    public async Task MalformedAndUnverifiedLicencesAreRefusedAndChangeNothing()
    {
        var service = await StartAsync();
        var status = service.StatusText;

        var malformed = await service.ImportAsync("{ \"payload\": \"não é base64\" }");
        Assert.False(malformed.IsValid);
        Assert.NotEmpty(malformed.Message);

        // A well-formed payload for this installation, with random bytes in place of a signature.
        var payload = Encoding.UTF8.GetBytes("""{"installationId":"ABCD-1234","customer":"Cliente"}""");
        var forged = JsonSerializer.Serialize(new
        {
            payload = Convert.ToBase64String(payload),
            signature = Convert.ToBase64String(RandomNumberGenerator.GetBytes(384))
        });
        var unverified = await service.ImportAsync(forged);
        Assert.False(unverified.IsValid);
        Assert.Contains("assinatura", unverified.Message);

        // Neither refusal may change the status text, the trial days or the license table.
        Assert.Equal(status, service.StatusText);
        Assert.Equal(7, service.TrialDaysRemaining);
        Assert.Equal(0, await ExecuteAsync("SELECT COUNT(*) FROM license"));
    }

    [Fact]
    public async Task InstallationIdIsMadeOnceAndStaysTheSame()
    {
        var settings = new MemorySettings();
        var first = await new MachineFingerprintProvider().GetInstallationIdAsync(settings);
        Assert.False(string.IsNullOrWhiteSpace(first));
        // Two separate providers sharing one settings store give the same id, so later calls read
        // back the id made by the first call.
        Assert.Equal(first, await new MachineFingerprintProvider().GetInstallationIdAsync(settings));
    }

    /// <summary>
    /// GetAsync casts the stored object straight to T, so each key must be read as the type it was
    /// stored with.
    /// </summary>
    private sealed class MemorySettings : ISettingsRepository
    {
        private readonly Dictionary<string, object?> _values = [];

        public Task<T?> GetAsync<T>(string key, CancellationToken cancellationToken = default) =>
            Task.FromResult(_values.TryGetValue(key, out var value) ? (T?)value : default);

        public Task SetAsync<T>(string key, T value, CancellationToken cancellationToken = default)
        {
            _values[key] = value;
            return Task.CompletedTask;
        }
    }
}
