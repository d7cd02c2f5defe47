using System.Collections.Generic;
using System.Threading.Tasks;
using Maw.Infrastructure.Interfaces.RealTimeInteraction;
using Microsoft.AspNet.SignalR.Hubs;

namespace Gateway.Hubs.Realtime
{
    /// <summary>The services' server-to-client calls, made through GatewayHub's context.</summary>
    public class RealTimeSender : IRealTimeSender
    {
        public Task SendToGroupsAsync(IList<string> groups, string method, params object[] args)
        {
            return ((IClientProxy)GatewayHubContext.Clients.Groups(groups)).Invoke(method, args);
        }

        public Task SendToConnectionAsync(string connectionId, string method, params object[] args)
        {
            return ((IClientProxy)GatewayHubContext.Clients.Client(connectionId)).Invoke(method, args);
        }
    }
}
