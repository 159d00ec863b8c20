/*
 * Entry point that hands one NsdWatchdog instance to ServiceBase.Run, which runs it under the
 * service control manager until the service stops.
 */
#pragma warning disable 1591

using System.ServiceProcess;

namespace NsdWatchdog {
    static class Program {
        /// <summary>
        /// Der Haupteinstiegspunkt für die Anwendung.
        /// </summary>
        static void Main() {
            ServiceBase[] ServicesToRun; 				
            ServicesToRun = new ServiceBase[] { new NsdWatchdog() }; 			
            ServiceBase.Run(ServicesToRun);
        }
    }
}
#pragma warning restore
