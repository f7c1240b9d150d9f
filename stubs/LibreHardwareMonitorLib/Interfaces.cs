// Stands in for the LibreHardwareMonitorLib package, which is not served here: the types that
// ThermalHelper calls, with only the members it calls.
namespace LibreHardwareMonitor.Hardware;

public interface IComputer
{
    void Traverse(IVisitor visitor);
}

public interface IVisitor
{
    void VisitComputer(IComputer computer);
    void VisitHardware(IHardware hardware);
    void VisitSensor(ISensor sensor);
    void VisitParameter(IParameter parameter);
}

public interface IParameter
{
}

public interface IHardware
{
    HardwareType HardwareType { get; }
    string Name { get; }
    Identifier Identifier { get; }
    ISensor[] Sensors { get; }
    IHardware[] SubHardware { get; }
    void Update();
    void Accept(IVisitor visitor);
}

public interface ISensor
{
    IHardware Hardware { get; }
    string Name { get; }
    Identifier Identifier { get; }
    SensorType SensorType { get; }
    float? Value { get; }
    /// <summary>Set only on control sensors.</summary>
    IControl? Control { get; }
}

public interface IControl
{
    void SetSoftware(float value);
    void SetDefault();
}

public class Identifier
{
    private readonly string id;

    internal Identifier(string id)
    {
        this.id = id;
    }

    public override string ToString() => id;
}

public enum HardwareType
{
    Motherboard,
    Cpu,
    GpuNvidia,
    GpuAmd,
    GpuIntel,
    Storage
}

public enum SensorType
{
    Temperature,
    Fan,
    Control,
    Power,
    Clock,
    Level
}
