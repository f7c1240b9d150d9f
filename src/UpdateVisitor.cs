/*
 * Refreshes every hardware node and sub-hardware node in a LibreHardwareMonitor computer so sensor
 * values are current before they are read.
 */
using LibreHardwareMonitor.Hardware;

/// <summary>
/// Visitor to update sensor values before reading
/// </summary>
public class UpdateVisitor : IVisitor
{
    public void VisitComputer(IComputer computer)
    {
        computer.Traverse(this);
    }

    public void VisitHardware(IHardware hardware)
    {
        // Each parent updates before its sub-hardware is visited.
        hardware.Update();
        foreach (var sh in hardware.SubHardware)
        {
            sh.Accept(this);
        }
    }

    public void VisitSensor(ISensor sensor)
    {
    }

    public void VisitParameter(IParameter parameter)
    {
    }
}
