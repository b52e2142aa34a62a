using System.Text.Json;
using Ixtevia.PingPro.Core.Abstractions;
using Ixtevia.PingPro.Core.Domain;
using Microsoft.Data.Sqlite;

namespace Ixtevia.PingPro.Infrastructure.Persistence;

/// <summary>
/// The outage history: one row per outage, its times as Unix milliseconds for range queries.
/// </summary>
public sealed class SqliteEventRepository(SqliteConnectionFactory factory) : IEventRepository
{
    /// <summary>
    /// An outage arrives open and again restored under the same Id; the second replaces the first.
    /// </summary>
    public async Task AppendAsync(AvailabilityEvent entry, CancellationToken cancellationToken = default)
    {
        await using var connection = await factory.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO events (id, point_id, down_utc, restored_utc, data)
            VALUES ($id, $pointId, $down, $restored, $data)
            ON CONFLICT (id) DO UPDATE SET point_id = excluded.point_id, down_utc = excluded.down_utc,
                restored_utc = excluded.restored_utc, data = excluded.data
            """;
        command.Parameters.AddWithValue("$id", entry.Id.ToString());
        command.Parameters.AddWithValue("$pointId", entry.PointId.ToString());
        command.Parameters.AddWithValue("$down", entry.DownAtUtc.ToUnixTimeMilliseconds());
        command.Parameters.AddWithValue("$restored", (object?)entry.RestoredAtUtc?.ToUnixTimeMilliseconds() ?? DBNull.Value);
        command.Parameters.AddWithValue("$data", JsonSerializer.Serialize(entry));
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>Outages that went down in [fromUtc, toUtc), oldest first.</summary>
    public async Task<IReadOnlyList<AvailabilityEvent>> QueryAsync(DateTimeOffset fromUtc, DateTimeOffset toUtc,
        Guid? pointId = null, CancellationToken cancellationToken = default)
    {
        await using var connection = await factory.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT data FROM events
            WHERE down_utc >= $from AND down_utc < $to AND ($pointId IS NULL OR point_id = $pointId)
            ORDER BY down_utc
            """;
        command.Parameters.AddWithValue("$from", fromUtc.ToUnixTimeMilliseconds());
        command.Parameters.AddWithValue("$to", toUtc.ToUnixTimeMilliseconds());
        command.Parameters.AddWithValue("$pointId", (object?)pointId?.ToString() ?? DBNull.Value);
        return await SqliteConnectionFactory.ReadJsonAsync<AvailabilityEvent>(command, cancellationToken);
    }

    /// <summary>
    /// Deletes closed outages restored before the cutoff; open ones stay whatever their age, as the
    /// retention notice promises ("encerrados há mais de N dias").
    /// </summary>
    public Task DeleteOlderThanAsync(DateTimeOffset cutoffUtc, CancellationToken cancellationToken = default) =>
        ExecuteAsync("DELETE FROM events WHERE restored_utc IS NOT NULL AND restored_utc < $cutoff",
            cancellationToken, ("$cutoff", cutoffUtc.ToUnixTimeMilliseconds()));

    public async Task<DateTimeOffset?> GetOldestTimestampAsync(CancellationToken cancellationToken = default) =>
        await ScalarAsync("SELECT MIN(down_utc) FROM events", cancellationToken) is long oldest
            ? DateTimeOffset.FromUnixTimeMilliseconds(oldest)
            : null;

    public Task ClearAsync(CancellationToken cancellationToken = default) =>
        ExecuteAsync("DELETE FROM events", cancellationToken);

    public async Task<long> CountAsync(CancellationToken cancellationToken = default) =>
        (long)(await ScalarAsync("SELECT COUNT(*) FROM events", cancellationToken))!;

    private async Task<object?> ScalarAsync(string sql, CancellationToken cancellationToken)
    {
        await using var connection = await factory.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        return await command.ExecuteScalarAsync(cancellationToken);
    }

    private async Task ExecuteAsync(string sql, CancellationToken cancellationToken, params (string Name, object Value)[] parameters)
    {
        await using var connection = await factory.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }
}
