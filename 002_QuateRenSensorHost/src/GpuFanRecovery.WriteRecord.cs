using System.Text.Json;

namespace QuateRen.SensorHost;

/// <summary>The recovery inventory's reply: its protocol number and the entries it lists.</summary>
internal sealed record GpuFanInventoryEnvelope<TProtocol, TEntries>(TProtocol Protocol, TEntries Entries);

internal static partial class GpuFanRecovery
{
    /// <summary>
    /// Replaces one adapter's recovery record atomically: the JSON goes to a temporary file that is
    /// then moved over the record, so a reader sees the old or the new record, never half of one.
    /// Records stay within the 4096 bytes their readers accept.
    /// </summary>
    internal static void WriteRecord<T>(string adapter, string suffix, T value, string? directory = null)
    {
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions);
        if (json.Length > 4096) throw new InvalidDataException("GPU recovery record is too large.");
        string path = GpuFanStore.AdapterPath(adapter, suffix, directory);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, json);
            File.Move(temporary, path, overwrite: true);
        }
        finally { File.Delete(temporary); }
    }
}
