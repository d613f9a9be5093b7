namespace QuateRen.Core;

/// <summary>
/// Synchronous durable storage seam for the GPU fan-ownership journal.
/// </summary>
public interface IGpuFanStore
{
    /// <summary>
    /// The return is nullable, so callers must handle the case where no journal is returned.
    /// </summary>
    GpuFanJournal? Read();
    void Save(GpuFanJournal journal);
    void Clear();
}
