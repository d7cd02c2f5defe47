/*
 * A settable data holder for one monitor of a wall set-up, with no checks of its own. The nullable
 * layout, picture and compression fields can stay unset (null). The plain fields default to their
 * zero values: FunctionType to Extended, IsActive and IsRotated to false, and MonitorGroupId to 0.
 * Because of this, an unfilled monitor reads as an active-false, extended monitor in group 0.
 */
using Maw.Common.Domain.Enums.Walls;

namespace Maw.Common.Domain.Models.WallsModels
{
    /// <summary>
    /// A monitor of a video wall set-up, with its place, picture settings and group.
    /// </summary>
    public class WallMonitor
    {
        public string MonitorHandler { get; set; }

        public string ScreenName { get; set; }

        public string DisplayText { get; set; }

        public string ClientIP { get; set; }

        public string IdMappingValue { get; set; }

        public FunctionType FunctionType { get; set; }

        public bool IsActive { get; set; }

        public bool IsRotated { get; set; }

        public int MonitorGroupId { get; set; }

        /// <summary>
        /// Nullable, unlike MonitorGroupId above, so it can be missing while MonitorGroupId always
        /// has a number.
        /// </summary>
        public int? GroupId { get; set; }

        public int? WallIndex { get; set; }

        public int? MonitorIndex { get; set; }

        public int? Row { get; set; }

        public int? Column { get; set; }

        public int? Angle { get; set; }

        public int? Width { get; set; }

        public int? Height { get; set; }

        public int? LeftPosition { get; set; }

        public int? TopPosition { get; set; }

        public int? Brightness { get; set; }

        public int? Contrast { get; set; }

        public int? CompressionSubSampling { get; set; }

        public int? CompressionQuality { get; set; }

        public LockedCoordinates LockedCoordinates { get; set; }
    }
}
