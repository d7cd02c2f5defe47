using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;

namespace Gateway.Hubs.Realtime
{
    /// <summary>Server-to-client calls outside a hub invocation go through GatewayHub's context.</summary>
    public static class GatewayHubContext
    {
        public static IHubConnectionContext<dynamic> Clients => GlobalHost.ConnectionManager.GetHubContext<GatewayHub>().Clients;
    }
}
