/*
 * Reads one temperature value through the overclocking SDK's monitoring library and exposes it as
 * a COM class. GetTemperatureData first calls QueryXTUStatus, which finds the named service and,
 * only if it is running, initializes a new library and stores its monitor in a field. The monitor
 * is then started, read and stopped.
 */
using Intel.Overclocking.SDK;
using Intel.Overclocking.SDK.Monitoring;
using System;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace ThermalHelper
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None), Guid("52C0BAF3-F67D-42B5-8C05-E92B33315495")]
    public class ThermalHelper : IThermalHelper
    {

        IMonitoringLibrary monitor;
        ServiceController XTU_SC;
        IntelOverclockingLibrary ocLibrary;

        private String XTUSERVICE = "XTU3SERVICE";

        public ThermalHelper()
        {

        }

        public int GetTemperatureData()
        {
            try
            {
                if (!QueryXTUStatus())
                {
                    return 0;
                }

                // Start must come before GetValue, and the finally block stops monitoring even
                // when the read throws.
                monitor.Start();
                try
                {
                    // The reading is cast to int, then scaled, so a cast result of 45 returns 450.
                    return ((int)monitor.GetValue(2701131777u)) * 10;
                }
                finally
                {
                    monitor.Stop();
                }
            }
            catch (Exception)
            {
                // Any exception from the service query or the monitoring library is reported as zero
                // rather than thrown across COM.
                return 0;
            }

        }

        private Boolean QueryXTUStatus()
        {
            Boolean query = false;

            foreach (ServiceController sc in ServiceController.GetServices()){
                if (sc.ServiceName == XTUSERVICE)
                {
                    XTU_SC = sc;
                }

            }
            // XTU_SC is kept across calls, so once found it stays set even if later scans miss the
            // service.
            if (XTU_SC == null) return query;
            switch (XTU_SC.Status)
            {
                case ServiceControllerStatus.Running:
                    ocLibrary = new IntelOverclockingLibrary();
                    ocLibrary.Initialize();
                    monitor = ocLibrary.MonitoringLib;
                    query = true;
                    break;
                case ServiceControllerStatus.Stopped:
                    // A stopped service is started but reported as not ready, so this call returns
                    // zero and a later call can succeed.
                    XTU_SC.Start();
                    query = false;
                    break;
                case ServiceControllerStatus.StartPending:
                    query = false;
                    break;
                default:
                    break;  
                    

            }
            return query;
        }


    }
}
