using System.Text;
using Ixtevia.PingPro.Core.Domain;

namespace Ixtevia.PingPro.Infrastructure.Reporting;

/// <summary>
/// The text sent to link operators about the selected points, grouped by operator the way the
/// monitoring page counts them (trimmed, case-insensitive, blank as "Sem operadora").
/// </summary>
public static class OperatorReportBuilder
{
    public static string BuildSummary(IEnumerable<MonitoringSnapshot> selection) =>
        string.Join(Environment.NewLine, Groups(selection).Select(Describe));

    /// <summary>One UTF-8 text file per operator, named after it and the local time; returns their paths.</summary>
    public static async Task<IReadOnlyList<string>> WriteReportsAsync(IEnumerable<MonitoringSnapshot> selection, string folder)
    {
        Directory.CreateDirectory(folder);
        // One stamp serves the whole call, so its files share it. Two calls in the same second
        // write the same names, and the second call overwrites the first call's files.
        var stamp = $"{DateTime.Now:yyyyMMdd-HHmmss}";
        var paths = new List<string>();
        // A group's key keeps the spelling of its first point, e.g. "abc" and "ABC" both go under
        // "abc".
        foreach (var group in Groups(selection))
        {
            // Invalid file-name characters become '_', e.g. "A/B" gives "A_B".
            var name = string.Join("_", group.Key.Split(Path.GetInvalidFileNameChars()));
            var path = Path.Combine(folder, $"{name}_{stamp}.txt");
            // Encoding.UTF8 writes a byte order mark at the start of the file.
            await File.WriteAllTextAsync(path, Describe(group), Encoding.UTF8);
            paths.Add(path);
        }
        return paths;
    }

    /// <summary>
    /// Each call enumerates the selection again. BuildSummary and WriteReportsAsync each call this
    /// once.
    /// </summary>
    private static IEnumerable<IGrouping<string, MonitoringSnapshot>> Groups(IEnumerable<MonitoringSnapshot> selection) =>
        selection.GroupBy(
            x => string.IsNullOrWhiteSpace(x.Point.OperatorName) ? "Sem operadora" : x.Point.OperatorName.Trim(),
            StringComparer.OrdinalIgnoreCase);

    private static string Describe(IGrouping<string, MonitoringSnapshot> group)
    {
        var text = new StringBuilder().AppendLine($"Operadora: {group.Key} ({group.Count()} ponto(s))");
        foreach (var snapshot in group)
        {
            var (point, runtime) = (snapshot.Point, snapshot.Runtime);
            text.AppendLine()
                .AppendLine($"Ponto: {point.Name}")
                .AppendLine($"Destino: {point.Target}")
                .AppendLine($"Status: {StatusText(snapshot.Status)}")
                .AppendLine($"Perda: {snapshot.LossPercent:0.##}%")
                .AppendLine($"RTT atual/mín/máx/média: {Ms(runtime.CurrentRttMs)} / {Ms(runtime.MinimumRttMs)} / {Ms(runtime.MaximumRttMs)} / {Ms(runtime.AverageRttMs)} ms");
            // The outage start is printed only while the point is Offline. Other statuses leave
            // the line out even when a start is set.
            if (snapshot is { Status: PointStatus.Offline, OfflineSinceUtc: { } since })
                text.AppendLine($"Offline desde: {since.ToLocalTime():dd/MM/yyyy HH:mm:ss}");
            text.AppendLine($"Operadora: {Or(point.OperatorName)}")
                .AppendLine($"Circuito: {Or(point.CircuitId)}")
                .AppendLine($"Telefone: {Or(point.OperatorPhone)}")
                .AppendLine($"Contrato: {Or(point.ContractReference)}")
                .AppendLine($"Endereço: {Or(point.Address)}");
        }
        return text.ToString();
    }

    /// <summary>The labels of the monitoring list, so the text matches what the user sees.</summary>
    private static string StatusText(PointStatus status) => status switch
    {
        PointStatus.Online => "Online", PointStatus.Offline => "Offline", PointStatus.PacketLoss => "Com perda", PointStatus.HighLatency => "Latência alta", PointStatus.Paused => "Pausado", _ => "Aguardando"
    };

    /// <summary>
    /// A null RTT shows as a dash, never as 0.
    /// </summary>
    private static string Ms(long? value) => value?.ToString() ?? "—";

    private static string Or(string value) => string.IsNullOrWhiteSpace(value) ? "—" : value.Trim();
}
