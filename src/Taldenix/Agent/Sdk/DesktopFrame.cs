namespace Taldenix.Agent.Sdk;

/// <summary>Window screen coordinates in logical desktop coordinates.</summary>
public sealed record DesktopFrame(double X, double Y, double Width, double Height);
