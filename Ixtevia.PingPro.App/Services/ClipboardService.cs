/*
 * Copies text to the system clipboard through the WPF Clipboard class.
 */
using System.Windows;

namespace Ixtevia.PingPro.App.Services;

public sealed class ClipboardService
{
    public void Copy(string text) => Clipboard.SetText(text);
}
