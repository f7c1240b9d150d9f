/*
 * Declares the COM-visible contract through which callers request a temperature reading.
 */
using System.Runtime.InteropServices;

namespace ThermalHelper
{
    [ComVisible(true)]
    public interface IThermalHelper
    {
        int GetTemperatureData();
    }
}
