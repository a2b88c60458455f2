/*
 * Holds one work order: operation id, card address, timeout, retry count, online flag and a
 * request type code, serialized under snake_case JSON names. Implicit conversions turn an instance
 * into its JSON text and turn JSON text back into an instance.
 */
using System;
using Newtonsoft.Json;

namespace VelraTro.Security.Hardware.TuoQiang.Model
{
    public class RequestContent
    {
        /// <summary>
        /// Backs both Address and CId, so the serialized cid and address fields always carry the
        /// same value, and setting Address sets both.
        /// </summary>
        private string _address;

        /// <summary>
        /// 唯一操作ID，如果有相同的ID会刷新条记录的状态，并重发数据
        /// </summary>
        [JsonProperty("opr_id")]
        public string Id { get; set; }

        /// <summary>
        /// 物联卡信息
        /// </summary>
        [JsonProperty("cid")]
        public string CId { get { return _address; } }

        /// <summary>
        /// 物联卡ICCID号
        /// 无需加字符串
        /// </summary>
        [JsonProperty("address")]
        public string Address { get { return _address; } set { _address = value; } }

        /// <summary>
        /// 超时重发时间
        /// </summary>
        [JsonProperty("time_out")]
        public int Timeout { get; set; }

        /// <summary>
        /// 终端离线时否接受工单
        /// 默认：false
        /// </summary>
        [JsonProperty("must_online")]
        public bool MustOnline { get; set; }

        /// <summary>
        /// 超时重发次数
        /// </summary>
        [JsonProperty("retry_times")]
        public int RetryTimes { get; set; }

        /// <summary>
        /// 请求类型
        /// </summary>
        [JsonProperty("type")]
        public int Type { get; set; }

        public override string ToString()
        {
            // Serializes every JSON-named property, so the output holds both cid and address.
            return JsonConvert.SerializeObject(this);
        }

        public static implicit operator string(RequestContent model)
        {
            return model.ToString();
        }

        public static implicit operator RequestContent(string json)
        {
            // Blank or whitespace text yields null rather than a parse error; any other text is
            // parsed as this type.
            return string.IsNullOrWhiteSpace(json) ? null : JsonConvert.DeserializeObject<RequestContent>(json);
        }
    }
}
