namespace Ixtevia.PingPro.App.ViewModels;

/// <summary>
/// Stored by number in the monitoring preferences; Normal is the default.
/// </summary>
public enum RowDensity
{
    Normal = 0,

    Compact = 1,

    Comfortable = 2
}
