using System.Text.Json;
using Ixtevia.PingPro.Core.Domain;
using Microsoft.Data.Sqlite;

namespace Ixtevia.PingPro.Infrastructure.Persistence;

/// <summary>
/// The coordinator's checkpoints, one row per point, so counters and open outages survive a restart.
/// </summary>
public sealed class SqliteRuntimeRepository(SqliteConnectionFactory factory)
{
    public async Task<IReadOnlyList<MonitoringCheckpoint>> LoadAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await factory.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT data FROM runtime";
        return await SqliteConnectionFactory.ReadJsonAsync<MonitoringCheckpoint>(command, cancellationToken);
    }

    /// <summary>
    /// Replaces the stored set in one transaction, so removed points leave no row and a failed
    /// save keeps the previous set.
    /// </summary>
    public async Task SaveAsync(IReadOnlyList<MonitoringCheckpoint> checkpoints, CancellationToken cancellationToken = default)
    {
        await using var connection = await factory.OpenAsync(cancellationToken);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "DELETE FROM runtime";
        await command.ExecuteNonQueryAsync(cancellationToken);
        command.CommandText = "INSERT INTO runtime (point_id, data) VALUES ($pointId, $data)";
        var pointId = command.Parameters.Add("$pointId", SqliteType.Text);
        var data = command.Parameters.Add("$data", SqliteType.Text);
        foreach (var checkpoint in checkpoints)
        {
            pointId.Value = checkpoint.Runtime.PointId.ToString();
            data.Value = JsonSerializer.Serialize(checkpoint);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        await transaction.CommitAsync(cancellationToken);
    }
}
