namespace QuateRen.Core;

/// <summary>
/// A fan or pump the machine exposes, the GPU's own fans included.
/// </summary>
/// <param name="Id">Stable key.</param>
/// <param name="SourceName">The sensor's own label as the OS reports it.</param>
/// <param name="DisplayName">What the panel should call it.</param>
/// <param name="Role">Free text from the sensor, for example "pump"; empty when unknown.</param>
/// <param name="IsGpu">True when cooling it means spinning the GPU's own fans.</param>
public sealed record FanConnection(string Id, string SourceName, string DisplayName, string Role, bool IsGpu);

/// <summary>A fan chosen for control: its id, display name and role.</summary>
public sealed record FanAssignment(string Id, string DisplayName, string Role);
