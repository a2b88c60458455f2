/*
 * Builds the signed form fields for a request to the meter API, with a subclass fixing the content
 * type. The content object is serialized to a JSON string. The sign is an MD5-helper digest over
 * the sorted field values followed by the app secret, and the secret itself is never serialized.
 * ToDictionary gathers every field plus the sign for posting as a form.
 */
using System;
using System.Collections.Generic;
using VelraTro.Common.DEncrypt;
using Newtonsoft.Json;

namespace VelraTro.Security.Hardware.TuoQiang.Model
{
    public abstract class BaseRequest<TContent>
    {
        /// <summary>
        /// long.MinValue marks the timestamp as not yet taken. It is set once, on the first read,
        /// so every later read returns the same value, including the one inside GetSign.
        /// </summary>
        private long _timestamp = long.MinValue;

        [JsonProperty("auth_code")]
        public virtual string AppKey { get; set; }

        [JsonIgnore]
        public virtual string AppSecret { get; set; }

        [JsonProperty("timestamp")]
        public string Timestamp
        {
            get
            {
                if (_timestamp == long.MinValue)
                {
                    _timestamp = DateTime.Now.ToTicks();
                    // A value above 9999999999 is divided by 1000 once. For example, the 13-digit
                    // 1234567890123 becomes the 10-digit 1234567890.
                    if (_timestamp > 9999999999) _timestamp /= 1000;
                }
                return _timestamp.ToString();
            }
        }

        [JsonProperty("request_content")]
        public string Content => RequestContent == null ? null : JsonConvert.SerializeObject(RequestContent);

        [JsonIgnore]
        public virtual TContent RequestContent { get; set; }

        [JsonProperty("notify_url")]
        public virtual string NotifyUrl { get; set; }

        [JsonProperty("sign")]
        public string Sign => GetSign();

        private string GetSign()
        {
            Dictionary<string, string> dict = new Dictionary<string, string>
            {
                { "auth_code", AppKey },
                { "timestamp", Timestamp },
                { "request_content", Content },
                { "notify_url", NotifyUrl },
            };
            var keys = new List<string>();
            foreach (var key in dict.Keys)
            {
                keys.Add(key);
            }
            // The sorted order is auth_code, notify_url, request_content, timestamp. Values are
            // concatenated with no separator, so the same values in another order would give a
            // different sign.
            keys.Sort();

            var stringBuilder = new System.Text.StringBuilder();
            foreach (var key in keys)
            {
                stringBuilder.Append(dict[key]);
            }
            stringBuilder.Append(AppSecret);

            return VelraTro.Common.DEncrypt.MD5.Encrypt(stringBuilder.ToString()).ToLower();
        }

        public IDictionary<string, string> ToDictionary()
        {
            // Sign is computed here from the same cached timestamp and serialized content that
            // fill the other entries, so the posted fields match what was signed.
            return new Dictionary<string, string>
            {
                { "auth_code", AppKey },
                { "timestamp", Timestamp },
                { "request_content", Content },
                { "notify_url", NotifyUrl },
                { "sign", Sign },
            };
        }
    }
}
