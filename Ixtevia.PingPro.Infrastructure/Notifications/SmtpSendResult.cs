namespace Ixtevia.PingPro.Infrastructure.Notifications;

/// <summary>Outcome of the last send attempt, shown on the alerts page.</summary>
public sealed record SmtpSendResult(DateTimeOffset AtUtc, bool Success, string Message);
