/*
 * Restarts a Windows service within a time budget and can kill a process by name. RestartService
 * stops the service and starts it with whatever budget the stop left over. It then waits a fixed
 * delay, checks again, and retries the start once before throwing.
 */
using AldeLix.Walls.Constants;

using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Threading;

namespace AldeLix.Walls.Helpers
{
    public static class WindowsServiceHelper
    {
        public static void RestartService(string serviceName)
        {
            var service = new ServiceController(serviceName);

            int stopStartedTicks = Environment.TickCount;
            TimeSpan timeSpan = TimeSpan.FromMilliseconds(ValueConstants.TimeoutMilliseconds);
            if (serviceName == ValueConstants.DdmgrServiceName)
            {
                timeSpan = TimeSpan.FromMilliseconds(ValueConstants.OSBASETimeoutMilliseconds);
            }

            // Any exception from stopping or from waiting for the stop is swallowed, so the start
            // is always attempted, even if the service was already stopped.
            try
            {
                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, timeSpan);
            }
            catch (Exception)
            {
            }

            int startStartedTicks = Environment.TickCount;
            // The start wait gets the remaining budget. For example, if stopping took 12000 ms of
            // a 30000 ms budget, the start waits up to 18000 ms.
            timeSpan = TimeSpan.FromMilliseconds(ValueConstants.TimeoutMilliseconds - (startStartedTicks - stopStartedTicks));
            if (serviceName == ValueConstants.DdmgrServiceName)
            {
                timeSpan = TimeSpan.FromMilliseconds(ValueConstants.OSBASETimeoutMilliseconds - (startStartedTicks - stopStartedTicks));
            }
            service.Start();
            service.WaitForStatus(ServiceControllerStatus.Running, timeSpan);

            Thread.Sleep(ValueConstants.DelayAfterServiceRestart);
            // Refresh is needed because ServiceController keeps the old Status until it is
            // refreshed.
            service.Refresh();
            if (!service.Status.Equals(ServiceControllerStatus.Running))
            {
                // A service still in StartPending is left alone. Any other state that is not
                // running gets one more start.
                if (!service.Status.Equals(ServiceControllerStatus.StartPending))
                {
                    service.Start();
                    service.WaitForStatus(ServiceControllerStatus.Running, timeSpan);
                    if (!service.Status.Equals(ServiceControllerStatus.Running))
                    {
                        throw new Exception($"Failed to start {serviceName}");
                    }
                }
            }
        }


        /// <summary>
        /// Null or empty names are ignored. Only the first process found with that name is killed.
        /// </summary>
        public static void StopProcess(string processName)
        {
            if (!string.IsNullOrEmpty(processName))
            {
                var process = Process.GetProcessesByName(processName).FirstOrDefault();
                process?.Kill();
            }
        }
    }
}
