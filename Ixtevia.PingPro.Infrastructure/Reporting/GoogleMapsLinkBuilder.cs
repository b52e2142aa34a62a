using Ixtevia.PingPro.Core.Domain;

namespace Ixtevia.PingPro.Infrastructure.Reporting;

/// <summary>A Google Maps search link for a point, opened in the browser.</summary>
public static class GoogleMapsLinkBuilder
{
    /// <summary>
    /// Both coordinates win over the address, written invariant like CoordinatesText so '.' stays
    /// the decimal mark; e.g. query=-23.550520,-46.633308. Otherwise the address, URL-escaped.
    /// </summary>
    public static Uri Build(MonitoredPoint point)
    {
        var query = point is { Latitude: { } latitude, Longitude: { } longitude }
            ? FormattableString.Invariant($"{latitude:F6},{longitude:F6}")
            : Uri.EscapeDataString(point.Address.Trim());
        return new Uri("https://www.google.com/maps/search/?api=1&query=" + query);
    }
}
