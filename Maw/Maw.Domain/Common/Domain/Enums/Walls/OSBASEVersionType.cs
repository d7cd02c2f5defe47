namespace Maw.Common.Domain.Enums.Walls
{
    /// <summary>
    /// Known OSBASE driver versions; Unknown is the zero value and therefore the default.
    /// </summary>
    public enum OSBASEVersionType
    {
        Unknown,
        V3_4,
        V3_5
    }
}
