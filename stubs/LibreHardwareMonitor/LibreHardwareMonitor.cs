// Stand-in for the LibreHardwareMonitor library, which no package registry here serves. It holds
// only the members the sensor host calls. Hardware and sensor values come from the JSON file named
// by LHM_STANDIN_FILE, re-read on every Update(); without the file there is no hardware. It has
// none of the library's Super I/O internals, so the host's reviewed-library check refuses it.
//
// File shape:
// { "board": { "manufacturer": "...", "product": "...", "version": "..." },
//   "hardware": [ { "hardwareType": "Cpu", "name": "...", "identifier": "/intelcpu/0",
//                   "properties": { }, "deviceId": "...", "updateError": "...", "report": "...",
//                   "registers": [ ... ], "readOk": [ ... ], "subHardware": [ ... ],
//                   "sensors": [ { "sensorType": "Temperature", "name": "...", "identifier": "...",
//                                  "index": 0, "value": 42, "min": 40, "max": 60 } ] } ] }
using System.Globalization;
using System.Text.Json.Nodes;
using LibreHardwareMonitor.Hardware.Cpu;
using LibreHardwareMonitor.Hardware.Gpu;

namespace LibreHardwareMonitor.Hardware
{
    public enum HardwareType
    {
        Motherboard, SuperIO, Cpu, Memory, GpuNvidia, GpuAmd, GpuIntel, Storage, Network, Cooler,
        EmbeddedController, Psu, Battery,
    }

    public enum SensorType
    {
        Voltage, Current, Power, Clock, Temperature, Load, Frequency, Fan, Flow, Control, Level,
        Factor, Data, SmallData, Throughput, TimeSpan, Energy, Noise, Conductivity, Humidity,
    }

    /// <summary>
    /// There is no Equals or == override here, so two Identifiers with the same text compare
    /// unequal; the library's Identifier compares by its text.
    /// </summary>
    public sealed class Identifier(string text)
    {
        public override string ToString() => text;
    }

    public interface IControl { }

    public interface ISensor
    {
        SensorType SensorType { get; }
        string Name { get; }
        Identifier Identifier { get; }
        float? Value { get; }
        float? Min { get; }
        float? Max { get; }
        int Index { get; }
        IControl? Control { get; }
    }

    public interface IHardware
    {
        HardwareType HardwareType { get; }
        Identifier Identifier { get; }
        string Name { get; }
        IHardware[] SubHardware { get; }
        ISensor[] Sensors { get; }
        IDictionary<string, string> Properties { get; }
        string GetReport();
        void Update();
    }

    public sealed class BaseBoardInformation
    {
        public string ManufacturerName { get; init; } = "";
        public string ProductName { get; init; } = "";
        public string Version { get; init; } = "";
    }

    public sealed class SMBios
    {
        public BaseBoardInformation? Board { get; init; }
    }

    public sealed class Computer
    {
        public const string FileVariable = "LHM_STANDIN_FILE";

        /// <summary>
        /// The enable flags are read only while Open runs; in the library, changing one after Open
        /// adds or removes that hardware.
        /// </summary>
        public bool IsCpuEnabled { get; set; }
        public bool IsGpuEnabled { get; set; }
        public bool IsAmdGpuEnabled { get; set; } = true;
        public bool IsMemoryEnabled { get; set; }
        public bool IsStorageEnabled { get; set; }
        public bool IsMotherboardEnabled { get; set; }
        public IList<IHardware> Hardware { get; } = new List<IHardware>();
        public SMBios? SMBios { get; private set; }

        public void Open()
        {
            Hardware.Clear();
            var root = ReadFile();
            if (root is null) return;
            // SMBios is set only from a board object in the file, and an Open without one keeps
            // the earlier value; the library builds it from the firmware tables on Open.
            if (root["board"] is JsonObject board)
                SMBios = new SMBios
                {
                    Board = new BaseBoardInformation
                    {
                        ManufacturerName = (string?)board["manufacturer"] ?? "",
                        ProductName = (string?)board["product"] ?? "",
                        Version = (string?)board["version"] ?? "",
                    },
                };
            foreach (var node in root["hardware"] as JsonArray ?? [])
            {
                if (node is not JsonObject data) continue;
                var hardware = StandInHardware.Create(data);
                if (Enabled(hardware.HardwareType, hardware.Identifier.ToString())) Hardware.Add(hardware);
            }
        }

        /// <summary>
        /// Close only empties the list here; the library also closes each hardware group and the
        /// drivers it opened.
        /// </summary>
        public void Close() => Hardware.Clear();

        private bool Enabled(HardwareType type, string identifier) => type switch
        {
            HardwareType.Cpu => IsCpuEnabled,
            HardwareType.GpuAmd => IsGpuEnabled && IsAmdGpuEnabled,
            HardwareType.GpuNvidia or HardwareType.GpuIntel => IsGpuEnabled,
            HardwareType.Memory => IsMemoryEnabled,
            HardwareType.Storage => IsStorageEnabled,
            HardwareType.Motherboard or HardwareType.SuperIO => IsMotherboardEnabled,
            _ => true,
        };

        internal static JsonObject? ReadFile()
        {
            var path = Environment.GetEnvironmentVariable(FileVariable);
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            return JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
        }

        internal static JsonObject? FindNode(JsonObject? root, string identifier)
        {
            IEnumerable<JsonObject> Walk(JsonArray? list)
            {
                foreach (var node in list ?? [])
                {
                    if (node is not JsonObject data) continue;
                    yield return data;
                    foreach (var child in Walk(data["subHardware"] as JsonArray)) yield return child;
                }
            }
            return Walk(root?["hardware"] as JsonArray)
                .FirstOrDefault(n => (string?)n["identifier"] == identifier);
        }
    }

    internal sealed class StandInSensor : ISensor
    {
        public SensorType SensorType { get; init; }
        public string Name { get; init; } = "";
        public Identifier Identifier { get; init; } = new("");
        public float? Value { get; set; }
        /// <summary>
        /// Min and Max are copied from the file as given, so they need not bracket Value and do not
        /// grow across updates, unlike the library, which tracks them from each new value.
        /// </summary>
        public float? Min { get; set; }
        public float? Max { get; set; }
        public int Index { get; init; }
        /// <summary>
        /// Always null here, while the library gives fan-control sensors an IControl.
        /// </summary>
        public IControl? Control => null;
    }

    /// <summary>A hardware node built from, and refreshed from, its JSON.</summary>
    internal sealed class StandInHardware : IHardware
    {
        private readonly NodeState _state;
        private StandInHardware(NodeState state) => _state = state;
        public HardwareType HardwareType => _state.Type;
        public Identifier Identifier => _state.Identifier;
        public string Name => _state.Name;
        public IHardware[] SubHardware => _state.SubHardware;
        public ISensor[] Sensors => _state.Sensors;
        public IDictionary<string, string> Properties => _state.Properties;
        public string GetReport() => _state.Report();
        public void Update() => _state.Update();

        internal static IHardware Create(JsonObject data)
        {
            var state = new NodeState(data);
            return state.Identifier.ToString().StartsWith("/gpu-amd/", StringComparison.Ordinal)
                ? new StandInGpu(state, (string?)data["deviceId"] ?? "")
                : new StandInHardware(state);
        }
    }

    internal sealed class StandInGpu(NodeState state, string deviceId) : GenericGpu
    {
        public override string DeviceId => deviceId;
        public override HardwareType HardwareType => state.Type;
        public override Identifier Identifier => state.Identifier;
        public override string Name => state.Name;
        public override IHardware[] SubHardware => state.SubHardware;
        public override ISensor[] Sensors => state.Sensors;
        public override IDictionary<string, string> Properties => state.Properties;
        public override string GetReport() => state.Report();
        public override void Update() => state.Update();
    }

    internal sealed class NodeState
    {
        public HardwareType Type { get; }
        public Identifier Identifier { get; }
        public string Name { get; }
        public IHardware[] SubHardware { get; }
        public ISensor[] Sensors { get; private set; } = [];
        public IDictionary<string, string> Properties { get; } = new Dictionary<string, string>();
        private string? _report;

        public NodeState(JsonObject data)
        {
            Type = Enum.Parse<HardwareType>((string?)data["hardwareType"] ?? nameof(HardwareType.Motherboard));
            Identifier = new Identifier((string?)data["identifier"] ?? "");
            Name = (string?)data["name"] ?? "";
            SubHardware = (data["subHardware"] as JsonArray ?? []).OfType<JsonObject>()
                .Select(child => StandInHardware.Create(child)).ToArray();
            Load(data);
        }

        public void Load(JsonObject data)
        {
            _report = (string?)data["report"];
            Properties.Clear();
            foreach (var (key, value) in data["properties"] as JsonObject ?? [])
                if (value is not null) Properties[key] = value.ToString();
            // A CPU's package temperature target comes from its per-core thermal registers.
            if (data["registers"] is JsonArray registers && data["readOk"] is JsonArray readOk &&
                CpuThermalTarget.FromRegisters(registers.Select(r => (uint)r!).ToArray(),
                    readOk.Select(r => (bool)r!).ToArray()) is { } target)
            {
                Properties["ccoCpuLimitSource"] = "hardware-register";
                Properties["ccoCpuMaximumC"] = target.MaximumC.ToString(CultureInfo.InvariantCulture);
                Properties["ccoCpuEffectiveMaximumC"] = target.EffectiveMaximumC.ToString(CultureInfo.InvariantCulture);
            }
            // Each load builds new sensor objects, so an ISensor held from before Update keeps its
            // old values; the library keeps its sensor objects and updates their Value.
            Sensors = (data["sensors"] as JsonArray ?? []).OfType<JsonObject>().Select(s => new StandInSensor
            {
                SensorType = Enum.Parse<SensorType>((string?)s["sensorType"] ?? nameof(SensorType.Data)),
                Name = (string?)s["name"] ?? "",
                Identifier = new Identifier((string?)s["identifier"] ?? ""),
                Index = (int?)s["index"] ?? 0,
                Value = (float?)s["value"],
                Min = (float?)s["min"],
                Max = (float?)s["max"],
            }).ToArray<ISensor>();
        }

        /// <summary>Re-reads this node's values from the file; "updateError" makes the update throw.</summary>
        public void Update()
        {
            var data = Computer.FindNode(Computer.ReadFile(), Identifier.ToString())
                ?? throw new InvalidOperationException($"hardware {Identifier} is no longer present");
            if ((string?)data["updateError"] is { Length: > 0 } error) throw new IOException(error);
            Load(data);
        }

        public string Report() => _report ?? string.Join(Environment.NewLine,
            Sensors.Select(s => $"{s.SensorType} {s.Name} {s.Identifier}: {s.Value}").Prepend(Name));
    }
}

namespace LibreHardwareMonitor.Hardware.Gpu
{
    public abstract class GenericGpu : IHardware
    {
        public abstract string DeviceId { get; }
        public abstract HardwareType HardwareType { get; }
        public abstract Identifier Identifier { get; }
        public abstract string Name { get; }
        public abstract IHardware[] SubHardware { get; }
        public abstract ISensor[] Sensors { get; }
        public abstract IDictionary<string, string> Properties { get; }
        public abstract string GetReport();
        public abstract void Update();
    }
}

namespace LibreHardwareMonitor.Hardware.Cpu
{
    /// <summary>
    /// The temperature target of a CPU from its per-core thermal registers: the target in bits 16-23
    /// and the configured offset in bits 24 and up. Every core must have been read.
    /// </summary>
    public sealed class CpuThermalTarget
    {
        private const uint LowestTarget = 50;
        public double MaximumC { get; }
        public double EffectiveMaximumC { get; }

        private CpuThermalTarget(double maximum, double effective)
        {
            MaximumC = maximum;
            EffectiveMaximumC = effective;
        }

        private static uint Target(uint register) => (register >> 16) & 0xFF;
        private static uint Offset(uint register) => register >> 24;

        public static CpuThermalTarget? FromRegisters(uint[] registers, bool[] readOk)
        {
            if (registers.Length == 0 || registers.Length != readOk.Length || readOk.Any(ok => !ok))
                return null;
            uint target = Target(registers[0]);
            if (target < LowestTarget || target >= 255 || registers.Any(r => Target(r) != target))
                return null;
            long effective = registers.Min(r => (long)target - Offset(r));
            if (effective < LowestTarget) return null;
            return new CpuThermalTarget(target, effective);
        }

        /// <summary>True when the display sensors are calibrated to the register target with unit slope.</summary>
        public static bool MatchesCalibration(uint[] registers, float[] tjMax, float[] slope)
        {
            if (registers.Length == 0 || registers.Length != tjMax.Length || registers.Length != slope.Length)
                return false;
            return registers.Select((r, i) => Target(r) == tjMax[i] && slope[i] == 1f).All(ok => ok);
        }
    }
}
