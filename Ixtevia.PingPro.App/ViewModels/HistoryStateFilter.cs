namespace Ixtevia.PingPro.App.ViewModels;

public enum HistoryStateFilter
{
    All,

    Open,

    Closed
}
