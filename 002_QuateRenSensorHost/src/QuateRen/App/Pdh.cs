/*
 * Wraps Windows Performance Data Helper calls from pdh.dll: a query is opened, counters are added
 * by English path, data is collected, values are read as doubles singly or as arrays, and the
 * query is closed.
 */
using System.Runtime.InteropServices;

namespace QuateRen.App;

internal static class Pdh
{
    public const uint PDH_FMT_DOUBLE = 0x00000200;
    /// <summary>
    /// Returned by the array call when the buffer is too small; the size argument then holds the
    /// bytes needed.
    /// </summary>
    public const uint PDH_MORE_DATA = 0x800007D2;
    public const uint ERROR_SUCCESS = 0;

    [StructLayout(LayoutKind.Sequential)]
    public struct FmtCounterValue
    {
        public uint CStatus;
        /// <summary>
        /// Keeps DoubleValue at offset 8, after the 4-byte status, to match the native
        /// 8-byte-aligned double.
        /// </summary>
        private readonly uint _pad;
        public double DoubleValue;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct FmtCounterValueItem
    {
        /// <summary>
        /// Native pointer to the instance name, which lives inside the caller's item buffer.
        /// </summary>
        public nint szName;
        public uint CStatus;
        private readonly uint _pad;
        public double DoubleValue;
    }

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    public static extern uint PdhOpenQueryW(string? szDataSource, nint dwUserData, out nint phQuery);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    public static extern uint PdhAddEnglishCounterW(nint hQuery, string szFullCounterPath, nint dwUserData, out nint phCounter);

    [DllImport("pdh.dll")]
    public static extern uint PdhCollectQueryData(nint hQuery);

    [DllImport("pdh.dll")]
    public static extern uint PdhGetFormattedCounterValue(nint hCounter, uint dwFormat, out uint lpdwType, out FmtCounterValue pValue);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    public static extern uint PdhGetFormattedCounterArrayW(nint hCounter, uint dwFormat, ref uint lpdwBufferSize, out uint lpdwItemCount, nint itemBuffer);

    [DllImport("pdh.dll")]
    public static extern uint PdhCloseQuery(nint hQuery);
}
