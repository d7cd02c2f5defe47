// Stand-in for the cPanel server: a small HTTP listener on 127.0.0.1 serving the JSON API v2
// ZoneEdit calls that ConfigureCpanelDNSZone makes (get_zone_record, add_zone_record).
// Usage: CpanelZoneEdit --port <n> --user <name> --token <token> --zone <records.json>
// The zone's records are kept in the JSON file, so a record added is found by the next fetch.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;

namespace CpanelZoneEdit
{
    public class ZoneRecord
    {
        public string domain { get; set; }
        public string name { get; set; }
        public string type { get; set; }
        public string address { get; set; }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
                options[args[i].TrimStart('-')] = args[i + 1];
            string port = options.GetValueOrDefault("port", "2083");
            string zoneFile = options.GetValueOrDefault("zone", "zone.json");
            string expected = "cpanel " + options.GetValueOrDefault("user", "") + ":" + options.GetValueOrDefault("token", "");

            var listener = new HttpListener();
            // Plain HTTP only, unlike cPanel, which serves this API over TLS on port 2083, the
            // default taken above.
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("cPanel ZoneEdit stand-in listening on http://127.0.0.1:" + port + "/");
            while (true)
            {
                var context = listener.GetContext();
                try { Handle(context, expected, zoneFile); }
                catch (Exception e) { Console.Error.WriteLine(e); }
                finally { context.Response.Close(); }
            }
        }

        static void Handle(HttpListenerContext context, string expected, string zoneFile)
        {
            var request = context.Request;
            var query = request.QueryString;
            if (request.Url.AbsolutePath != "/json-api/cpanel" || query["cpanel_jsonapi_module"] != "ZoneEdit")
            {
                Write(context.Response, 404, "{\"error\":\"unknown module\"}");
                return;
            }
            if (request.Headers["Authorization"] != expected)
            {
                Write(context.Response, 401, "{\"cpanelresult\":{\"error\":\"Access denied\",\"data\":[],\"event\":{\"result\":0}}}");
                return;
            }
            var records = File.Exists(zoneFile)
                ? JsonSerializer.Deserialize<List<ZoneRecord>>(File.ReadAllText(zoneFile))
                : new List<ZoneRecord>();
            string func = query["cpanel_jsonapi_func"];
            object data;
            if (func == "get_zone_record")
            {
                data = records.Where(r => r.domain == query["domain"] && (query["name"] == null || r.name == query["name"])).ToList();
            }
            else if (func == "add_zone_record")
            {
                var record = new ZoneRecord { domain = query["domain"], name = query["name"], type = query["type"], address = query["address"] };
                records.Add(record);
                File.WriteAllText(zoneFile, JsonSerializer.Serialize(records));
                // newserial here is the number of records in the file, unlike cPanel, where it is
                // the zone's new SOA serial.
                data = new[] { new { result = new { status = 1, statusmsg = "Added", newserial = records.Count } } };
            }
            else
            {
                Write(context.Response, 400, "{\"cpanelresult\":{\"error\":\"unknown function\",\"data\":[],\"event\":{\"result\":0}}}");
                return;
            }
            var body = new { cpanelresult = new { apiversion = 2, module = "ZoneEdit", func, data, @event = new { result = 1 } } };
            Write(context.Response, 200, JsonSerializer.Serialize(body));
        }

        static void Write(HttpListenerResponse response, int status, string json)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            response.StatusCode = status;
            response.ContentType = "application/json";
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
