/*
 * Extends the signed reply with a status and an error message, both of which also enter the
 * signature, and adds a success test on the status text. As with the asynchronous reply, the
 * generic subclass parses the content string into a typed object each time it is read.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace VelraTro.Security.Hardware.TuoQiang.Model
{
    public class SyncResponse : AsyncResponse
    {
        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("error_msg")]
        public string ErrorMessage { get; set; }

        public bool IsSuccessful()
        {
            // Only the word SUCCESS, in any letter case, counts; a null or any other status is a
            // failure.
            return string.Equals(Status, "SUCCESS", StringComparison.OrdinalIgnoreCase);
        }

        protected override string GetSign(string appSecret)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>
            {
                {"timestamp", Timestamp},
                {"response_content", Content},
                {"status", Status},
                {"error_msg", ErrorMessage}
            };
            var keys = new List<string>();
            foreach (var key in dict.Keys)
            {
                keys.Add(key);
            }
            // The sorted order is error_msg, response_content, status, timestamp. For example, no
            // error message, content "[]", status "SUCCESS" and timestamp "123" hash
            // "[]SUCCESS123" followed by the secret.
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

    public class SyncResponse<TContent> : SyncResponse
    {
        public TContent ResponseContent
        {
            get
            {
                // Blank content gives default(TContent), which is null for reference types.
                if (!string.IsNullOrWhiteSpace(Content))
                    return JsonConvert.DeserializeObject<TContent>(Content);
                return default;
            }
        }
    }
}
