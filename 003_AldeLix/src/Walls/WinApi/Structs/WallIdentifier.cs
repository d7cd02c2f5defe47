namespace AldeLix.Walls.WinApi.Structs
{
    /// <summary>
    /// Pairs a wall's UID with its WallIndex; as a struct it is copied on assignment.
    /// </summary>
    public struct WallIdentifier
    {
        public string UID { get; set; }
        public int WallIndex { get; set; }
    }
}
