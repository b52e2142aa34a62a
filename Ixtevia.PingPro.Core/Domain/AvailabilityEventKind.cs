/*
 * Separates a point going down from its service being restored.
 */
namespace Ixtevia.PingPro.Core.Domain;

public enum AvailabilityEventKind
{
    Down = 0,

    Restored = 1
}
