/*
 * Binds one synchronous response item from the snake_case JSON fields opr_id, cid, address, status
 * and error_msg; opr_id maps to Id.
 */
using Newtonsoft.Json;

namespace VelraTro.Security.Hardware.TuoQiang.Model
{
    public class SyncResponseContent
    {
        [JsonProperty("opr_id")]
        public string Id { get; set; }

        [JsonProperty("cid")]
        public string CId { get; set; }

        [JsonProperty("address")]
        public string Address { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("error_msg")]
        public string ErrorMessage { get; set; }
    }
}
