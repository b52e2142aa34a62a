using System.Globalization;
using System.Text.Json;
using Ixtevia.PingPro.Infrastructure.Persistence;

namespace Ixtevia.PingPro.Infrastructure.Licensing;

/// <summary>When the trial started and when the program was last used.</summary>
public sealed record TrialState(DateTimeOffset StartedUtc, DateTimeOffset LastCheckpointUtc);

/// <summary>
/// Keeps the trial state in the database row and in the trial file, and reads the legacy file of
/// earlier versions too. Loading merges every copy (earliest start, latest checkpoint), so removing
/// one copy neither starts a new trial nor forgets a checkpoint.
/// </summary>
public sealed class TrialStateStore(SqliteConnectionFactory factory, string trialFilePath, string legacyFilePath)
{
    /// <summary>Null when no copy exists: the first start of this installation.</summary>
    public async Task<TrialState?> LoadAsync()
    {
        TrialState?[] copies = [await ReadRowAsync(), await ReadFileAsync(trialFilePath), await ReadFileAsync(legacyFilePath)];
        var found = copies.OfType<TrialState>().ToList();
        return found.Count == 0 ? null : new(found.Min(s => s.StartedUtc), found.Max(s => s.LastCheckpointUtc));
    }

    /// <summary>Writes the database row and the trial file; the legacy file is only read.</summary>
    public async Task SaveAsync(TrialState state)
    {
        await using (var connection = await factory.OpenAsync())
        await using (var command = connection.CreateCommand())
        {
            command.CommandText = """
                INSERT INTO trial (id, started_utc, last_checkpoint_utc) VALUES (1, $started, $checkpoint)
                ON CONFLICT (id) DO UPDATE SET started_utc = excluded.started_utc,
                    last_checkpoint_utc = excluded.last_checkpoint_utc
                """;
            command.Parameters.AddWithValue("$started", state.StartedUtc.ToString("O", CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("$checkpoint", state.LastCheckpointUtc.ToString("O", CultureInfo.InvariantCulture));
            await command.ExecuteNonQueryAsync();
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(trialFilePath))!);
        await File.WriteAllTextAsync(trialFilePath, JsonSerializer.Serialize(state));
    }

    private async Task<TrialState?> ReadRowAsync()
    {
        await using var connection = await factory.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT started_utc, last_checkpoint_utc FROM trial WHERE id = 1";
        await using var reader = await command.ExecuteReaderAsync();
        return await reader.ReadAsync()
            ? new(ParseUtc(reader.GetString(0)), ParseUtc(reader.GetString(1)))
            : null;
    }

    private static async Task<TrialState?> ReadFileAsync(string path)
    {
        if (!File.Exists(path)) return null;
        // A damaged file counts as absent; the other copies still hold the start.
        try { return JsonSerializer.Deserialize<TrialState>(await File.ReadAllTextAsync(path)); }
        catch (JsonException) { return null; }
    }

    private static DateTimeOffset ParseUtc(string text) =>
        DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
}
