/*
 * Tests the update check and the verified installer download against a local HttpListener. The
 * constructor binds a free loopback port, starts the listener and leaves ServeAsync answering
 * requests in the background: /setup.exe always returns the fake installer bytes, and any other
 * path returns _manifest, or 404 when it is null. Each test sets _manifest before calling the
 * service, which is built for current version 1.2.0. Dispose closes the listener, which ends the
 * serving loop, and then removes the temporary folder.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Ixtevia.PingPro.Infrastructure.Updates;

namespace Ixtevia.PingPro.Tests.Updates;

public sealed class UpdateCheckServiceTests : IDisposable
{
    private static readonly byte[] Installer = "MZ instalador de teste"u8.ToArray();
    /// <summary>
    /// Lowercase hex SHA-256 of the fake installer, so a manifest carrying it matches the served
    /// bytes.
    /// </summary>
    private static readonly string InstallerHash = Convert.ToHexStringLower(SHA256.HashData(Installer));
    private readonly HttpListener _listener = new();
    private readonly TempDirectory _temp = new();
    private readonly string _root;
    private string? _manifest; // null answers 404

    public UpdateCheckServiceTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _root = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(_root);
        _listener.Start();
        // Started without awaiting; the loop runs until the listener is closed.
        _ = ServeAsync();
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            // Once Dispose closes the listener, GetContextAsync throws and the loop ends.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; } // listener closed
            // Every path except /setup.exe, including manifest.json, gets the manifest.
            var body = context.Request.Url!.AbsolutePath == "/setup.exe" ? Installer
                : _manifest is null ? null : Encoding.UTF8.GetBytes(_manifest);
            context.Response.StatusCode = body is null ? 404 : 200;
            if (body is not null) await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    private UpdateCheckService Service() => new(new Uri(_root + "manifest.json"), new Version(1, 2, 0));

    /// <summary>
    /// The "Version" key differs in case from the others, and the first test still expects
    /// Available.
    /// </summary>
    private string Manifest(string version, string sha256) =>
        $$"""{"Version":"{{version}}","releaseNotes":["Correções"],"installerUrl":"{{_root}}setup.exe","sha256":"{{sha256}}"}""";

    [Fact]
    public async Task NewerVersionIsAvailableAndItsInstallerIsKept()
    {
        _manifest = Manifest("1.3.0", InstallerHash);
        using var service = Service();
        var result = await service.CheckAsync();
        Assert.Equal(UpdateCheckStatus.Available, result.Status);
        Assert.Equal(["Correções"], result.Manifest!.ReleaseNotes);

        var path = Path.Combine(_temp.Path, "setup.exe");
        await service.DownloadVerifiedAsync(result.Manifest, path);
        Assert.Equal(Installer, File.ReadAllBytes(path));
    }

    [Fact]
    public async Task SameVersionWithMorePartsIsUpToDate()
    {
        _manifest = Manifest("1.2.0.0", InstallerHash);
        using var service = Service();
        Assert.Equal(UpdateCheckStatus.UpToDate, (await service.CheckAsync()).Status);
    }

    [Fact]
    public async Task HttpErrorMissingFieldAndBadVersionAreUnavailable()
    {
        using var service = Service();
        // Covers a 404, a manifest without installerUrl and sha256, and a version that does not
        // parse.
        foreach (var manifest in new[] { null, """{"version":"1.3.0","releaseNotes":[]}""", Manifest("nova", InstallerHash) })
        {
            _manifest = manifest;
            Assert.Equal(new UpdateCheckResult(UpdateCheckStatus.Unavailable, null), await service.CheckAsync());
        }
    }

    [Fact]
    public async Task MismatchingInstallerLeavesNoFile()
    {
        using var service = Service();
        // The hash differs from the installer's, so verification has to reject the download.
        var manifest = new UpdateManifest("1.3.0", [], new Uri(_root + "setup.exe"), new string('0', 64));
        await Assert.ThrowsAsync<InvalidDataException>(
            () => service.DownloadVerifiedAsync(manifest, Path.Combine(_temp.Path, "setup.exe")));
        // Neither the target file nor any partial or temporary file is left behind.
        Assert.Empty(Directory.EnumerateFileSystemEntries(_temp.Path));
    }

    [Fact]
    public async Task ExistingFileStaysUntouched()
    {
        using var service = Service();
        var path = Path.Combine(_temp.Path, "setup.exe");
        File.WriteAllText(path, "anterior");
        var manifest = new UpdateManifest("1.3.0", [], new Uri(_root + "setup.exe"), InstallerHash);
        // An existing target is not overwritten; the download throws IOException and the old
        // content survives.
        await Assert.ThrowsAsync<IOException>(() => service.DownloadVerifiedAsync(manifest, path));
        Assert.Equal("anterior", File.ReadAllText(path));
    }

    public void Dispose()
    {
        // Closing the listener first stops ServeAsync before the folder is deleted.
        _listener.Close();
        _temp.Dispose();
    }
}
