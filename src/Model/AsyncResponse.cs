/*
 * Models a signed reply from the meter API, made of a timestamp, a JSON content string and a
 * signature that CheckSign recomputes from the other fields plus the app secret. GetSign is
 * virtual so that a subclass with more signed fields, such as SyncResponse, can add them to the
 * same sorted-key scheme. The generic subclass parses the content string into a typed object each
 * time it is read.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace VelraTro.Security.Hardware.TuoQiang.Model
{
    public class AsyncResponse
    {
        [JsonProperty("timestamp")]
        public string Timestamp { get; set; }

        [JsonProperty("response_content")]
        public string Content { get; set; }

        [JsonProperty("sign")]
        public string Sign { get; set; }

        public bool CheckSign(string appSecret)
        {
            // The comparison ignores case, so a signature sent in another letter case still
            // matches the lowercased local result.
            return string.Equals(Sign, GetSign(appSecret), StringComparison.OrdinalIgnoreCase);
        }

        protected virtual string GetSign(string appSecret)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>
            {
                { "timestamp", Timestamp },
                { "response_content", Content },
            };
            var keys = new List<string>();
            foreach (var key in dict.Keys)
            {
                keys.Add(key);
            }
            // Sorted keys put response_content before timestamp, and the values are joined with no
            // separator. For example, content "{}", timestamp "123" and secret "s" hash the string
            // "{}123s". A null value adds nothing to the string.
            keys.Sort();

            var stringBuilder = new System.Text.StringBuilder();
            foreach (var key in keys)
            {
                stringBuilder.Append(dict[key]);
            }
            stringBuilder.Append(appSecret);

            return VelraTro.Common.DEncrypt.MD5.Encrypt(stringBuilder.ToString()).ToLower();
        }
    }

    public class AsyncResponse<TContent> : AsyncResponse
    {
        public TContent ResponseContent
        {
            get
            {
                // Blank or whitespace content yields default(TContent) instead of a parse error;
                // any other content is parsed again on every get.
                if (!string.IsNullOrWhiteSpace(Content))
                    return JsonConvert.DeserializeObject<TContent>(Content);
                return default;
            }
        }
    }
}
