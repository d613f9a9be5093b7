namespace QuateRen.SensorHost; internal sealed record AmdFanCapabilityReport(string GeneratedAtUtc,
    IReadOnlyList<AmdFanCapabilityAdapter> Adapters,
    string Limits = "One-shot read-only driver capability query; not fan movement or command verification.");
