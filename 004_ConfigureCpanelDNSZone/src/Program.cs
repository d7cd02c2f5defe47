/*
 * Finds this machine's IPv4 address, turns it into a host name under a configured domain, and adds
 * a matching A record through cPanel's JSON API (version 2, ZoneEdit module). Settings come from
 * the app config. Main first asks for an existing record with that name and sends the add request
 * only when the reply text lacks it. Both calls block on their async results.
 */
using System;
using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;

namespace ConfigureCpanelDNSZone
{
    class Program
    {
        static void Main(string[] args)
        {
            string currentIp = GetLocalIPAddress();
            string userName = ConfigurationManager.AppSettings["UserName"];
            string apiToken = ConfigurationManager.AppSettings["Token"];
            string hostName = ConfigurationManager.AppSettings["HostName"];
            string cpanelUrl = ConfigurationManager.AppSettings["CpanelUrl"] ?? "https://panel-host.example:2083";

            if (currentIp != null)
            {
                string dnsAddress = string.Format("{0}.{1}.", currentIp.Replace('.', '-'), hostName);
                using HttpClient client = new HttpClient();

                string fetchZoneUrl = string.Format(cpanelUrl + "/json-api/cpanel?cpanel_jsonapi_user={0}&cpanel_jsonapi_apiversion=2&cpanel_jsonapi_module=ZoneEdit&cpanel_jsonapi_func=get_zone_record&domain={1}&name={2}", userName, hostName, dnsAddress);

                using HttpRequestMessage fetchZoneRequest = new HttpRequestMessage(HttpMethod.Get, fetchZoneUrl);
                // Authenticates with the user name and API token in the "cpanel user:token" form;
                // the add request below carries the same header.
                fetchZoneRequest.Headers.TryAddWithoutValidation("Authorization", "cpanel " + userName + ":" + apiToken);
                var response = client.SendAsync(fetchZoneRequest).Result;
                string content = response.Content.ReadAsStringAsync().Result;

                //if response contains the name, the entry already exists
                if (content.Contains(dnsAddress))
                    return;
                else 
                {
                    string addRecordUrl = string.Format(cpanelUrl + "/json-api/cpanel?cpanel_jsonapi_user={0}&cpanel_jsonapi_apiversion=2&cpanel_jsonapi_module=ZoneEdit&cpanel_jsonapi_func=add_zone_record&domain={1}&name={2}&type=A&address={3}",userName, hostName, dnsAddress, currentIp);

                    using HttpRequestMessage addRecordRequest = new HttpRequestMessage(HttpMethod.Get, addRecordUrl);
                    addRecordRequest.Headers.TryAddWithoutValidation("Authorization", "cpanel " + userName + ":" + apiToken);
                    // Blocks until the add request completes; the response is not read.
                    client.SendAsync(addRecordRequest).Wait();
                }
            }
        }

        // get local ip address
        public static string GetLocalIPAddress()
        {
            var host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (var ip in host.AddressList)
            {
                // Returns the first IPv4 address in the host entry's order and skips IPv6 entries.
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }

            // Reached only when no IPv4 address exists; Main then stops before sending any
            // request.
            throw new Exception("No network adapters with an IPv4 address in the system!");
        }
    }
}
