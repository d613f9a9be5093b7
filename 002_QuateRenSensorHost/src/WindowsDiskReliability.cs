using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace QuateRen.SensorHost;

/// <summary>
/// Detailed health of one direct disk, read from the device itself through the Windows storage
/// query interface: the device descriptor proves the serial first, then the NVMe SMART / health
/// log supplies temperature, power-on hours, endurance used and critical warnings. Off Windows the
/// native calls fail and the caller reports the disk as unavailable.
/// </summary>
internal static class WindowsDiskReliability
{
    private const string Source = "nvme-health-log";
    private const uint IoctlStorageQueryProperty = 0x002D1400;
    private const int StorageDeviceProperty = 0, StorageDeviceProtocolSpecificProperty = 50;
    private const int ProtocolTypeNvme = 3, NvmeDataTypeLogPage = 2, NvmeLogPageHealthInfo = 2;
    private const int ProtocolDataSize = 40, HealthLogSize = 512;

    internal static DiskHealthReading Read(WinDisk disk, DateTime at)
    {
        DiskHealthReading Unavailable(string reason) => new(false, reason, at, null, null, null, "unknown", Source);
        if (disk.DiskNumber is not { } number) return Unavailable("The disk has no Windows disk number.");
        using var device = CreateFileW(@"\\.\PhysicalDrive" + number, 0, 3, 0, 3, 0, 0);
        if (device.IsInvalid) return Unavailable($"Windows did not open the disk (error {Marshal.GetLastWin32Error()}).");

        // The serial must be the one the inventory named, so a renumbered disk never lends its health.
        var descriptor = Query(device, BuildQuery(StorageDeviceProperty, 0), 1024);
        int serialOffset = descriptor is { Length: >= 28 } ? BitConverter.ToInt32(descriptor, 24) : 0;
        string serial = serialOffset > 0 && serialOffset < descriptor!.Length
            ? Encoding.ASCII.GetString(descriptor, serialOffset, Array.IndexOf(descriptor, (byte)0, serialOffset) is var end and > 0
                ? end - serialOffset : descriptor.Length - serialOffset).Trim() : "";
        if (!StorageIdentity.SerialEquals(serial, disk.SerialNumber))
            return Unavailable("The device serial did not match the Windows inventory, so its health was not used.");
        if (!string.Equals(disk.BusType, "NVMe", StringComparison.OrdinalIgnoreCase))
            return Unavailable("Detailed drive health is read from NVMe drives only.");

        var log = Query(device, BuildQuery(StorageDeviceProtocolSpecificProperty, HealthLogSize), 8 + ProtocolDataSize + HealthLogSize);
        if (log is null) return Unavailable($"The drive did not return its health log (error {Marshal.GetLastWin32Error()}).");
        // STORAGE_PROTOCOL_DATA_DESCRIPTOR: Version, Size, then the protocol data whose offset is relative to itself.
        int dataOffset = 8 + BitConverter.ToInt32(log, 8 + 16);
        if (dataOffset < 8 || dataOffset + HealthLogSize > log.Length) return Unavailable("The drive returned a malformed health log.");
        var page = log.AsSpan(dataOffset, HealthLogSize);
        byte criticalWarning = page[0];
        int kelvin = BitConverter.ToUInt16(page[1..3]);
        double used = page[5];
        double powerOnHours = BitConverter.ToUInt64(page[128..136]);
        double remaining = Math.Clamp(100 - used, 0, 100);
        string state = criticalWarning != 0 ? "critical" : StorageHealth.FromRemainingLife(remaining);
        return new DiskHealthReading(true, "", at, kelvin > 0 ? kelvin - 273 : null, powerOnHours, remaining, state, Source);
    }

    /// <summary>STORAGE_PROPERTY_QUERY, followed for the NVMe log by STORAGE_PROTOCOL_SPECIFIC_DATA.</summary>
    private static byte[] BuildQuery(int propertyId, int logLength)
    {
        var query = new byte[8 + (logLength > 0 ? ProtocolDataSize + logLength : 4)];
        BitConverter.TryWriteBytes(query.AsSpan(0), propertyId);
        if (logLength > 0)
        {
            BitConverter.TryWriteBytes(query.AsSpan(8), ProtocolTypeNvme);
            BitConverter.TryWriteBytes(query.AsSpan(12), NvmeDataTypeLogPage);
            BitConverter.TryWriteBytes(query.AsSpan(16), NvmeLogPageHealthInfo);
            BitConverter.TryWriteBytes(query.AsSpan(24), ProtocolDataSize);
            BitConverter.TryWriteBytes(query.AsSpan(28), logLength);
        }
        return query;
    }

    private static byte[]? Query(SafeFileHandle device, byte[] query, int outputSize)
    {
        var output = new byte[outputSize];
        return DeviceIoControl(device, IoctlStorageQueryProperty, query, query.Length, output, output.Length, out _, 0) ? output : null;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, nint security, uint disposition, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle device, uint code, byte[] input, int inputSize,
        byte[] output, int outputSize, out int returned, nint overlapped);
}
