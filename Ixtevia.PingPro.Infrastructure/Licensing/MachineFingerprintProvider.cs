using System.Security.Cryptography;
using System.Text;
using Ixtevia.PingPro.Core.Abstractions;

namespace Ixtevia.PingPro.Infrastructure.Licensing;

/// <summary>
/// The installation id that a licence is issued for: made once, then read from the settings.
/// </summary>
public sealed class MachineFingerprintProvider
{
    private const string Key = "installationId";

    public async Task<string> GetInstallationIdAsync(ISettingsRepository settings)
    {
        var stored = await settings.GetAsync<string>(Key);
        if (!string.IsNullOrWhiteSpace(stored)) return stored;
        // The new Guid keeps two machines with the same name apart; the hash keeps the id short
        // enough to read out over the phone, in groups of four.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"{Environment.MachineName}|{Guid.NewGuid()}"));
        var id = string.Join('-', Convert.ToHexString(hash, 0, 10).Chunk(4).Select(group => new string(group)));
        await settings.SetAsync(Key, id);
        return id;
    }
}
