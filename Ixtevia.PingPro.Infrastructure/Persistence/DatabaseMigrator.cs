namespace Ixtevia.PingPro.Infrastructure.Persistence;

/// <summary>
/// Creates the schema; every statement is idempotent, so it runs at each start.
/// </summary>
public sealed class DatabaseMigrator(SqliteConnectionFactory factory)
{
    // Rows keep their domain records as JSON (enums as numbers); only what is queried has a column.
    // Event times are Unix milliseconds (UTC) so ranges compare as numbers.
    private const string Schema = """
        PRAGMA journal_mode = WAL;
        CREATE TABLE IF NOT EXISTS settings (key TEXT PRIMARY KEY, value TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS points (id TEXT PRIMARY KEY, data TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS events (id TEXT PRIMARY KEY, point_id TEXT NOT NULL,
            down_utc INTEGER NOT NULL, restored_utc INTEGER, data TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS ix_events_down_utc ON events (down_utc);
        CREATE TABLE IF NOT EXISTS runtime (point_id TEXT PRIMARY KEY, data TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS trial (id INTEGER PRIMARY KEY CHECK (id = 1),
            started_utc TEXT NOT NULL, last_checkpoint_utc TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS license (id INTEGER PRIMARY KEY CHECK (id = 1), document TEXT NOT NULL);
        """;

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await factory.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = Schema;
        await command.ExecuteNonQueryAsync(cancellationToken);
    }
}
