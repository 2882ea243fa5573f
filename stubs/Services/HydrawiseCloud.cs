// Stand-in for the Hydrawise cloud API, on loopback only: one account with one controller and its zones,
// kept in memory. It answers each action the driver sends; runs and suspensions end by the clock.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Newtonsoft.Json;

namespace Stubs
{
    public class HydrawiseCloud : LoopbackService
    {
        public const long ControllerId = 1001;
        public const string ControllerName = "Home";
        public const int DefaultRunSeconds = 300;
        public const long SuspendedTime = 1576800000;

        public class Zone
        {
            public long RelayId;
            public int Relay;
            public string Name;
            public DateTime RunUntil;
            public DateTime SuspendedUntil;
        }

        /// <summary>
        /// The account's zones; lock the list to change it.
        /// </summary>
        public readonly List<Zone> Zones = new List<Zone>();

        /// <summary>
        /// Told of each command that the service carries out.
        /// </summary>
        public Action<string> onCommand;

        private readonly string mApiKey;

        public HydrawiseCloud(int port, string apiKey, IEnumerable<string> zoneNames) : base(port, "api/v1/")
        {
            mApiKey = apiKey;
            foreach (string name in zoneNames) { add(name); }
        }

        public Zone add(string name)
        {
            lock (Zones)
            {
                int relay = Zones.Count == 0 ? 1 : Zones.Max(z => z.Relay) + 1;
                Zone zone = new Zone { Relay = relay, RelayId = 5000 + relay, Name = name };
                Zones.Add(zone);
                return zone;
            }
        }

        protected override (int, object) answer(NameValueCollection query)
        {
            if (query["api_key"] != mApiKey) { return (401, new { error_msg = "unauthorized" }); }

            DateTime now = DateTime.UtcNow;
            string action = query["action"];
            lock (Zones)
            {
                switch (action)
                {
                    case "customerdetails":
                        return (200, new { controller_id = ControllerId, current_controller = ControllerName, controllers = new[] { new { controller_id = ControllerId, name = ControllerName } } });
                    case "status":
                        // nextpoll is fixed at 30 here and no call rate is enforced, whereas the
                        // Hydrawise service sets nextpoll per answer and limits how often an
                        // account may call it.
                        return (200, new { nextpoll = 30, relays = Zones.Select(z => status(z, now)).ToList() });
                    case "all_zones_quick_run":
                    case "stop_now":
                    case "suspend":
                        return command(action, Zones, query, now);
                    case "zone_quick_run":
                    case "zone_stop":
                    case "suspend_zone":
                        Zone zone = Zones.FirstOrDefault(z => z.RelayId.ToString() == query["relay_id"]);
                        return zone == null ? message("Invalid relay_id", "error") : command(action, new[] { zone }, query, now);
                }
            }
            return message($"Unknown action {action}", "error");
        }

        private (int, object) command(string action, IEnumerable<Zone> zones, NameValueCollection query, DateTime now)
        {
            foreach (Zone zone in zones)
            {
                if (action.EndsWith("quick_run"))
                {
                    zone.RunUntil = now.AddSeconds(query["time"] == null ? DefaultRunSeconds : long.Parse(query["time"]));
                }
                else if (action.StartsWith("suspend"))
                {
                    // Without an until time ("custom"), a suspension ends now.
                    zone.SuspendedUntil = query["custom"] == null ? DateTime.MinValue : DateTimeOffset.FromUnixTimeSeconds(long.Parse(query["custom"])).UtcDateTime;
                }
                else
                {
                    zone.RunUntil = DateTime.MinValue;
                }
                onCommand?.Invoke($"{action}: {zone.Name} -> {JsonConvert.SerializeObject(status(zone, now))}");
            }
            return message($"{action} done", "info");
        }

        private static object status(Zone zone, DateTime now)
        {
            bool running = zone.RunUntil > now;
            bool suspended = zone.SuspendedUntil > now;
            return new
            {
                relay_id = zone.RelayId,
                relay = zone.Relay,
                name = zone.Name,
                time = running ? 1 : suspended ? SuspendedTime : 86400,
                type = suspended ? 110 : 1,
                run = running ? (long)Math.Ceiling((zone.RunUntil - now).TotalSeconds) : 0,
                timestr = running ? "Now" : suspended ? "Suspended" : "Tomorrow"
            };
        }

        private static (int, object) message(string text, string type)
        {
            return (200, new { message = text, message_type = type });
        }
    }
}
