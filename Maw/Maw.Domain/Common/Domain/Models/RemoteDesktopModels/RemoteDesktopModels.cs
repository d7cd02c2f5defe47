/*
 * Input data for a remote desktop session: the modifier keys held with a key press, a cursor point
 * with a hold flag, and a click of a given ClickType at X and Y. Each type is plain settable data
 * with no checks; bools default to false and coordinates to 0.
 */
namespace Maw.Common.Domain.Models.RemoteDesktopModels
{
    /// <summary>Modifier keys held with a remote key press.</summary>
    public class ShortcutKey
    {
        public bool Ctrl { get; set; }

        public bool Shift { get; set; }

        public bool Alt { get; set; }
    }

    public class CursorPoint
    {
        public int X { get; set; }

        public int Y { get; set; }

        public bool IsHold { get; set; }
    }

    public class ClickPoint
    {
        public ClickType ClickType { get; set; }

        public int X { get; set; }

        public int Y { get; set; }
    }
}
