namespace Ixtevia.PingPro.Infrastructure.Licensing;

/// <summary>Outcome of a licence import; Message is shown to the user as it is.</summary>
public sealed record LicenseVerification(bool IsValid, string Message);
