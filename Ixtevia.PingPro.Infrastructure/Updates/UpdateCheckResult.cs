namespace Ixtevia.PingPro.Infrastructure.Updates;

/// <summary>Manifest is null when the check was Unavailable.</summary>
public sealed record UpdateCheckResult(UpdateCheckStatus Status, UpdateManifest? Manifest);
