namespace Maw.Domain.Core.Enumerations
{
    /// <summary>
    /// What a screen is running; the default value None means nothing.
    /// </summary>
    public enum ScreenContentMode
    {
        None,
        SingleApp,
        Playlist,
        Schedule,
        Calendar
    }
}
