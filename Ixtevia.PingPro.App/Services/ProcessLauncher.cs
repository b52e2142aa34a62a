using System.Diagnostics;

namespace Ixtevia.PingPro.App.Services;

public sealed class ProcessLauncher
{
    /// <summary>
    /// UseShellExecute hands the address to the user's default browser.
    /// </summary>
    public void OpenBrowser(Uri address) =>
        Process.Start(new ProcessStartInfo(address.AbsoluteUri) { UseShellExecute = true })?.Dispose();
}
