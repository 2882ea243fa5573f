using System.Collections.Generic;
using Newtonsoft.Json;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// The service's answer to a status read.
    /// </summary>
    public class RelayListResponse
    {
        [JsonProperty("nextpoll")]
        public long? NextPoll { get; set; }

        [JsonProperty("relays")]
        public List<RelayInfo> Relays { get; set; }
    }

    /// <summary>
    /// One zone of a status read: time is 1 while it runs (run holds the seconds left).
    /// </summary>
    public class RelayInfo
    {
        [JsonProperty("relay_id")]
        public long? RelayId { get; set; }

        [JsonProperty("relay")]
        public long? Relay { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("time")]
        public long? Time { get; set; }

        [JsonProperty("type")]
        public long? Type { get; set; }

        [JsonProperty("run")]
        public long? Run { get; set; }

        [JsonProperty("timestr")]
        public string TimeString { get; set; }
    }

    /// <summary>
    /// The service's answer to a command.
    /// </summary>
    public class ServerMessage
    {
        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("message_type")]
        public string MessageType { get; set; }
    }
}
