using System.Security.Cryptography;
using System.Text.Json;
using Ixtevia.PingPro.Core.Abstractions;
using Ixtevia.PingPro.Infrastructure.Persistence;

namespace Ixtevia.PingPro.Infrastructure.Licensing;

/// <summary>
/// Allows monitoring while a valid licence is installed or during the 7-day trial from the first
/// start. A licence file is JSON <c>{ "payload": "...", "signature": "..." }</c>: <c>payload</c> is
/// the base64 of UTF-8 JSON <c>{ "installationId": "...", "customer": "...", "expiresUtc": "..." }</c>
/// (<c>expiresUtc</c> optional, ISO 8601), and <c>signature</c> is the base64 of the RSA PKCS#1 v1.5
/// SHA-256 signature of the payload bytes, made with the vendor's private key. Only the embedded
/// public key verifies it.
/// </summary>
public sealed class LicenseService : ILicenseGate
{
    private static readonly TimeSpan TrialLength = TimeSpan.FromDays(7);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly LicenseVerification Malformed = new(false, "Arquivo de licença inválido ou corrompido.");

    private readonly SqliteConnectionFactory _factory;
    private readonly TrialStateStore _trialStore;
    private readonly IClock _clock;
    private readonly string _publicKeyPem;
    private readonly Lock _refreshLock = new();
    private readonly SemaphoreSlim _checkpointWrites = new(1, 1);
    private TrialState _trial;
    private LicensePayload? _license;
    private volatile GateStatus _status = null!;

    private LicenseService(SqliteConnectionFactory factory, TrialStateStore trialStore, IClock clock,
        string installationId, string publicKeyPem, TrialState trial)
    {
        _factory = factory;
        _trialStore = trialStore;
        _clock = clock;
        InstallationId = installationId;
        _publicKeyPem = publicKeyPem;
        _trial = trial;
    }

    public string InstallationId { get; }
    public bool CanMonitor => _status.CanMonitor;
    public int? TrialDaysRemaining => _status.TrialDaysRemaining;
    public string StatusText => _status.StatusText;

    public static async Task<LicenseService> CreateAsync(SqliteConnectionFactory factory, TrialStateStore trialStore,
        IClock clock, string installationId, string publicKeyPem)
    {
        var now = clock.UtcNow;
        // Saving the merged state at once restores any copy that was removed.
        var trial = await trialStore.LoadAsync() ?? new(now, now);
        await trialStore.SaveAsync(trial);
        var service = new LicenseService(factory, trialStore, clock, installationId, publicKeyPem, trial);
        // A stored licence is verified again, so editing the database row does not pass the check.
        if (await service.ReadStoredAsync() is { } document) service._license = service.Verify(document).Payload;
        service.Refresh();
        return service;
    }

    public async Task<LicenseVerification> ImportAsync(string json)
    {
        var (result, payload) = Verify(json);
        if (payload is null) return result;
        await using (var connection = await _factory.OpenAsync())
        await using (var command = connection.CreateCommand())
        {
            command.CommandText = """
                INSERT INTO license (id, document) VALUES (1, $document)
                ON CONFLICT (id) DO UPDATE SET document = excluded.document
                """;
            command.Parameters.AddWithValue("$document", json);
            await command.ExecuteNonQueryAsync();
        }
        // Takes effect only once stored, so a failed write changes nothing.
        _license = payload;
        Refresh();
        return result;
    }

    /// <summary>Records now as the last use; the checkpoint never moves backwards.</summary>
    public async Task CheckpointAsync()
    {
        // Start, ticks and exit may overlap; one writer at a time keeps the trial file whole.
        await _checkpointWrites.WaitAsync();
        try
        {
            var now = _clock.UtcNow;
            var trial = now > _trial.LastCheckpointUtc ? _trial with { LastCheckpointUtc = now } : _trial;
            await _trialStore.SaveAsync(trial);
            _trial = trial;
        }
        finally { _checkpointWrites.Release(); }
        Refresh();
    }

    /// <summary>Recomputes the state from the clock, so it follows time without a restart.</summary>
    public void Refresh()
    {
        // Serialised so that a refresh started before an import cannot overwrite a later one.
        lock (_refreshLock)
        {
            var now = _clock.UtcNow;
            var license = _license;
            var left = _trial.StartedUtc + TrialLength - now;
            _status = license is not null && (license.ExpiresUtc is null || now < license.ExpiresUtc)
                ? new(true, null, $"Licenciado para {license.Customer}.")
                : now < _trial.LastCheckpointUtc
                    ? new(false, 0, "O relógio do sistema foi atrasado para antes do último uso registrado. " +
                        "Corrija a data e a hora ou importe uma licença.")
                    : left > TimeSpan.Zero
                        ? TrialStatus((int)Math.Ceiling(left.TotalDays))
                        : new(false, 0, "Período de avaliação encerrado. Importe uma licença para continuar monitorando.");
        }
    }

    private static GateStatus TrialStatus(int days) =>
        new(true, days, $"Avaliação: {days} {(days == 1 ? "dia restante" : "dias restantes")}.");

    private (LicenseVerification Result, LicensePayload? Payload) Verify(string json)
    {
        byte[] payload, signature;
        try
        {
            var document = JsonSerializer.Deserialize<LicenseDocument>(json, Json);
            payload = Convert.FromBase64String(document?.Payload ?? "");
            signature = Convert.FromBase64String(document?.Signature ?? "");
        }
        catch (Exception error) when (error is JsonException or FormatException) { return (Malformed, null); }
        if (payload.Length == 0 || signature.Length == 0) return (Malformed, null);

        using var rsa = RSA.Create();
        rsa.ImportFromPem(_publicKeyPem);
        if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            return (new(false, "A assinatura da licença não confere. Use o arquivo recebido do fornecedor, sem alterações."), null);

        LicensePayload? content;
        try { content = JsonSerializer.Deserialize<LicensePayload>(payload, Json); }
        catch (JsonException) { return (Malformed, null); }
        if (string.IsNullOrWhiteSpace(content?.InstallationId) || string.IsNullOrWhiteSpace(content.Customer))
            return (Malformed, null);
        if (content.InstallationId != InstallationId)
            return (new(false, "Esta licença foi emitida para outra instalação. Envie o ID desta instalação ao fornecedor."), null);
        if (content.ExpiresUtc <= _clock.UtcNow)
            return (new(false, $"Esta licença expirou em {content.ExpiresUtc:dd/MM/yyyy}."), null);
        return (new(true, $"Licença importada: licenciado para {content.Customer}."), content);
    }

    private async Task<string?> ReadStoredAsync()
    {
        await using var connection = await _factory.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT document FROM license WHERE id = 1";
        return await command.ExecuteScalarAsync() as string;
    }

    private sealed record GateStatus(bool CanMonitor, int? TrialDaysRemaining, string StatusText);

    private sealed record LicenseDocument(string? Payload, string? Signature);

    private sealed record LicensePayload(string? InstallationId, string? Customer, DateTimeOffset? ExpiresUtc);
}
