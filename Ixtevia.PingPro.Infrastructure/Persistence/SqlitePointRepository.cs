using System.Text.Json;
using Ixtevia.PingPro.Core.Abstractions;
using Ixtevia.PingPro.Core.Domain;
using Microsoft.Data.Sqlite;

namespace Ixtevia.PingPro.Infrastructure.Persistence;

/// <summary>Points as JSON rows keyed by their Id.</summary>
public sealed class SqlitePointRepository(SqliteConnectionFactory factory) : IPointRepository
{
    /// <summary>
    /// Points come back as the JSON stored in each row's data column.
    /// </summary>
    public async Task<IReadOnlyList<MonitoredPoint>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await factory.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // The upsert keeps each row's rowid, so points come back in the order they were added.
        command.CommandText = "SELECT data FROM points ORDER BY rowid";
        return await SqliteConnectionFactory.ReadJsonAsync<MonitoredPoint>(command, cancellationToken);
    }

    /// <summary>
    /// A single point goes through the same statement and transaction as a batch, so both paths
    /// store a row the same way.
    /// </summary>
    public Task UpsertAsync(MonitoredPoint point, CancellationToken cancellationToken = default) =>
        UpsertManyAsync([point], cancellationToken);

    /// <summary>One transaction, so an import is stored whole or not at all.</summary>
    public async Task UpsertManyAsync(IEnumerable<MonitoredPoint> points, CancellationToken cancellationToken = default)
    {
        await using var connection = await factory.OpenAsync(cancellationToken);
        // The cast gives the typed transaction that SqliteCommand.Transaction takes.
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO points (id, data) VALUES ($id, $data)
            ON CONFLICT (id) DO UPDATE SET data = excluded.data
            """;
        // The parameters are added once and only their values change per point, so one statement
        // serves every row.
        var id = command.Parameters.Add("$id", SqliteType.Text);
        var data = command.Parameters.Add("$data", SqliteType.Text);
        // Within one call, a later point with the same Id overwrites the earlier one. An empty
        // sequence commits an empty transaction.
        foreach (var point in points)
        {
            id.Value = point.Id.ToString();
            data.Value = JsonSerializer.Serialize(point);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        // If an insert or cancellation throws first, disposal without a commit rolls back every
        // row of this call.
        await transaction.CommitAsync(cancellationToken);
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var connection = await factory.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // An Id with no row deletes nothing and does not throw.
        command.CommandText = "DELETE FROM points WHERE id = $id";
        command.Parameters.AddWithValue("$id", id.ToString());
        await command.ExecuteNonQueryAsync(cancellationToken);
    }
}
