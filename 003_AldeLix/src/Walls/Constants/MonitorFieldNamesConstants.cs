/*
 * Lists the names of the per-monitor fields as read-only static strings: grid row and column,
 * size, rotation, origin, picture and compression settings, adapter and target IDs, and client
 * state.
 */
namespace AldeLix.Walls.Constants
{
    public static class MonitorFieldNamesConstants
    {
        /// <summary>
        /// Each value matches its member name letter for letter. Renaming a member leaves the
        /// stored name unchanged unless its string is edited too.
        /// </summary>
        public static readonly string AdapterLUID = "AdapterLUID";
        public static readonly string Row = "Row";
        public static readonly string Column = "Column";
        public static readonly string Width = "Width";
        public static readonly string Height = "Height";
        public static readonly string Rotation = "Rotation";
        public static readonly string WallIndex = "WallIndex";
        public static readonly string OriginX = "OriginX";
        public static readonly string OriginY = "OriginY";
        public static readonly string Brightness = "Brightness";
        public static readonly string Contrast = "Contrast";
        public static readonly string CompressionSubSampling = "CompressionSubSampling";
        public static readonly string CompressionQuality = "CompressionQuality";
        public static readonly string MonitorAssignment = "MonitorAssignment";
        public static readonly string VideoPresentTargetID = "VideoPresentTargetID";
        public static readonly string ClientDescription = "ClientDescription";
        public static readonly string ClientConnected = "ClientConnected";
    }
}
