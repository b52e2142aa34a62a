using System.Globalization;
using System.Numerics;
using CsvHelper;
using Ixtevia.PingPro.Core.Domain;

namespace Ixtevia.PingPro.Infrastructure.Reporting;

/// <summary>
/// Points as a ';'-separated CSV, one column per MonitoredPoint property, numbers in invariant
/// form so a file reads the same on any machine.
/// </summary>
public static class PointsCsv
{
    private static readonly string[] Columns =
    [
        "Id", "Name", "Target", "Address", "Latitude", "Longitude", "OperatorName", "CircuitId", "OperatorPhone",
        "ContractReference", "Notes", "IsMonitoringEnabled", "IsPaused", "IsCounted", "AlertsEnabled", "IntervalMs",
        "TimeoutMs", "PayloadSize", "HighLatencyMs", "PacketLossThresholdPercent"
    ];

    public static async Task ExportAsync(string path, IEnumerable<MonitoredPoint> points)
    {
        // The byte order mark makes Excel read the file as UTF-8, so accents survive.
        await using var csv = CsvWriter.ToFile(path, new CsvWriterOptions { Separator = ';', WriteByteOrderMark = true });
        csv.WriteHeader(Columns);
        foreach (var p in points)
        {
            object?[] values =
            [
                p.Id, p.Name, p.Target, p.Address, p.Latitude, p.Longitude, p.OperatorName, p.CircuitId, p.OperatorPhone,
                p.ContractReference, p.Notes, p.IsMonitoringEnabled, p.IsPaused, p.IsCounted, p.AlertsEnabled, p.IntervalMs,
                p.TimeoutMs, p.PayloadSize, p.HighLatencyMs, p.PacketLossThresholdPercent
            ];
            // Numbers in invariant form (the writer's default); a null coordinate is an empty cell.
            foreach (var value in values) csv.WriteField(value);
            await csv.EndRecordAsync();
        }
    }

    /// <summary>
    /// Reads every row or none: the first bad row throws InvalidDataException naming its line
    /// (the header is line 1). An empty Id makes a new point; other empty cells keep the defaults.
    /// </summary>
    public static async Task<IReadOnlyList<MonitoredPoint>> ImportAsync(string path)
    {
        await using var csv = CsvReader.FromFile(path, new CsvReaderOptions { Separator = ';', TrackLineNumbers = true });
        var points = new List<MonitoredPoint>();
        while (await csv.ReadAsync())
        {
            var line = csv.LineNumber;
            // A column the file lacks reads as empty, so a file with only some columns takes the defaults.
            string Text(string column) => csv.TryGetFieldIndex(column, out var index) ? csv.GetString(index) : string.Empty;
            T Value<T>(string column, T fallback, Func<string, T> parse)
            {
                var text = Text(column);
                if (text.Length == 0) return fallback;
                try { return parse(text); }
                catch (Exception exception) when (exception is FormatException or OverflowException)
                {
                    throw new InvalidDataException($"Linha {line}: valor inválido em {column}: \"{text}\".", exception);
                }
            }
            if (string.IsNullOrWhiteSpace(Text("Name")) || string.IsNullOrWhiteSpace(Text("Target")))
                throw new InvalidDataException($"Linha {line}: nome e destino são obrigatórios.");
            // Create supplies the record's defaults, a fresh Id among them.
            var point = MonitoredPoint.Create(Text("Name"), Text("Target"));
            points.Add(point with
            {
                Id = Value("Id", point.Id, Guid.Parse),
                Address = Text("Address"),
                Latitude = Value<double?>("Latitude", null, text => Number<double>(text)),
                Longitude = Value<double?>("Longitude", null, text => Number<double>(text)),
                OperatorName = Text("OperatorName"),
                CircuitId = Text("CircuitId"),
                OperatorPhone = Text("OperatorPhone"),
                ContractReference = Text("ContractReference"),
                Notes = Text("Notes"),
                IsMonitoringEnabled = Value("IsMonitoringEnabled", point.IsMonitoringEnabled, bool.Parse),
                IsPaused = Value("IsPaused", point.IsPaused, bool.Parse),
                IsCounted = Value("IsCounted", point.IsCounted, bool.Parse),
                AlertsEnabled = Value("AlertsEnabled", point.AlertsEnabled, bool.Parse),
                IntervalMs = Value("IntervalMs", point.IntervalMs, Number<int>),
                TimeoutMs = Value("TimeoutMs", point.TimeoutMs, Number<int>),
                PayloadSize = Value("PayloadSize", point.PayloadSize, Number<int>),
                HighLatencyMs = Value("HighLatencyMs", point.HighLatencyMs, Number<int>),
                PacketLossThresholdPercent = Value("PacketLossThresholdPercent", point.PacketLossThresholdPercent, Number<decimal>)
            });
        }
        return points;
    }

    /// <summary>
    /// Float style without thousands, so a comma decimal such as "-23,55" is refused rather than
    /// read as -2355.
    /// </summary>
    private static T Number<T>(string text) where T : INumber<T> =>
        T.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
}
