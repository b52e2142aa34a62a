/*
 * Checks integrity, backup and restore for the SQLite database laid out by AppPaths in a throwaway
 * directory. The helpers read and write a "probe" row in the settings table and can open any
 * database file by its path, so a backup or a set-aside copy can be read directly. Values are
 * stored as JSON strings, which is why the assertions compare against text wrapped in quotes.
 */
using Ixtevia.PingPro.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;

namespace Ixtevia.PingPro.Tests.Persistence;

public sealed class DatabaseMaintenanceTests : IDisposable
{
    private readonly TempDirectory _temp = new();
    private readonly AppPaths _paths;
    private readonly SqliteConnectionFactory _factory;
    private readonly DatabaseMaintenance _maintenance;

    public DatabaseMaintenanceTests()
    {
        _paths = new AppPaths(_temp.Path);
        _factory = new SqliteConnectionFactory(_paths.DatabasePath);
        _maintenance = new DatabaseMaintenance(_paths);
    }

    public void Dispose() => _temp.Dispose();

    [Fact]
    public async Task IntegrityIsHealthyWithoutDatabaseOrWhenSoundAndNotWhenDamaged()
    {
        // A missing database file counts as healthy, and so does a freshly migrated one.
        Assert.True((await _maintenance.CheckIntegrityAsync()).IsHealthy);
        await new DatabaseMigrator(_factory).InitializeAsync();
        Assert.True((await _maintenance.CheckIntegrityAsync()).IsHealthy);

        // Overwriting the file with 8192 copies of one byte leaves something the integrity check
        // must report as unhealthy, with a message.
        await File.WriteAllBytesAsync(_paths.DatabasePath, Enumerable.Repeat((byte)0x5A, 8192).ToArray());
        var damaged = await _maintenance.CheckIntegrityAsync();
        Assert.False(damaged.IsHealthy);
        Assert.NotEmpty(damaged.Message);
    }

    [Fact]
    public async Task BackupWhileDatabaseIsOpenHoldsItsDataAndOnlyNewestAreKept()
    {
        await new DatabaseMigrator(_factory).InitializeAsync();
        // The connection stays open through every backup, so each copy is taken while the database
        // is in use.
        await using var open = await _factory.OpenAsync();
        await WriteAsync(open, "live");

        var first = await _maintenance.CreateBackupAsync();
        Assert.Equal("\"live\"", await ReadAsync(first));
        // After ten more backups, ten are listed and the first is gone, so only the newest ten are
        // kept; the list is in descending ordinal order of file name.
        for (var i = 0; i < 10; i++) await _maintenance.CreateBackupAsync();
        var backups = _maintenance.ListBackups();
        Assert.Equal(10, backups.Count);
        Assert.DoesNotContain(first, backups);
        Assert.Equal(backups.OrderDescending(StringComparer.Ordinal), backups);
    }

    [Fact]
    public async Task RestoreBringsBackupBackKeepsOldDatabaseAndAsksForSmtpPassword()
    {
        await new DatabaseMigrator(_factory).InitializeAsync();
        await WriteAsync("backed-up");
        var backup = await _maintenance.CreateBackupAsync();
        await WriteAsync("current");

        // The returned path is where the replaced database was set aside, inside the data
        // directory.
        var kept = await _maintenance.RestoreAsync(backup);

        Assert.Equal("\"backed-up\"", await ReadAsync(_paths.DatabasePath));
        // The restored database carries a flag asking for the SMTP password again.
        Assert.Equal("true", await ReadAsync(_paths.DatabasePath, "smtp.requiresPassword"));
        Assert.Equal(_paths.DataDirectory, Path.GetDirectoryName(kept));
        Assert.Equal("\"current\"", await ReadAsync(kept));
    }

    [Fact]
    public async Task DamagedBackupIsRefusedAndCurrentDatabaseStays()
    {
        await new DatabaseMigrator(_factory).InitializeAsync();
        await WriteAsync("current");
        var junk = Path.Combine(_temp.Path, "junk.db");
        await File.WriteAllBytesAsync(junk, Enumerable.Repeat((byte)0x5A, 8192).ToArray());

        // The junk file is refused with InvalidDataException before anything is replaced: the
        // current value stays, and the data directory still holds a single .db file.
        await Assert.ThrowsAsync<InvalidDataException>(() => _maintenance.RestoreAsync(junk));

        Assert.Equal("\"current\"", await ReadAsync(_paths.DatabasePath));
        Assert.Single(Directory.GetFiles(_paths.DataDirectory, "*.db"));
    }

    private async Task WriteAsync(string value)
    {
        await using var connection = await _factory.OpenAsync();
        await WriteAsync(connection, value);
    }

    private static async Task WriteAsync(SqliteConnection connection, string value)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = "INSERT OR REPLACE INTO settings (key, value) VALUES ('probe', $value)";
        // The quotes make the stored value a JSON string; INSERT OR REPLACE lets repeated writes
        // overwrite the same key.
        command.Parameters.AddWithValue("$value", $"\"{value}\"");
        await command.ExecuteNonQueryAsync();
    }

    private static async Task<string?> ReadAsync(string path, string key = "probe")
    {
        // A new factory for the given path, so backups and set-aside copies can be read as well as
        // the live database.
        await using var connection = await new SqliteConnectionFactory(path).OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT value FROM settings WHERE key = $key";
        command.Parameters.AddWithValue("$key", key);
        return (string?)await command.ExecuteScalarAsync();
    }
}
