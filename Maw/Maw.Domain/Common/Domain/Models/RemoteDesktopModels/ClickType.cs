namespace Maw.Common.Domain.Models.RemoteDesktopModels
{
    /// <summary>
    /// Kind of remote mouse click; Left is the zero value and therefore the default.
    /// </summary>
    public enum ClickType
    {
        Left,
        Right,
        Double
    }
}
