using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Ixtevia.PingPro.Infrastructure.Windows;

/// <summary>
/// The current user's Run entry that starts the program with Windows.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class StartupRegistrationService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "IxteviaPingPro";

    public bool IsEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
            return key?.GetValue(ValueName) is not null;
        }
    }

    /// <summary>
    /// Without a path there is nothing to start, so the entry is removed. "--minimized" is the
    /// argument App.cs reads to start hidden.
    /// </summary>
    public void SetEnabled(bool enabled, string? executablePath, bool minimized)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
        if (enabled && executablePath is not null)
        {
            key.SetValue(ValueName, $"\"{executablePath}\"" + (minimized ? " --minimized" : ""));
        }
        else
        {
            key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
    }
}
