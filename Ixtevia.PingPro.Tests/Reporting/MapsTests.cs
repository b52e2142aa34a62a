/*
 * Checks that map links are built from coordinates or the address, and that map tile previews are
 * fetched once and then cached. The link test runs under a comma-decimal culture and restores the
 * previous culture afterwards. The preview test serves one fake tile from an HttpListener on a
 * free loopback port and then stops the listener, so the second load can only succeed from the
 * cache folder.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using Ixtevia.PingPro.Core.Domain;
using Ixtevia.PingPro.Infrastructure.Reporting;

namespace Ixtevia.PingPro.Tests.Reporting;

public sealed class MapsTests
{
    [Fact]
    public void Link_uses_both_coordinates_else_the_address()
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("pt-BR"); // its comma decimals must not reach the link
        try
        {
            // Only latitude is set, so the first link falls back to the percent-encoded address.
            var point = MonitoredPoint.Create("Loja", "10.0.0.1") with { Address = "Av. São João, 100", Latitude = -23.5505199 };

            Assert.Equal("https://www.google.com/maps/search/?api=1&query=Av.%20S%C3%A3o%20Jo%C3%A3o%2C%20100",
                GoogleMapsLinkBuilder.Build(point).AbsoluteUri);
            // With both coordinates present the query uses six decimals with a dot: -23.5505199
            // becomes -23.550520.
            Assert.Equal("https://www.google.com/maps/search/?api=1&query=-23.550520,-46.633309",
                GoogleMapsLinkBuilder.Build(point with { Longitude = -46.6333094 }).AbsoluteUri);
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public async Task Preview_downloads_the_tile_once_then_reads_the_cache()
    {
        using var cache = new TempDirectory();
        // Binding to port 0 picks a free port; the probe is stopped so HttpListener can take that
        // port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start(); // a free port
        var prefix = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        byte[] tile = [137, 80, 78, 71];
        // Answers exactly one request and reports the requested path and user agent.
        var served = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            await context.Response.OutputStream.WriteAsync(tile);
            context.Response.Close();
            return (context.Request.Url!.AbsolutePath, context.Request.UserAgent);
        });
        // Zoom 16 has 65536 tiles a side: half a tile east of Greenwich, and by Web Mercator's
        // inverse a quarter of the way down row 32767.
        var longitude = 360.0 / 65536 / 2;
        // The tile column is 32768.5 and the row 32767.25, so the tile is /16/32768/32767 and,
        // with the 256-pixel tile implied by the expected values, the pin lands at 0.5×256 = 128
        // and 0.25×256 = 64.
        var latitude = Math.Atan(Math.Sinh(Math.PI * (1 - 2 * 32767.25 / 65536))) * 180 / Math.PI;
        using var http = new HttpClient();
        var service = new MapPreviewService(http, cache.Path, prefix + "{z}/{x}/{y}.png");

        var first = await service.LoadAsync(latitude, longitude);
        var (path, userAgent) = await served;
        listener.Stop();
        // The listener is stopped, so this result has to come from the cache.
        var second = await service.LoadAsync(latitude, longitude);

        Assert.Equal("/16/32768/32767.png", path);
        // The request has to carry a non-blank User-Agent.
        Assert.False(string.IsNullOrWhiteSpace(userAgent));
        Assert.Equal([tile, tile], [first.Image, second.Image]);
        Assert.Equal((128, 64), (Math.Round(first.PinX, 6), Math.Round(first.PinY, 6)));
    }
}
