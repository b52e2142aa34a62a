namespace Ixtevia.PingPro.Infrastructure.Updates;

public enum UpdateCheckStatus
{
    UpToDate,

    Available,

    /// <summary>The feed did not answer or its manifest could not be read.</summary>
    Unavailable
}
