/*
 * Keeps a process name as one shared compile-time constant.
 */
namespace Maw.Services.Constants
{
    public static class StringConstants
    {
        public const string AldeLixProcessName = "AldeLix";
    }
}
