/*
 * Counts display presents into one-second bins on a QPC timeline and releases each bin only once
 * it has settled. Add places each event in a fixed ring of slots by its own timestamp. It rejects
 * duplicates, stale stamps and far-future stamps, and caps keys and entries per bin. Publish takes
 * the newest bin that ended at least the settle time ago, snapshots it with up to eight
 * unpublished predecessors, and frees the slots up to it. Restart drops held data but never
 * reopens bins that were already published.
 */
namespace QuateRen.SensorHost;

/// <summary>
/// Timestamp-owned DWM counting. A present belongs to the interval containing its
/// Present Start QPC. The service selects only an aligned interval that ended before
/// the settle time, so late ETW events between that interval and settle still belong
/// to their owning bin.
/// </summary>
internal sealed class DisplayFrameBins
{
    internal const double DefaultSettleSeconds = 4;
    internal const int DefaultCapacityBins = 16;
    internal const int MaxEntriesPerBin = 16384;
    internal const int MaxKeysPerBin = 64;
    internal const int MaxEarlierBins = 8;

    internal enum AddOutcome
    {
        Counted,
        Duplicate,
        Late,
        BeforeStart,
        FutureStamp,
        Overflow
    }

    internal sealed record Bin(long Index, long StartQpc,
        IReadOnlyDictionary<(ulong Adapter, uint Source, ushort Id), int> Counts,
        double? MaxDeliveryLagSeconds);

    internal sealed record Publication(Bin Newest, int SkippedBins, bool Repeat,
        IReadOnlyList<Bin> Earlier);

    private sealed class Slot
    {
        /// <summary>
        /// long.MinValue marks a free slot, and a MaxLagTicks of -1 means nothing was counted.
        /// </summary>
        public long Index = long.MinValue;
        public readonly Dictionary<(ulong, uint, ushort), HashSet<ulong>> Seqs = new();
        public int Entries;
        public long MaxLagTicks = -1;
        public void Release() { Index = long.MinValue; Seqs.Clear(); Entries = 0; MaxLagTicks = -1; }
    }

    private readonly Slot[] _slots;
    private long _firstCompleteBin;
    private long? _lastPublished;
    private Publication? _last;

    public long Frequency { get; }
    public long OriginQpc { get; }
    public double SettleSeconds { get; }
    private long SettleTicks { get; }
    public long LateEvents { get; private set; }
    public long OverflowEvents { get; private set; }
    public long FutureEvents { get; private set; }
    public long EvictedFlips { get; private set; }
    public int CapacityBins => _slots.Length;
    private long _maxBinSeen = long.MinValue;

    public DisplayFrameBins(long frequency, long originQpc, long startQpc,
        double settleSeconds = DefaultSettleSeconds,
        int capacityBins = DefaultCapacityBins)
    {
        if (frequency <= 0) throw new ArgumentOutOfRangeException(nameof(frequency));
        if (settleSeconds < 0) throw new ArgumentOutOfRangeException(nameof(settleSeconds));
        // The ring must outlast the settle delay plus a margin, so the default settle of 4 needs
        // at least 8 slots.
        if (capacityBins < (int)Math.Ceiling(settleSeconds) + 4)
            throw new ArgumentOutOfRangeException(nameof(capacityBins),
                "capacity must exceed the settle time by 4 bins");

        Frequency = frequency;
        OriginQpc = originQpc;
        SettleSeconds = settleSeconds;
        SettleTicks = (long)Math.Round(settleSeconds * frequency);
        _slots = new Slot[capacityBins];
        for (var i = 0; i < _slots.Length; i++) _slots[i] = new Slot();
        // Counting starts at the first bin that begins at or after startQpc, so a partly observed
        // first bin is never published.
        _firstCompleteBin = FirstBinStartingAtOrAfter(startQpc);
    }

    public static long AlignedOrigin(long nowQpc, DateTime nowUtc, long frequency)
    {
        // The offset is the 100 ns ticks past the whole UTC second. At 0.25 s past it is
        // 2,500,000, and at frequency 1000 the origin moves back 250 QPC ticks, so bin edges fall
        // on UTC seconds.
        var offset = nowUtc.Ticks % 10_000_000;
        return nowQpc - (long)Math.Round((double)offset * frequency / 10_000_000.0);
    }

    public long BinOf(long qpc) => FloorDiv(qpc - OriginQpc, Frequency);
    public long StartOf(long bin) => OriginQpc + bin * Frequency;

    private long FirstBinStartingAtOrAfter(long qpc)
    {
        var bin = BinOf(qpc);
        return StartOf(bin) == qpc ? bin : bin + 1;
    }

    public void Restart(long nowQpc)
    {
        foreach (var s in _slots) s.Release();
        _maxBinSeen = long.MinValue;
        // Max keeps the start from moving backwards. _lastPublished is kept, so bins that were
        // already published still count as late.
        _firstCompleteBin = Math.Max(_firstCompleteBin, FirstBinStartingAtOrAfter(nowQpc));
    }

    public AddOutcome Add(long eventQpc, long arrivalQpc, ulong adapter, uint source,
        ushort id, ulong seq)
    {
        // Example: when arrival is in bin 10, a stamp in bin 11 is accepted and a stamp in bin 12
        // returns FutureStamp.
        var bin = BinOf(eventQpc);
        // The Present Start time source is wall clock QPC. Wake-up jitter may make it
        // about one bin ahead of the host clock; anything farther ahead cannot count yet.
        if (bin > BinOf(arrivalQpc) + 1)
        {
            FutureEvents++;
            return AddOutcome.FutureStamp;
        }
        if (bin < _firstCompleteBin) return AddOutcome.BeforeStart;
        if (_lastPublished is { } last && bin <= last)
        {
            LateEvents++;
            return AddOutcome.Late;
        }
        // A bin older than the ring window behind the newest seen bin would land in a slot that
        // has been reused.
        if (!Held(bin))
        {
            LateEvents++;
            return AddOutcome.Late;
        }

        var slot = _slots[SlotOf(bin)];
        // A slot still holding an older bin is reclaimed, and its counted entries are added to
        // EvictedFlips.
        if (slot.Index != bin)
        {
            if (slot.Index != long.MinValue) EvictedFlips += slot.Entries;
            slot.Release();
            slot.Index = bin;
        }
        _maxBinSeen = Math.Max(_maxBinSeen, bin);

        var key = (adapter, source, id);
        if (!slot.Seqs.TryGetValue(key, out var set))
        {
            if (slot.Seqs.Count >= MaxKeysPerBin)
            {
                OverflowEvents++;
                return AddOutcome.Overflow;
            }
            slot.Seqs[key] = set = new HashSet<ulong>();
        }
        // Duplicates are checked before the entry cap, so a repeated sequence number never counts
        // as overflow.
        if (set.Contains(seq)) return AddOutcome.Duplicate;
        if (slot.Entries >= MaxEntriesPerBin)
        {
            OverflowEvents++;
            return AddOutcome.Overflow;
        }
        set.Add(seq);
        slot.Entries++;
        var lag = arrivalQpc - eventQpc;
        if (lag > slot.MaxLagTicks) slot.MaxLagTicks = lag;
        return AddOutcome.Counted;
    }

    public Publication? Publish(long nowQpc)
    {
        // The target is the bin just before the one containing now minus settle, so it ended at
        // least the settle time ago. Example: origin 0, frequency 1000, settle 4000 ticks and now
        // 10500 give 6 - 1 = 5, which is the bin from 5000 to 6000.
        var target = FloorDiv(nowQpc - SettleTicks - OriginQpc, Frequency) - 1;
        if (target < _firstCompleteBin) return null;
        // Asking again before a new bin settles returns the last publication, flagged as a repeat,
        // with no earlier bins and zero skipped.
        if (_lastPublished is { } last && target <= last)
            return _last is { } previous ? previous with { SkippedBins = 0, Repeat = true,
                Earlier = Array.Empty<Bin>() } : null;
        var start = _lastPublished is { } prior ? prior + 1 : _firstCompleteBin;
        // Skipped counts every unpublished bin before the target, clamped to int. Earlier holds at
        // most the last eight of those bins that are still held.
        var skipped = (int)Math.Min(int.MaxValue, Math.Max(0, target - start));
        var earlier = new List<Bin>();
        for (var bin = Math.Max(Math.Max(start, _firstCompleteBin), target - MaxEarlierBins);
             bin < target; bin++)
            if (Held(bin)) earlier.Add(Snapshot(bin));
        var publication = new Publication(Snapshot(target), skipped, false, earlier);
        // The freed slots can be reused by newer bins, and the _lastPublished check refuses any
        // later events for the released bins.
        foreach (var s in _slots) if (s.Index != long.MinValue && s.Index <= target) s.Release();
        _lastPublished = target;
        _last = publication;
        return publication;
    }

    public int RetainedEntries => _slots.Sum(s => s.Entries);
    public int RetainedKeys => _slots.Sum(s => s.Seqs.Count);
    /// <summary>
    /// Example: with 16 slots and newest bin 20, bins 5 through 20 are held and bin 4 is not. When
    /// nothing has been seen, every bin counts as held.
    /// </summary>
    private bool Held(long bin) => _maxBinSeen == long.MinValue || bin > _maxBinSeen - _slots.Length;

    private Bin Snapshot(long bin)
    {
        var slot = _slots[SlotOf(bin)];
        // If the slot holds another bin or nothing, the result has empty counts and a null lag.
        // Each count is the number of distinct sequence numbers for its key.
        if (slot.Index != bin)
            return new Bin(bin, StartOf(bin), new Dictionary<(ulong, uint, ushort), int>(), null);
        var counts = slot.Seqs.ToDictionary(kv => kv.Key, kv => kv.Value.Count);
        return new Bin(bin, StartOf(bin), counts,
            slot.MaxLagTicks < 0 ? null : (double)slot.MaxLagTicks / Frequency);
    }

    /// <summary>
    /// Adding the length corrects negative remainders, so bin -1 with 16 slots maps to slot 15.
    /// </summary>
    private int SlotOf(long bin) => (int)((bin % _slots.Length + _slots.Length) % _slots.Length);

    private static long FloorDiv(long a, long b)
    {
        var q = a / b;
        // Rounds toward negative infinity: -1 / 1000 gives -1, not 0, so times before the origin
        // fall in negative bins.
        return a % b == 0 || a >= 0 == b >= 0 ? q : q - 1;
    }
}
