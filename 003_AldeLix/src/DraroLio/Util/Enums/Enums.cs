namespace AldeLix.DraroLio.Util.Enums
{
    /// <summary>How the content of a screen is played: one application, or a playlist switched on durations.</summary>
    public enum StartContentOption
    {
        Playlist,
        SingleApp
    }

    /// <summary>Role of a monitor in a video wall.</summary>
    public enum FunctionType
    {
        Wall,
        Mirror,
        Extended
    }
}
