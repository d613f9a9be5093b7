/*
 * Builds a stable text identity for an AMD adapter from its PCI bus, device and function plus its
 * PnP id. The Windows inventory and the worker rows produce comparable strings from it.
 */
using System;
using System.Globalization;
using System.Linq;

namespace QuateRen.SensorHost;

internal static class PhysicalAdapterId
{
    /// <summary>
    /// Returns false and a null identity when the sample cannot be identified.
    /// </summary>
    public static bool TryCreate(AmdGpuSample sample,
        out PhysicalAdapterIdentity? identity)
    {
        identity = null;
        // && binds tighter than ||, so the first clause rejects samples with neither an ADL index
        // nor Windows-sourced PCI data; bus must be 0–255, device 0–31 and function 0–7.
        if (sample.AdlAdapterIndex < 0 && !sample.PciIdentityFromWindows
            || sample.PciBus is < 0 or > 255
            || sample.PciDevice is < 0 or > 31
            || sample.PciFunction is < 0 or > 7
            || string.IsNullOrWhiteSpace(sample.PnpId))
        {
            return false;
        }
        // A "PCI_" prefix, matched in any case, is rewritten to the "PCI\" form.
        var canonical = sample.PnpId.StartsWith("PCI_", StringComparison.OrdinalIgnoreCase)
            ? "PCI\\" + sample.PnpId[4..] : sample.PnpId;
        var firstSeparator = canonical.IndexOf('\\');
        var secondSeparator = firstSeparator >= 0
            ? canonical.IndexOf('\\', firstSeparator + 1) : -1;
        // Keeps the id up to its second backslash, drops characters other than letters, digits,
        // '&', '-' and '_', then uppercases. For example, "pci\VEN_ABCD&DEV_1234\3&11&0" becomes
        // "PCIVEN_ABCD&DEV_1234".
        var persistentIdentity = new string((secondSeparator > firstSeparator
            ? canonical[..secondSeparator] : canonical)
            .Where(c => char.IsLetterOrDigit(c) || c is '&' or '-' or '_')
            .ToArray()).ToUpperInvariant();
        if (persistentIdentity.Length == 0)
        {
            return false;
        }
        // Bus 10, device 0, function 0 give "amd:pci:0A:00.0|pnp:" followed by the persistent
        // identity.
        var stableId = string.Create(CultureInfo.InvariantCulture,
            $"amd:pci:{sample.PciBus:X2}:{sample.PciDevice:X2}.{sample.PciFunction}|pnp:{persistentIdentity}");
        // The ADL index is kept only when it is nonnegative.
        identity = new PhysicalAdapterIdentity(stableId,
            sample.AdlAdapterIndex >= 0 ? sample.AdlAdapterIndex : null,
            persistentIdentity, sample.PciBus, sample.PciDevice, sample.PciFunction);
        return true;
    }
}
