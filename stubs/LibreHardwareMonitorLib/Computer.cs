// Stands in for the LibreHardwareMonitorLib package, which is not served here. It finds its
// hardware the way Linux exposes sensor chips: one hwmon folder a chip, under HWMON_ROOT or
// /sys/class/hwmon.
namespace LibreHardwareMonitor.Hardware;

public class Computer : IComputer
{
    public bool IsCpuEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsControllerEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }
    public bool IsPsuEnabled { get; set; }

    public IList<IHardware> Hardware { get; } = new List<IHardware>();

    public void Open()
    {
        string root = Environment.GetEnvironmentVariable("HWMON_ROOT") ?? "/sys/class/hwmon";
        // A missing folder gives no hardware.
        if (!Directory.Exists(root)) return;
        foreach (string folder in Directory.GetDirectories(root).OrderBy(f => f, StringComparer.Ordinal))
        {
            var hardware = new HwmonHardware(folder);
            if (IsEnabled(hardware.HardwareType)) Hardware.Add(hardware);
        }
    }

    private bool IsEnabled(HardwareType type) => type switch
    {
        HardwareType.Cpu => IsCpuEnabled,
        HardwareType.Motherboard => IsMotherboardEnabled,
        HardwareType.Storage => IsStorageEnabled,
        _ => IsGpuEnabled
    };

    public void Accept(IVisitor visitor) => visitor.VisitComputer(this);

    public void Traverse(IVisitor visitor)
    {
        foreach (var hardware in Hardware) hardware.Accept(visitor);
    }
}
