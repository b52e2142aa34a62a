/*
 * Checks the semicolon-separated points file: an export followed by an import returns equal points
 * with their ids, missing columns and empty cells fall back to the defaults from
 * MonitoredPoint.Create, and bad rows fail with their line number. The last test feeds an imported
 * file into the SQLite point repository to update a known point and add a new one.
 */
using System.Text;
using Ixtevia.PingPro.Core.Domain;
using Ixtevia.PingPro.Infrastructure.Persistence;
using Ixtevia.PingPro.Infrastructure.Reporting;

namespace Ixtevia.PingPro.Tests.Reporting;

public sealed class PointsCsvTests
{
    [Fact]
    public async Task Export_then_import_gives_back_every_field_and_id()
    {
        using var folder = new TempDirectory();
        var path = Path.Combine(folder.Path, "p.csv");
        // The first point puts a semicolon, quotes, a comma, a newline, accented letters, a
        // decimal and non-default flags through quoting; the second keeps every default and uses a
        // host name as its target.
        MonitoredPoint[] points =
        [
            MonitoredPoint.Create("Loja; \"Centro\"", "10.0.0.1") with
            {
                Address = "Av. São João, 1º", Latitude = -23.5505199, Longitude = -46.6333094, OperatorName = "Telefônica",
                CircuitId = "C1", OperatorPhone = "0800", ContractReference = "K9", Notes = "a\nb",
                IsMonitoringEnabled = false, IsPaused = true, IsCounted = false, AlertsEnabled = false,
                IntervalMs = 1500, TimeoutMs = 900, PayloadSize = 64, HighLatencyMs = 120, PacketLossThresholdPercent = 2.5m
            },
            MonitoredPoint.Create("Depósito", "deposito.invalid")
        ];

        await PointsCsv.ExportAsync(path, points);

        // The exported file starts with the UTF-8 byte order mark.
        Assert.Equal(Encoding.UTF8.Preamble.ToArray(), File.ReadAllBytes(path)[..3]);
        // Record equality compares every field, including the Id and the newline in Notes.
        Assert.Equal(points, await PointsCsv.ImportAsync(path));
    }

    [Fact]
    public async Task Import_fills_defaults_and_refuses_a_bad_row_by_its_line()
    {
        using var folder = new TempDirectory();
        var path = Path.Combine(folder.Path, "p.csv");
        // An empty Id cell gets a new id, and an empty IntervalMs cell takes the default.
        await File.WriteAllTextAsync(path, "Id;Name;Target;IntervalMs\n;A;10.0.0.1;\n");

        var point = Assert.Single(await PointsCsv.ImportAsync(path));
        Assert.NotEqual(Guid.Empty, point.Id);
        // Apart from the generated id, the result equals what Create returns.
        Assert.Equal(MonitoredPoint.Create("A", "10.0.0.1") with { Id = point.Id }, point);

        await File.WriteAllTextAsync(path, "Name;Target\nA;10.0.0.1\nB;\n");
        var missing = await Assert.ThrowsAsync<InvalidDataException>(() => PointsCsv.ImportAsync(path));
        Assert.Equal("Linha 3: nome e destino são obrigatórios.", missing.Message);

        // A comma decimal would otherwise read as a thousands separator.
        await File.WriteAllTextAsync(path, "Name;Target;Latitude\nA;10.0.0.1;-23,55\n");
        var bad = await Assert.ThrowsAsync<InvalidDataException>(() => PointsCsv.ImportAsync(path));
        // The message names the line and the column whose value failed to parse.
        Assert.StartsWith("Linha 2: valor inválido em Latitude", bad.Message);
    }

    [Fact]
    public async Task Imported_file_updates_a_known_point_and_adds_a_new_one_in_storage()
    {
        using var folder = new TempDirectory();
        var factory = new SqliteConnectionFactory(Path.Combine(folder.Path, "pingpro.db"));
        await new DatabaseMigrator(factory).InitializeAsync();
        var points = new SqlitePointRepository(factory);
        var known = MonitoredPoint.Create("Matriz", "10.0.0.1");
        await points.UpsertAsync(known);
        var path = Path.Combine(folder.Path, "p.csv");
        // The first row carries the known point's id and the second has none.
        await File.WriteAllTextAsync(path, $"Id;Name;Target\n{known.Id};Matriz nova;10.0.0.9\n;Filial;10.0.0.2\n");

        // Upserting by id updates the known row and inserts the new point.
        await points.UpsertManyAsync(await PointsCsv.ImportAsync(path));

        var stored = await points.GetAllAsync();
        Assert.Equal(2, stored.Count);
        // Only name and target change; every other field of the known point is kept.
        Assert.Equal(known with { Name = "Matriz nova", Target = "10.0.0.9" }, stored.Single(x => x.Id == known.Id));
        Assert.Contains(stored, x => x.Name == "Filial" && x.Id != known.Id);
    }
}
