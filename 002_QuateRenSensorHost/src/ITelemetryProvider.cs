/*
 * Defines a named, disposable telemetry source that yields one snapshot per Poll call.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Net.WebSockets;
using System.Text.Json;
using QuateRen.App;
using LibreHardwareMonitor.Hardware;

namespace QuateRen.SensorHost;
public interface ITelemetryProvider : IDisposable
{
    string Name { get; }
    TelemetryProviderSnapshot Poll();
}
