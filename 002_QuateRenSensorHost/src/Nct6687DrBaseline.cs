/*
 * Declares immutable identity and channel records, plus a baseline class bundling an identity,
 * control IDs and a map from ushort keys to byte values.
 */
#nullable enable
namespace QuateRen.SensorHost;

internal sealed record Nct6687DrIdentity(
    string MachineId,
    string BoardManufacturer,
    string BoardProduct,
    string BoardVersion,
    string HardwareId,
    string Chip,
    byte Revision,
    ushort RegisterPort,
    ushort DataPort,
    string AssemblySha256);

internal sealed record Nct6687DrChannel(
    int Index,
    string Name,
    string ControlId,
    string FanId,
    string ControlName);

internal sealed class Nct6687DrBaseline
{
    public int Schema { get; init; } = 1;

    /// <summary>
    /// Without an initializer value, Identity stays null despite its non-nullable type.
    /// </summary>
    public Nct6687DrIdentity Identity { get; init; } = null!;

    public string[] ControlIds { get; init; } = Array.Empty<string>();

    public Dictionary<ushort, byte> Registers { get; init; } = new();
}
