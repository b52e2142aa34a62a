using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace Ixtevia.PingPro.Infrastructure.Updates;

/// <summary>
/// Reads the vendor's update manifest and downloads the installer it names, kept only when its
/// SHA-256 matches.
/// </summary>
public sealed class UpdateCheckService : IDisposable
{
    private const string FeedAddress = "https://updates.ixtevia.com.br/pingpro/manifest.json";

    // Missing or null fields fail deserialization, so a partial manifest is Unavailable.
    private static readonly JsonSerializerOptions ManifestOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true
    };

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly Uri _feedAddress;
    private readonly Version _currentVersion;

    public UpdateCheckService(Uri? feedAddress = null, Version? currentVersion = null)
    {
        _feedAddress = feedAddress ?? new Uri(FeedAddress);
        _currentVersion = currentVersion ?? Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"IxteviaPingPro/{_currentVersion}");
    }

    /// <summary>Never throws but for cancellation: any failure is Unavailable.</summary>
    public async Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        UpdateManifest? manifest;
        try
        {
            manifest = await _http.GetFromJsonAsync<UpdateManifest>(_feedAddress, ManifestOptions, cancellationToken);
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            return new(UpdateCheckStatus.Unavailable, null);
        }

        if (manifest is null || !manifest.InstallerUrl.IsAbsoluteUri
            || string.IsNullOrWhiteSpace(manifest.Sha256)
            || !Version.TryParse(manifest.Version, out var offered))
        {
            return new(UpdateCheckStatus.Unavailable, null);
        }

        var newer = Normalize(offered) > Normalize(_currentVersion);
        return new(newer ? UpdateCheckStatus.Available : UpdateCheckStatus.UpToDate, manifest);
    }

    /// <summary>
    /// Downloads beside the chosen path and moves the file there only when its hash matches, so a
    /// failed or tampered download leaves nothing and an existing file is never replaced.
    /// </summary>
    public async Task DownloadVerifiedAsync(UpdateManifest manifest, string path, CancellationToken cancellationToken = default)
    {
        path = Path.GetFullPath(path);
        if (File.Exists(path))
        {
            throw new IOException("O arquivo escolhido já existe e não será substituído.");
        }

        var temporary = $"{path}.{Guid.NewGuid():N}.part";
        try
        {
            string actual;
            using (var response = await _http.GetAsync(manifest.InstallerUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                response.EnsureSuccessStatusCode();
                await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
                await using var target = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true);
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    hash.AppendData(buffer, 0, read);
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                }

                actual = Convert.ToHexString(hash.GetHashAndReset());
            }

            if (!string.Equals(actual, manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("O instalador baixado não confere com o SHA-256 publicado e foi descartado.");
            }

            File.Move(temporary, path, overwrite: false);
        }
        finally
        {
            // After a successful move there is nothing left to delete.
            File.Delete(temporary);
        }
    }

    public void Dispose() => _http.Dispose();

    // "1.2" and "1.2.0.0" name the same release; Version itself orders them apart.
    private static Version Normalize(Version version) =>
        new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
}
