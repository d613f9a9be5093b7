using System;
using QuateRen.Core;

namespace QuateRen.SensorHost;

/// <summary>
/// Summary of a GPU fan-control recovery cycle: the fan owner, the watching process,
/// the resulting state, when it was recorded and a free-text detail, plus the process
/// that wrote it and the id of the request it answers, when known.
/// </summary>
internal sealed record GpuFanRecoveryStatus(
    GpuFanOwner Owner,
    GpuFanProcess Watcher,
    string State,
    DateTime TimestampUtc,
    string Detail,
    GpuFanProcess? Writer = null,
    string RequestId = "");
