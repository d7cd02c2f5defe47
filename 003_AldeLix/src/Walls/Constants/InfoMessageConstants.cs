/*
 * Holds the log texts that mark the start and end of the save and registry-read operations. Each
 * Started string has a matching Finished string, and all are read-only and static.
 */
namespace AldeLix.Walls.Constants
{
    public static class InfoMessageConstants
    {
        public static readonly string SavePresetStarted = "Save preset started.";
        public static readonly string SavePresetFinished = "Save preset finished.";
        public static readonly string SaveExtendedGroupStarted = "Save extended group started.";
        public static readonly string SaveExtendedGroupFinished = "Save extended group finished.";
        public static readonly string SaveMonitorGroupsStarted = "Save monitors group started.";
        public static readonly string SaveMonitorGroupsFinished = "Save monitors group finished.";
        public static readonly string GetMonitorsFromRegistryStarted = "Get monitors from registry started.";
        public static readonly string GetMonitorsFromRegistryFinished = "Get monitors from registry finished.";
    }
}
