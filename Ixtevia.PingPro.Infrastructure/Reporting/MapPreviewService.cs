using System.Net.Http.Headers;

namespace Ixtevia.PingPro.Infrastructure.Reporting;

/// <summary>
/// Loads the OpenStreetMap tile that holds a coordinate, kept under cacheRoot/z/x/y.png so a tile
/// is downloaded once. The template can be replaced, e.g. to serve tiles on this machine.
/// </summary>
public sealed class MapPreviewService(HttpClient http, string cacheRoot, string? tileUrlTemplate = null)
{
    /// <summary>Street level: one tile covers a few hundred metres.</summary>
    private const int Zoom = 16;
    private const int TileSize = 256;
    private readonly string _tileUrlTemplate = tileUrlTemplate ?? "https://tile.openstreetmap.org/{z}/{x}/{y}.png";

    public async Task<MapPreview> LoadAsync(double latitude, double longitude, CancellationToken cancellationToken = default)
    {
        // Web Mercator in tile units: the world is 2^z tiles wide, x grows east and y south; the
        // fraction inside the tile is the pin's place on it.
        var tiles = (double)(1 << Zoom);
        var x = (longitude + 180) / 360 * tiles;
        var radians = latitude * Math.PI / 180;
        var y = (1 - Math.Log(Math.Tan(radians) + 1 / Math.Cos(radians)) / Math.PI) / 2 * tiles;
        var tileX = (int)Math.Floor(x);
        var tileY = (int)Math.Floor(y);
        // Tile numbers are non-negative integers, whose text is the same in every culture.
        var cachePath = Path.Combine(cacheRoot, $"{Zoom}", $"{tileX}", $"{tileY}.png");
        byte[] image;
        if (File.Exists(cachePath))
        {
            image = await File.ReadAllBytesAsync(cachePath, cancellationToken);
        }
        else
        {
            var url = _tileUrlTemplate.Replace("{z}", $"{Zoom}").Replace("{x}", $"{tileX}").Replace("{y}", $"{tileY}");
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // The tile servers' policy refuses clients that do not name themselves. Set on the
            // request, not the client, because the client is shared.
            var assembly = typeof(MapPreviewService).Assembly.GetName();
            request.Headers.UserAgent.Add(new ProductInfoHeaderValue(assembly.Name!, assembly.Version!.ToString()));
            using var response = await http.SendAsync(request, cancellationToken);
            response.EnsureSuccessStatusCode();
            image = await response.Content.ReadAsByteArrayAsync(cancellationToken);
            Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
            await File.WriteAllBytesAsync(cachePath, image, cancellationToken);
        }
        return new MapPreview(image, (x - tileX) * TileSize, (y - tileY) * TileSize);
    }
}
