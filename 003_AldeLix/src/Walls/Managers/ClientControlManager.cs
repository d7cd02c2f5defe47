/*
 * Offers two Windows helpers for the desktop client. One checks whether the process runs in the
 * built-in Administrators role. The other relaunches the same executable with an elevation verb
 * when it does not, then exits the current instance.
 */
using log4net;
using log4net.Core;
using AldeLix.Constants;
using System.ComponentModel;
using System.Security.Principal;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;

namespace AldeLix.Walls.Managers
{
    public static class ClientControlManager
    {
        #region Private Properties

        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion

        #region Public Methods

        /// <summary>
        /// Restart client with administrator privileges if it is not already running with them
        /// </summary>
        public static bool RestartDesktopClientWithAdminRights(string userId)
        {
            // False is returned both when the process is already elevated and when the relaunch
            // fails, so true only means a new process was started.
            var isAdmin = IsCurrentUserAdmin();
            var success = false;
            if (!isAdmin)
            {
                var fileName = Process.GetCurrentProcess().MainModule.FileName;
                // The restart argument and the userId are passed on the command line, separated by
                // a space.
                var arguments = GeneralConstants.RestartArgument + " " + userId;
                var startInfo = new ProcessStartInfo(fileName)
                {
                    Verb = GeneralConstants.VerbToProcessRunAsAdmin,
                    Arguments = arguments
                };
                try
                {
                    Process.Start(startInfo);
                    success = true;
                    // Exit is reached only after Process.Start returns without throwing, so the
                    // current instance closes only once the elevated one has been started.
                    Application.Exit();
                }
                catch (Win32Exception w32ex)
                {
                    _logger.Error(w32ex.Message, w32ex);
                }
            }
            return success;
        }

        #endregion
        /// <summary>
        /// Check if client is run with administrator privileges
        /// </summary>
        public static bool IsCurrentUserAdmin()
		{
			var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());

			return principal.IsInRole(WindowsBuiltInRole.Administrator);
		}
    }
}
