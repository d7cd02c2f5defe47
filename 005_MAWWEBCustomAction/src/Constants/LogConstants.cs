/*
 * Holds log message text for editing the desktop client configuration.
 */
namespace MAWWEB.CustomAction.Constants
{
    public class LogConstants
    {
        public static readonly string EditDesktopClientLogMessage = "Edit config for Desktop Client";
    }
}
