using System.Collections.Generic;

namespace Maw.Common.Domain.Models.WallsModels
{
    /// <summary>Monitors that are arranged together.</summary>
    public class MonitorsGroup
    {
        public List<WallMonitor> Monitors { get; set; } = new List<WallMonitor>();
    }

    /// <summary>The monitors that extend the desktop.</summary>
    public class ExtendedGroup : MonitorsGroup
    {
    }

    /// <summary>A group with its own picture size: a wall or a mirror group.</summary>
    public class AdjustedMonitorsGroup : MonitorsGroup
    {
        public int GroupId { get; set; }

        public int WallIndex { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        public int ResolutionWidth { get; set; }

        public int ResolutionHeight { get; set; }
    }

    /// <summary>Monitors that show the same picture.</summary>
    public class MirrorGroup : AdjustedMonitorsGroup
    {
    }

    /// <summary>Monitors that together show one picture, in rows and columns.</summary>
    public class Wall : AdjustedMonitorsGroup
    {
        public int Rows { get; set; }

        public int Columns { get; set; }

        public int BeselCorrectionWidth { get; set; }

        public int BeselCorrectionHeight { get; set; }

        public int WallAngle { get; set; }

        public bool IsAligned { get; set; }

        public bool IsCalibrated { get; set; }
    }
}
