namespace QuateRen.SensorHost
{
    /// <summary>One detailed health measurement of a disk; Pending while the worker is still collecting it.</summary>
    internal sealed record DiskHealthReading(bool Available, string Reason, DateTime ObservedUtc,
        double? Temperature, double? PowerOnHours, double? RemainingLife, string State, string Source,
        bool Pending = false);

    /// <summary>Busy percent and read/write bytes per second of one physical disk.</summary>
    internal sealed record DiskActivity(double? Active, double? ReadBytes, double? WriteBytes);

    /// <summary>How detailed health stands for one disk number.</summary>
    internal sealed record DiskReaderStatus(int DiskNumber, string State, string? Reason, DateTime? ObservedAtUtc = null);
}

// The collector's namespace: SmartMembers imports it; nothing in it is used today.
namespace QuateRen.Collector
{
}
