/*
 * Generic envelope that Newtonsoft.Json fills from the vendor's JSON replies, mapping the keys
 * status, msg, err_code, total and data onto these properties.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.ComponentModel;

namespace VelraTro.Security.Hardware.TuoQiang
{
    public class BaseResponse<TItem>
    {
        [DisplayName("响应状态")]
        [JsonProperty("status")]
        public int Status { get; set; } 

        [DisplayName("响应消息")]
        [JsonProperty("msg")]
        public string Message { get; set; } 

        [DisplayName("响应错误码")]
        [JsonProperty("err_code")]
        public int ErrorCode { get; set; } 

        /// <summary>
        /// Total is read from its own key and is not derived from Items, which is left null if the
        /// reply has no data key.
        /// </summary>
        [DisplayName("总记录数")]
        [JsonProperty("total")]
        public int Total { get; set; } 

        [DisplayName("数据记录")]
        [JsonProperty("data")]
        public IEnumerable<TItem> Items { get; set; } 
    }
}
