/*
 * Exposes licensing state: whether monitoring is allowed, plus values for display.
 */
namespace Ixtevia.PingPro.Core.Abstractions;

public interface ILicenseGate
{
    bool CanMonitor { get; }

    string InstallationId { get; }

    int? TrialDaysRemaining { get; }

    string StatusText { get; }
}
