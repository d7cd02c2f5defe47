/*
 * Reports whether the Windows service named by SpacedeskServiceKeyName is installed and running.
 */
using AldeLix.Walls.Constants;

using Microsoft.Win32;

using System.Linq;
using System.ServiceProcess;

namespace AldeLix.Walls.Helpers
{
    public static class SpacedeskHelper
    {
        public static bool IsSpacedeskServiceRunning()
        {
            ServiceController service = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == SpacedeskConstants.SpacedeskServiceKeyName);
            // A service that is not installed counts as not running.
            if (service == null)
            {
                return false;
            }

            // A new controller is created by name to read the status, separate from the one found
            // in the list.
            ServiceController spacedeskService = new ServiceController(SpacedeskConstants.SpacedeskServiceKeyName);
            // Only Paused and Stopped return false. Pending states such as StartPending or
            // StopPending count as running.
            switch (spacedeskService.Status)
            {
                case ServiceControllerStatus.Paused:
                    return false;
                case ServiceControllerStatus.Stopped:
                    return false;
                default:
                    break;
            }

            return true;
        }
    }
}
