/*
 * Meter entry from the vendor's JSON: the id key fills Id, and the address key fills Channel.
 */
using Newtonsoft.Json;

namespace VelraTro.Security.Hardware.TuoQiang
{
    public class MeterItem
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("address")]
        public string Channel { get; set; }
    }
}
