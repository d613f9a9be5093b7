/*
 * Wraps one native PDH query handle. The constructor opens it, Add registers counters by English
 * path and returns their handles, Collect samples every registered counter, and SumInstancesBy
 * reads one counter's per-instance doubles from the latest sample. Opening or adding throws on
 * failure, while Collect reports failure as false.
 */
using System.Runtime.InteropServices;

namespace QuateRen.App;

/// <summary>One PDH query over English counter paths; every counter is read as doubles per instance.</summary>
internal sealed class PdhQuery : IDisposable
{
    /// <summary>
    /// These are the only per-item statuses SumInstancesBy accepts; an instance with any other
    /// status is skipped.
    /// </summary>
    private const uint ValidData = 0, NewData = 1;
    private nint _query;

    internal PdhQuery()
    {
        uint status = Pdh.PdhOpenQueryW(null, 0, out _query);
        if (status != Pdh.ERROR_SUCCESS) throw new InvalidOperationException($"PdhOpenQuery failed: 0x{status:X8}");
    }

    internal nint Add(string englishPath)
    {
        uint status = Pdh.PdhAddEnglishCounterW(_query, englishPath, 0, out nint counter);
        if (status != Pdh.ERROR_SUCCESS) throw new InvalidOperationException($"PdhAddEnglishCounter {englishPath} failed: 0x{status:X8}");
        return counter;
    }

    internal bool Collect() => Pdh.PdhCollectQueryData(_query) == Pdh.ERROR_SUCCESS;

    /// <summary>Adds each valid instance value into <paramref name="into"/> under the key its name maps to; null keys are skipped.</summary>
    internal void SumInstancesBy(nint counter, Func<string, string?> keyOf, Dictionary<string, double> into)
    {
        uint size = 0;
        // The first call passes no buffer and only asks for the size. Any answer other than
        // more-data, or a size of zero, means there is nothing to read.
        if (Pdh.PdhGetFormattedCounterArrayW(counter, Pdh.PDH_FMT_DOUBLE, ref size, out _, 0) != Pdh.PDH_MORE_DATA || size == 0)
            return;
        nint buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            if (Pdh.PdhGetFormattedCounterArrayW(counter, Pdh.PDH_FMT_DOUBLE, ref size, out uint count, buffer) != Pdh.ERROR_SUCCESS)
                return;
            int itemSize = Marshal.SizeOf<Pdh.FmtCounterValueItem>();
            for (int i = 0; i < count; i++)
            {
                var item = Marshal.PtrToStructure<Pdh.FmtCounterValueItem>(buffer + i * itemSize);
                if (item.CStatus is not (ValidData or NewData)) continue;
                if (Marshal.PtrToStringUni(item.szName) is not { } name || keyOf(name) is not { } key) continue;
                // This adds rather than overwrites, so instances that map to one key accumulate,
                // and so do values already in the dictionary: instances worth 3 and 4 under the
                // same key give 7.
                into[key] = into.GetValueOrDefault(key) + item.DoubleValue;
            }
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    public void Dispose()
    {
        // Zeroing the handle makes a second Dispose a no-op.
        if (_query != 0) Pdh.PdhCloseQuery(_query);
        _query = 0;
    }
}
