/*
 * Describes one monitor tile in a video wall: its size, angle, top-left position, grid row and
 * column, group, screen name and function type.
 */
using AldeLix.DraroLio.Util;

namespace AldeLix.DraroLio.Models
{
    public class MonitorVideoWall
    {
        public string Id { get; set; }
        public string DisplayText { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int Angle { get; set; }
        public int TopPosition { get; set; }
        public int LeftPosition { get; set; }
        public Util.Enums.FunctionType FunctionType { get; set; }
        public bool IsRotated { get; set; }
        public int GroupId { get; set; }
        public string ScreenName { get; set; }
        public string IdMappingValue { get; set; }
        public int Row { get; set; }
        public int Column { get; set; }
        /// <summary>
        /// Refers to another tile of the same type; nothing here checks or limits what it points
        /// to.
        /// </summary>
        public MonitorVideoWall MonitorRef { get; set; }
    }
}
