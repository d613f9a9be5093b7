/*
 * Builds a Convenience from raw sensors alone, supplying no Windows disks and null for the three
 * trailing builder arguments.
 */
using System;
using System.Collections.Generic;
using QuateRen;

namespace QuateRen.SensorHost;

internal static partial class TelemetryProviderSelfTest
{
    private static Convenience BuildOffline(List<RawSensor> sensors, bool includeSmartMembers = false)
    {
        // SMART members are left out unless the caller passes true.
        return ConvenienceBuilder.BuildWithWindowsInventory(sensors, Array.Empty<WinDisk>(), includeSmartMembers, null, null, null);
    }
}
