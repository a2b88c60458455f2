/*
 * Shapes the content of an asynchronous meter reply: the base content fields plus a resolve time
 * and a typed data payload. The water read variant fixes that payload to a list of read entries.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace VelraTro.Security.Hardware.TuoQiang.Model
{
    public class AsyncResponseContent<TData> : SyncResponseContent
    {
        [JsonProperty("resolve_time")]
        public string ResolveTime { get; set; }

        [JsonProperty("data")]
        public TData Data { get; set; }
    }

    public class AsyncWaterReadResponseContent : AsyncResponseContent<IEnumerable<WaterReadResponse>>
    {
    }

    public class WaterReadResponse
    {
        [JsonProperty("type")]
        public int Type { get; set; }

        [JsonProperty("value")]
        public string[] Value { get; set; }

        [JsonProperty("dsp")]
        public string Description { get; set; }
    }
}
