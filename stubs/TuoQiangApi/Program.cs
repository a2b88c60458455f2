// Stands in for the TuoQiang vendor's cloud (the fixed hosts that the plug-in calls), which
// commands real meters and is not here. It serves the meter list, the electricity meters' state
// and the signed water read, whose reading it then posts to the request's notify_url. Its
// accounts and meters come from data.json beside it.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TuoQiangApi
{
    public class Program
    {
        public static void Main(string[] args)
        {
            BuildWebHost(args).Run();
        }

        public static IWebHost BuildWebHost(string[] args)
        {
            JArray accounts = (JArray)JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")))["accounts"];
            return WebHost.CreateDefaultBuilder(args)
                .Configure(app => app.Run(new VendorApi(accounts, app.ApplicationServices.GetService<ILogger<VendorApi>>()).ServeAsync))
                .Build();
        }
    }

    /// <summary>
    /// GET /Api/Meter and /Api/EleMeterState (?auth=), POST /Api_v2/water_read (a signed form).
    /// </summary>
    public class VendorApi
    {
        private static readonly HttpClient _notifyClient = new HttpClient();
        private readonly JArray _accounts;
        private readonly ILogger _logger;

        public VendorApi(JArray accounts, ILogger logger)
        {
            _accounts = accounts;
            _logger = logger;
        }

        public Task ServeAsync(HttpContext context)
        {
            switch (context.Request.Path.Value)
            {
                case "/Api/Meter":
                    return ListAsync(context, meter => new JObject { ["id"] = meter["id"], ["address"] = meter["address"] });
                case "/Api/EleMeterState":
                    return ListAsync(context, meter => meter);
                case "/Api_v2/water_read":
                    return WaterReadAsync(context);
            }
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return Task.CompletedTask;
        }

        private JObject Account(string auth)
        {
            return _accounts.Children<JObject>().FirstOrDefault(account => (string)account["auth"] == auth);
        }

        private Task ListAsync(HttpContext context, Func<JToken, JToken> select)
        {
            JObject account = Account(context.Request.Query["auth"]);
            if (account == null)
                return WriteAsync(context, new JObject { ["status"] = 0, ["err_code"] = 1001, ["msg"] = "unknown auth code" });

            JArray meters = (JArray)account["electricmeters"];
            return WriteAsync(context, new JObject { ["status"] = 1, ["total"] = meters.Count, ["data"] = new JArray(meters.Select(select)) });
        }

        private async Task WaterReadAsync(HttpContext context)
        {
            IFormCollection form = await context.Request.ReadFormAsync();
            JObject account = Account(form["auth_code"]);
            string secret = (string)account?["secret"];
            string status = "SUCCESS";
            string error = string.Empty;
            JArray results = new JArray();
            JArray readings = new JArray();

            if (account == null || Md5(form["auth_code"] + form["notify_url"] + form["request_content"] + form["timestamp"] + secret) != form["sign"])
            {
                status = "FAIL";
                error = account == null ? "unknown auth_code" : "sign error";
            }
            else
            {
                foreach (JObject item in JArray.Parse(form["request_content"]))
                {
                    JToken meter = account["watermeters"].FirstOrDefault(m => (string)m["address"] == (string)item["address"]);
                    JObject result = new JObject { ["opr_id"] = item["opr_id"], ["cid"] = item["cid"], ["address"] = item["address"], ["status"] = meter == null ? "FAIL" : "SUCCESS" };
                    results.Add(result);
                    if (meter == null) continue;

                    JObject reading = (JObject)result.DeepClone();
                    reading["resolve_time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    reading["data"] = new JArray(new JObject { ["type"] = item["type"], ["value"] = new JArray(((decimal)meter["total_used_amount"]).ToString(CultureInfo.InvariantCulture)), ["dsp"] = "total used amount" });
                    readings.Add(reading);
                }
            }

            string timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            string content = results.ToString(Formatting.None);
            await WriteAsync(context, new JObject { ["status"] = status, ["error_msg"] = error, ["timestamp"] = timestamp, ["response_content"] = content, ["sign"] = Md5(error + content + status + timestamp + secret) });

            if (readings.Count > 0)
            {
                string notifyUrl = form["notify_url"];
                _ = Task.Run(() => NotifyAsync(notifyUrl, readings, secret));
            }
        }

        /// <summary>
        /// Posts the readings once the meters have been read, as the vendor does some time after
        /// it has answered.
        /// </summary>
        private async Task NotifyAsync(string notifyUrl, JArray readings, string secret)
        {
            await Task.Delay(TimeSpan.FromSeconds(1));
            string timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            string content = readings.ToString(Formatting.None);
            JObject body = new JObject { ["timestamp"] = timestamp, ["response_content"] = content, ["sign"] = Md5(content + timestamp + secret) };
            try
            {
                using (HttpResponseMessage response = await _notifyClient.PostAsync(notifyUrl, new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json")))
                {
                    _logger.LogInformation("Notified {0}: {1}", notifyUrl, await response.Content.ReadAsStringAsync());
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Notifying {0} failed", notifyUrl);
            }
        }

        private static Task WriteAsync(HttpContext context, JObject body)
        {
            context.Response.ContentType = "application/json";
            return context.Response.WriteAsync(body.ToString(Formatting.None));
        }

        private static string Md5(string text)
        {
            return string.Concat(MD5.HashData(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }
    }
}
