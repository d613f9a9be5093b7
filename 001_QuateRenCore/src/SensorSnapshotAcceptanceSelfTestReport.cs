using System.Collections.Generic;

namespace QuateRen.Core;

/// <summary>Outcome of the sensor-snapshot acceptance self-test: overall success and the report lines it produced.</summary>
public sealed record SensorSnapshotAcceptanceSelfTestReport(
    bool Success,
    IReadOnlyList<string> Lines);
