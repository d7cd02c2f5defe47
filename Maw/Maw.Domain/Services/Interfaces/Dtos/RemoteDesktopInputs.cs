namespace Maw.Services.Interfaces.Dtos
{
    /// <summary>Which screen to stream, and the size of the area it is shown in.</summary>
    public class ConnectToRemoteDesktopInput
    {
        public string PhysicalAddress { get; set; }

        public string MonitorHandler { get; set; }

        public int ShowAreaHeight { get; set; }

        public int ShowAreaWidth { get; set; }
    }

    public class MouseClickHoldMovementInput
    {
    }
}
