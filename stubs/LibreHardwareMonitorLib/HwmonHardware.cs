// Stands in for the LibreHardwareMonitorLib package, which is not served here: one hwmon chip
// folder as one hardware, its files as sensors.
using System.Globalization;

namespace LibreHardwareMonitor.Hardware;

internal class HwmonHardware : IHardware
{
    private static readonly Dictionary<string, HardwareType> TypesByChipName = new()
    {
        ["coretemp"] = HardwareType.Cpu,
        ["k10temp"] = HardwareType.Cpu,
        ["zenpower"] = HardwareType.Cpu,
        ["nvme"] = HardwareType.Storage,
        ["drivetemp"] = HardwareType.Storage,
        ["amdgpu"] = HardwareType.GpuAmd,
        ["nouveau"] = HardwareType.GpuNvidia,
        ["i915"] = HardwareType.GpuIntel
    };

    // File name around the number, sensor type, name without a label, and what a raw value is
    // divided by. levelN_input is no hwmon file: it stands for the drive health read from SMART.
    private static readonly (string Prefix, string Suffix, SensorType Type, string DefaultName, double Divisor)[] Kinds =
    {
        ("temp", "_input", SensorType.Temperature, "Temperature", 1000),
        ("fan", "_input", SensorType.Fan, "Fan", 1),
        ("pwm", "", SensorType.Control, "Fan Control", 2.55),
        ("power", "_input", SensorType.Power, "Power", 1000000),
        ("freq", "_input", SensorType.Clock, "Clock", 1000000),
        ("level", "_input", SensorType.Level, "Level", 1)
    };

    public HwmonHardware(string folder)
    {
        Name = ReadText(Path.Combine(folder, "name")) ?? Path.GetFileName(folder);
        Identifier = new Identifier("/" + Path.GetFileName(folder));
        HardwareType = TypesByChipName.GetValueOrDefault(Name, HardwareType.Motherboard);
        var sensors = new List<ISensor>();
        foreach (var kind in Kinds)
        {
            var numbers = Directory.GetFiles(folder, kind.Prefix + "*" + kind.Suffix)
                .Select(f => Path.GetFileName(f)[kind.Prefix.Length..^kind.Suffix.Length])
                .Select(n => int.TryParse(n, out int number) ? number : 0)
                .Where(n => n > 0)
                .OrderBy(n => n);
            foreach (int n in numbers)
            {
                string path = Path.Combine(folder, $"{kind.Prefix}{n}{kind.Suffix}");
                string name = ReadText(Path.Combine(folder, $"{kind.Prefix}{n}_label")) ?? $"{kind.DefaultName} #{n}";
                var identifier = new Identifier($"{Identifier}/{kind.Type.ToString().ToLowerInvariant()}/{n}");
                sensors.Add(new HwmonSensor(this, name, identifier, kind.Type, path, kind.Divisor));
            }
        }
        Sensors = sensors.ToArray();
    }

    public HardwareType HardwareType { get; }
    public string Name { get; }
    public Identifier Identifier { get; }
    public ISensor[] Sensors { get; }
    public IHardware[] SubHardware { get; } = Array.Empty<IHardware>();

    public void Update()
    {
        foreach (HwmonSensor sensor in Sensors) sensor.Read();
    }

    public void Accept(IVisitor visitor) => visitor.VisitHardware(this);

    internal static string? ReadText(string path)
    {
        try
        {
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }
        catch (IOException)
        {
            // sysfs answers some reads with an I/O error, which counts as no value.
            return null;
        }
    }

    internal static double? ReadNumber(string path) =>
        double.TryParse(ReadText(path), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : null;
}
