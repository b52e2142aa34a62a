/*
 * Holds the user's theme, startup and tray choices, plus the default probe interval and timeout.
 * Properties are init-only and have defaults, and Validate checks the ranges before the values are
 * saved.
 */
namespace Ixtevia.PingPro.Core.Domain;

public sealed record ApplicationPreferences
{
  public ThemePreference Theme { get; init; } = ThemePreference.Light;
  public bool AutoStartMonitoring { get; init; } = true;
  public bool StartWithWindows { get; init; } = false;
  public bool StartMinimized { get; init; } = false;
  public bool CloseToTray { get; init; } = true;
  public bool UpdateChecksEnabled { get; init; } = true;
  public int DefaultIntervalMs { get; init; } = 5_000;
  public int DefaultTimeoutMs { get; init; } = 2_000;
  /// <summary>Fronteira: 250ms–1h evita loops acidentais de rede.</summary>
  /// <exception cref="ArgumentException">Valores/enums inválidos antes de persistir.</exception>
  public void Validate()
  {
    // Both bounds are inclusive. A 250 ms interval or a 100 ms timeout passes, and 249 ms fails.
    // The defaults of 5,000 and 2,000 both fall inside the ranges.
    if (!Enum.IsDefined(Theme) || DefaultIntervalMs is < 250 or > 3_600_000 || DefaultTimeoutMs is < 100 or > 60_000)
      throw new ArgumentException("Intervalo: 250 a 3600000 ms; timeout: 100 a 60000 ms. Selecione um tema válido.");
  }
}
