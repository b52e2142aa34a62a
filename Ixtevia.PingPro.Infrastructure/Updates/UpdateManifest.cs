namespace Ixtevia.PingPro.Infrastructure.Updates;

/// <summary>
/// What the update feed announces; Sha256 is the installer's hash in hex, checked before the
/// installer is kept.
/// </summary>
public sealed record UpdateManifest(string Version, IReadOnlyList<string> ReleaseNotes, Uri InstallerUrl, string Sha256);
