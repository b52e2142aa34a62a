/*
 * Immutable settings for the details panel's heights and row density, plus a status filter option.
 */
namespace Ixtevia.PingPro.App.ViewModels;

public sealed record class MonitoringPreferences(double DetailsPanelHeight = 340, double LastDetailsPanelHeight = 340, RowDensity Density = RowDensity.Normal);
public sealed record StatusOption(string Label, Ixtevia.PingPro.Core.Domain.PointStatus? Value);
