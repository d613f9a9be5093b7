namespace QuateRen.SensorHost;

/// <summary>Frame-publication result.  It deliberately does not return the
/// hardware snapshot.</summary>
internal sealed record FramePublicationResult(
    SnapshotWriteResult Write,
    double WriteMs,
    long PublicationSequence);
