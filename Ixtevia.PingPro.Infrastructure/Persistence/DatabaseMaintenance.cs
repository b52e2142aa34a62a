using Microsoft.Data.Sqlite;

namespace Ixtevia.PingPro.Infrastructure.Persistence;

public sealed record IntegrityResult(bool IsHealthy, string Message);

/// <summary>
/// Integrity check, backups, export and restore of the local database.
/// </summary>
public sealed class DatabaseMaintenance(AppPaths paths)
{
    private const int BackupsKept = 10;
    private const string BackupPrefix = "pingpro-";

    public async Task<IntegrityResult> CheckIntegrityAsync() =>
        File.Exists(paths.DatabasePath)
            ? await CheckFileAsync(paths.DatabasePath)
            : new(true, "Banco local ainda não criado.");

    /// <summary>Copies the live database into the backups folder and keeps only the newest ones.</summary>
    public async Task<string> CreateBackupAsync()
    {
        Directory.CreateDirectory(paths.BackupsDirectory);
        // UTC with milliseconds: names are unique and sort in the order they were made.
        var path = Path.Combine(paths.BackupsDirectory, $"{BackupPrefix}{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}.db");
        await CopyVerifiedAsync(paths.DatabasePath, path);
        foreach (var old in ListBackups().Skip(BackupsKept)) File.Delete(old);
        return path;
    }

    public IReadOnlyList<string> ListBackups() =>
        Directory.Exists(paths.BackupsDirectory)
            ? Directory.GetFiles(paths.BackupsDirectory, BackupPrefix + "*.db").OrderDescending(StringComparer.Ordinal).ToList()
            : [];

    public Task ExportBackupAsync(string destinationPath) => CopyVerifiedAsync(paths.DatabasePath, destinationPath);

    /// <summary>
    /// Replaces the database with a sound backup; the current one is kept beside it, and its path returned.
    /// </summary>
    public async Task<string> RestoreAsync(string backupPath)
    {
        var backup = await CheckFileAsync(backupPath);
        if (!backup.IsHealthy) throw new InvalidDataException("O backup escolhido não pode ser restaurado. " + backup.Message);
        var database = paths.DatabasePath;
        var incoming = database + ".restoring";
        await CopyVerifiedAsync(backupPath, incoming);
        // A plain file copy, because the current database may be the damaged one that VACUUM cannot read.
        var kept = Path.Combine(paths.DataDirectory, $"pingpro.before-restore-{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}.db");
        File.Copy(database, kept);
        if (File.Exists(database + "-wal")) File.Copy(database + "-wal", kept + "-wal");
        // A stale WAL would be replayed onto the restored file.
        File.Delete(database + "-wal");
        File.Delete(database + "-shm");
        File.Move(incoming, database, overwrite: true);

        var factory = new SqliteConnectionFactory(database);
        await new DatabaseMigrator(factory).InitializeAsync();
        // The SMTP password is protected outside the database, so the alerts page must ask for it again.
        await new SqliteSettingsRepository(factory).SetAsync("smtp.requiresPassword", true);
        return kept;
    }

    /// <summary>
    /// VACUUM INTO reads one snapshot, so the copy is consistent even while others write in WAL mode.
    /// </summary>
    private static async Task CopyVerifiedAsync(string sourcePath, string destinationPath)
    {
        File.Delete(destinationPath);
        await using (var connection = await OpenReadOnlyAsync(sourcePath))
        {
            await using var command = connection.CreateCommand();
            command.CommandText = "VACUUM INTO $path";
            command.Parameters.AddWithValue("$path", destinationPath);
            await command.ExecuteNonQueryAsync();
        }
        var copy = await CheckFileAsync(destinationPath);
        if (copy.IsHealthy) return;
        File.Delete(destinationPath);
        throw new InvalidDataException("A cópia do banco falhou na verificação. " + copy.Message);
    }

    private static async Task<IntegrityResult> CheckFileAsync(string path)
    {
        try
        {
            await using var connection = await OpenReadOnlyAsync(path);
            await using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA integrity_check";
            await using var reader = await command.ExecuteReaderAsync();
            var problems = new List<string>();
            while (await reader.ReadAsync()) problems.Add(reader.GetString(0));
            return problems is ["ok"]
                ? new(true, "Banco íntegro.")
                : new(false, "Banco danificado: " + string.Join("; ", problems.Take(3)));
        }
        catch (SqliteException exception)
        {
            // A file that is not SQLite, or a damaged header, fails here rather than in the check's rows.
            return new(false, "Banco danificado: " + exception.Message);
        }
    }

    private static async Task<SqliteConnection> OpenReadOnlyAsync(string path)
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false
        }.ToString());
        await connection.OpenAsync();
        return connection;
    }
}
