using System;
using Microsoft.Deployment.WindowsInstaller;

namespace MAWWEB.CustomAction.Extensions
{
    public static class SessionExtensions
    {
        /// <summary>
        /// Writes the exception to the installer log, hands its message to the installer's user interface as an error
        /// and returns Failure, which ends the installation.
        /// </summary>
        public static ActionResult LogAndSetErrorMessage(this Session session, Exception exception)
        {
            session.Log("Exception thrown by custom action: " + exception);
            try
            {
                using (var record = new Record(0) { FormatString = exception.Message })
                {
                    session.Message(InstallMessage.Error, record);
                }
            }
            catch (InstallerException)
            {
                // The message could not be shown; it is in the log.
            }
            return ActionResult.Failure;
        }
    }
}
