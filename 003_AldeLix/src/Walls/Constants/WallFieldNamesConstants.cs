/*
 * Holds the width, height and wall field names as read-only static strings.
 */
namespace AldeLix.Walls.Constants
{
    public class WallFieldNamesConstants
    {
        public static readonly string Width = "Width";
        public static readonly string Height = "Height";
        public static readonly string WallName = "Wall";
    }
}
