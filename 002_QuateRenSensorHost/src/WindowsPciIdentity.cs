using System.Runtime.InteropServices;

namespace QuateRen.SensorHost;

/// <summary>A display device as Windows enumerates it: its PnP instance id and PCI location.</summary>
public sealed record WindowsPciDevice(string PnpId, int Bus, int Device, int Function);

/// <summary>
/// Ties a GPU reported by a vendor library to the PCI function Windows enumerates for it. Only AMD
/// (VEN_1002) ids are matched, and an id that could name more than one device never matches.
/// </summary>
internal static class WindowsPciIdentity
{
    /// <summary>
    /// An exact instance id wins; a bare device id matches only when it leaves a single device,
    /// after narrowing by <paramref name="bus"/> and <paramref name="device"/> when given.
    /// </summary>
    internal static WindowsPciDevice? Match(IReadOnlyList<WindowsPciDevice> devices, string? id,
        int? bus = null, int? device = null)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        var pnp = id.Trim();
        if (pnp.StartsWith("PCI_", StringComparison.OrdinalIgnoreCase)) pnp = @"PCI\" + pnp[4..];
        if (!pnp.StartsWith(@"PCI\VEN_1002&", StringComparison.OrdinalIgnoreCase)) return null;
        var exact = devices.Where(d => string.Equals(d.PnpId, pnp, StringComparison.OrdinalIgnoreCase)).ToArray();
        var candidates = exact.Length > 0 ? exact : devices.Where(d =>
            d.PnpId.StartsWith(pnp + @"\", StringComparison.OrdinalIgnoreCase) &&
            (bus is null || d.Bus == bus) && (device is null || d.Device == device)).ToArray();
        return candidates.Length == 1 && Valid(candidates[0]) ? candidates[0] : null;
    }

    private static bool Valid(WindowsPciDevice d) =>
        d.Bus is >= 0 and <= 255 && d.Device is >= 0 and <= 31 && d.Function is >= 0 and <= 7;

    /// <summary>Present display devices whose PCI location could be read; [] off Windows.</summary>
    internal static IReadOnlyList<WindowsPciDevice> ReadPresentDisplays() =>
        Enumerate(out _).Where(Valid).ToList();

    /// <summary>
    /// Every present AMD display device with its PCI location, or [] when any of them could not be
    /// read, so callers never mistake a partial list for the whole machine.
    /// </summary>
    internal static IReadOnlyList<WindowsPciDevice> ReadCompleteDisplayInventory()
    {
        var amd = Enumerate(out bool incomplete)
            .Where(d => d.PnpId.StartsWith(@"PCI\VEN_1002&", StringComparison.OrdinalIgnoreCase)).ToList();
        return incomplete || amd.Any(d => !Valid(d)) ? [] : amd;
    }

    private static List<WindowsPciDevice> Enumerate(out bool incomplete)
    {
        incomplete = false;
        var result = new List<WindowsPciDevice>();
        if (!OperatingSystem.IsWindows()) return result;
        var displayClass = new Guid("4d36e968-e325-11ce-bfc1-08002be10318");
        nint set = SetupDiGetClassDevsW(ref displayClass, null, 0, DigcfPresent);
        if (set == -1) { incomplete = true; return result; }
        try
        {
            var data = new SpDevinfoData { Size = Marshal.SizeOf<SpDevinfoData>() };
            for (int i = 0; SetupDiEnumDeviceInfo(set, i, ref data); i++)
            {
                var id = new char[512];
                if (!SetupDiGetDeviceInstanceIdW(set, ref data, id, id.Length, out _) ||
                    !SetupDiGetDeviceRegistryPropertyW(set, ref data, SpdrpBusNumber, out _, out int busNumber, 4, out _) ||
                    !SetupDiGetDeviceRegistryPropertyW(set, ref data, SpdrpAddress, out _, out int address, 4, out _))
                { incomplete = true; continue; }
                // The PCI address packs the device number in the high word and the function in the low word.
                result.Add(new WindowsPciDevice(new string(id).TrimEnd('\0'), busNumber, address >> 16, address & 0xFFFF));
            }
        }
        finally { SetupDiDestroyDeviceInfoList(set); }
        return result;
    }

    private const int DigcfPresent = 0x2, SpdrpBusNumber = 0x15, SpdrpAddress = 0x1C;

    [StructLayout(LayoutKind.Sequential)]
    private struct SpDevinfoData { public int Size; public Guid ClassGuid; public int DevInst; public nint Reserved; }

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint SetupDiGetClassDevsW(ref Guid classGuid, string? enumerator, nint parent, int flags);
    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInfo(nint set, int index, ref SpDevinfoData data);
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceInstanceIdW(nint set, ref SpDevinfoData data, char[] id, int size, out int required);
    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiGetDeviceRegistryPropertyW(nint set, ref SpDevinfoData data, int property,
        out int type, out int value, int size, out int required);
    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(nint set);
}
