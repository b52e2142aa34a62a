/*
 * Lists the health states a monitored point can report.
 */
namespace Ixtevia.PingPro.Core.Domain;

public enum PointStatus
{
    Unknown = 0,

    Online = 1,

    Offline = 2,

    PacketLoss = 3,

    HighLatency = 4,

    Paused = 5
}
