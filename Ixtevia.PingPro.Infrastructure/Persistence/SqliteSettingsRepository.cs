using System.Text.Json;
using Ixtevia.PingPro.Core.Abstractions;

namespace Ixtevia.PingPro.Infrastructure.Persistence;

/// <summary>Each setting is one row: its key and the value as JSON.</summary>
public sealed class SqliteSettingsRepository(SqliteConnectionFactory factory) : ISettingsRepository
{
    public async Task<T?> GetAsync<T>(string key, CancellationToken cancellationToken = default)
    {
        await using var connection = await factory.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT value FROM settings WHERE key = $key";
        command.Parameters.AddWithValue("$key", key);
        // A missing key gives default(T), and so does a stored JSON null. That is null for
        // references and zero or false for value types, so neither can be told apart from a stored
        // default.
        return await command.ExecuteScalarAsync(cancellationToken) is string json
            ? JsonSerializer.Deserialize<T>(json)
            : default;
    }

    public async Task SetAsync<T>(string key, T value, CancellationToken cancellationToken = default)
    {
        await using var connection = await factory.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // Writing an existing key replaces its value instead of failing on the key's unique
        // constraint.
        command.CommandText = """
            INSERT INTO settings (key, value) VALUES ($key, $value)
            ON CONFLICT (key) DO UPDATE SET value = excluded.value
            """;
        command.Parameters.AddWithValue("$key", key);
        // The value is stored as JSON, so GetAsync must ask for a type that this JSON reads back
        // into.
        command.Parameters.AddWithValue("$value", JsonSerializer.Serialize(value));
        await command.ExecuteNonQueryAsync(cancellationToken);
    }
}
