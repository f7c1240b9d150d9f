// Stands in for the LibreHardwareMonitorLib package, which is not served here: one hwmon value
// file as one sensor; a pwmN file is also its control, through pwmN and pwmN_enable.
using System.Globalization;

namespace LibreHardwareMonitor.Hardware;

internal class HwmonSensor : ISensor, IControl
{
    private readonly string path;
    private readonly double divisor;

    public HwmonSensor(IHardware hardware, string name, Identifier identifier, SensorType sensorType, string path, double divisor)
    {
        Hardware = hardware;
        Name = name;
        Identifier = identifier;
        SensorType = sensorType;
        this.path = path;
        this.divisor = divisor;
    }

    public IHardware Hardware { get; }
    public string Name { get; }
    public Identifier Identifier { get; }
    public SensorType SensorType { get; }
    public float? Value { get; private set; }
    public IControl? Control => SensorType == SensorType.Control ? this : null;

    // Values change only here, when the owning hardware updates.
    internal void Read() => Value = (float?)(HwmonHardware.ReadNumber(path) / divisor);

    public void SetSoftware(float value)
    {
        File.WriteAllText(path + "_enable", "1");
        File.WriteAllText(path, Math.Round(value * 255 / 100).ToString(CultureInfo.InvariantCulture));
    }

    // 2 is the chip's automatic mode.
    public void SetDefault() => File.WriteAllText(path + "_enable", "2");
}
