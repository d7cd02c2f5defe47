namespace Maw.Common.Domain.Models.MonitorModels
{
    /// <summary>
    /// Identifies a monitor by its unique key; its X and Y bounds are kept as strings.
    /// </summary>
    public class AddActualMonitorsInput
    {
        public string MonitorUniqueKey { get; set; }

        public string BoundX { get; set; }

        public string BoundY { get; set; }
    }
}
