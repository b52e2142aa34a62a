/*
 * Checks the operator report: the text summary groups points under their operator, and one file is
 * written per operator. The Snapshot helper builds an online point at a fixed target with the
 * given operator name.
 */
using Ixtevia.PingPro.Core.Domain;
using Ixtevia.PingPro.Infrastructure.Reporting;

namespace Ixtevia.PingPro.Tests.Reporting;

public sealed class OperatorReportBuilderTests
{
    private static MonitoringSnapshot Snapshot(string name, string operatorName)
    {
        var point = MonitoredPoint.Create(name, "10.0.0.1") with { OperatorName = operatorName };
        return new(point, new PointRuntimeState { PointId = point.Id, Status = PointStatus.Online });
    }

    [Fact]
    public void Summary_groups_points_by_operator_with_their_data()
    {
        var down = Snapshot("Loja A", "Vivo");
        // Gives one point every operator field and offline statistics so that each summary line
        // has a value to print.
        down = new(down.Point with { CircuitId = "VV-1", OperatorPhone = "1058", ContractReference = "CT-7", Address = "Rua A, 1" },
            down.Runtime with
            {
                Status = PointStatus.Offline, Sent = 4, Responded = 3, CurrentRttMs = 20, MinimumRttMs = 10, MaximumRttMs = 30,
                AverageRttMs = 18, OfflineSinceUtc = new DateTimeOffset(new DateTime(2025, 3, 4, 5, 6, 7, DateTimeKind.Local))
            });

        // " vivo " is expected to join the "Vivo" group despite case and spaces, and a blank name
        // falls under "Sem operadora".
        var text = OperatorReportBuilder.BuildSummary([down, Snapshot("Loja C", " "), Snapshot("Loja B", " vivo ")]);

        // Loss is 25% because 3 of 4 probes were answered; the offline time is printed as
        // day/month/year with seconds.
        string[] expected =
        [
            "Operadora: Vivo (2 ponto(s))", "Ponto: Loja A", "Destino: 10.0.0.1", "Status: Offline", "Perda: 25%",
            "RTT atual/mín/máx/média: 20 / 10 / 30 / 18 ms", "Offline desde: 04/03/2025 05:06:07", "Operadora: Vivo",
            "Circuito: VV-1", "Telefone: 1058", "Contrato: CT-7", "Endereço: Rua A, 1",
            // Loja B joins Vivo's group although it came after the point without an operator.
            "Ponto: Loja B", "Status: Online", "Operadora: Sem operadora (1 ponto(s))", "Ponto: Loja C"
        ];
        // Each line is searched for only after the previous match, so the test checks order as
        // well as presence, and a failure names the missing line.
        var at = 0;
        foreach (var line in expected)
        {
            at = text.IndexOf(line, at, StringComparison.Ordinal);
            Assert.True(at >= 0, line);
        }
    }

    [Fact]
    public async Task Reports_are_one_file_per_operator()
    {
        using var folder = new TempDirectory();

        // "Claro/Net" has its slash replaced with an underscore in the file name, and "VIVO" joins
        // the Vivo file.
        var paths = await OperatorReportBuilder.WriteReportsAsync(
            [Snapshot("Loja A", "Vivo"), Snapshot("Loja C", "Claro/Net"), Snapshot("Loja B", "VIVO")], folder.Path);

        // The returned paths are exactly the files created in the folder.
        Assert.Equal(paths.Order(), Directory.GetFiles(folder.Path).Order());
        // Each name less its "yyyyMMdd-HHmmss.txt" stamp.
        Assert.Equal(["Vivo_", "Claro_Net_"], paths.Select(x => Path.GetFileName(x)[..^19]));
        // paths[0] is the Vivo file; it holds Loja B (from "VIVO") but not Claro's point.
        var vivo = await File.ReadAllTextAsync(paths[0]);
        Assert.Contains("Loja B", vivo);
        Assert.DoesNotContain("Loja C", vivo);
    }
}
