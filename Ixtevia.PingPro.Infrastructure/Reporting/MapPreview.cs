namespace Ixtevia.PingPro.Infrastructure.Reporting;

/// <summary>One 256×256 map tile and the pixel on it where the point lies.</summary>
public sealed record MapPreview(byte[] Image, double PinX, double PinY);
