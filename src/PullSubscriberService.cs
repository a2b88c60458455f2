/*
 * Runs the message-driven pipeline that reads water and electric meters through the provider's
 * HTTP API and hands the readings to device write services. For water, a pull message posts a
 * signed form request with a new operation id and, on a successful reply, caches that id against
 * the meter channel. A later notification is matched to the cached id, and its first reading is
 * republished as a write message. For electricity, a pull message fetches current states directly,
 * maps each meter id to its channel through a static map filled from the meter list, and publishes
 * one write message per meter.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using DotNetCore.CAP;
using VelraTro.CAP;
using VelraTro.Model;
using VelraTro.Security;
using VelraTro.Security.Hardware;
using VelraTro.Security.Hardware.Abstractions;
using VelraTro.Security.Hardware.TuoQiang.Model;
using VelraTro.Security.Model;
using VelraTro.Services;
using Microsoft.Extensions.Caching;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace VelraTro.Security.Hardware.TuoQiang
{
    public class PullSubscriberService : BaseSubscriberService, IPullSubscriberService
    {
        private readonly ILogger _logger;
        private readonly IServiceProvider _provider;
        private readonly VelraTro.CAP.ICapPublisher _capPublisher;
        private readonly IHttpClientFactory _httpClientFactory;
        /// <summary>
        /// Stands in for a blank app secret on water reads and for a blank auth value on electric
        /// reads.
        /// </summary>
        private const string DefaultAuthString = "YOUR_DEFAULT_AUTH_CODE";
        private readonly ICache _cache;

        internal const string ProviderName = "TuoQiang";
        private const string REALTIME = "Realtime";
        /// <summary>
        /// A pending water read is cached under this prefix followed by its operation id, so the
        /// pull and receive handlers build the same key from the same id.
        /// </summary>
        private const string CACHE_KEY_FORMAT = nameof(VelraTro) + "." + nameof(Security) + "." + nameof(Hardware) + "." + ProviderName + ".Async.{0}";

        /// <summary>
        /// The first base serves the GET list and state calls; the second serves the signed water
        /// read POST.
        /// </summary>
        private static readonly Uri BASE_URL = new Uri("http://api1.tqdianbiao.com/Api/");
        private static readonly Uri BASE_URL2 = new Uri("http://api2.tqdianbiao.com/Api_v2/");
        /// <summary>
        /// This is static, so the id-to-channel map is shared by every instance for the life of the
        /// process; a found channel is never refreshed, and an id not found is not kept.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Lazy<string>> _idChannels = new ConcurrentDictionary<string, Lazy<string>>();

        public PullSubscriberService(ILogger<PullSubscriberService> logger, VelraTro.CAP.ICapPublisher capPublisher, IServiceProvider provider, IHttpClientFactory httpClientFactory, ICache cache)
            : base(provider)
        {
            _logger = logger;
            _provider = provider;
            _capPublisher = capPublisher;
            _httpClientFactory = httpClientFactory;
            _cache = cache;
        }

        /// <summary>
        /// 拉取实时数据
        /// </summary>
        [CapSubscribe("PullWatermeterRealtimeByTuoQiang")]
        public async Task PullWatermeterRealtimeDataAsync(PullDataRequest request)
        {
            // A null message is ignored rather than failed.
            if (request == null) return;

            string json = string.Empty;
            // The 32-character GUID is both the work order's operation id and the cache key
            // suffix; the receive handler looks up the notification by this id.
            string id = Guid.NewGuid().ToString("N");
            string cacheKey = string.Format(CACHE_KEY_FORMAT, id);

            WaterReadRequest waterReadRequest = new WaterReadRequest
            {
                AppKey = request.AppKey,
                AppSecret = string.IsNullOrWhiteSpace(request.AppSecret) ? DefaultAuthString : request.AppSecret,
                RequestContent = new List<RequestContent>()
                {
                    new RequestContent
                    {
                        Id = id,
                        Address = request.Channel,
                        MustOnline = false,
                        RetryTimes = 1,
                        Timeout = 0,
                        Type = 42,
                    }
                },
                NotifyUrl = "http://device.example/TuoQiang/WaterReadNotify",
            };

            _logger.LogError($"抄水表请求对象实例：{JsonConvert.SerializeObject(waterReadRequest)}");

            try
            {
                // The named client picks up any settings registered for the provider name.
                using (HttpClient client = _httpClientFactory.CreateClient(ProviderName))
                {
                    Uri requestUri = new Uri(BASE_URL2, "water_read");

                    // Every form field, the sign included, comes from one request instance, so the
                    // sent timestamp is the signed one.
                    IDictionary<string, string> nameValueCollection = waterReadRequest.ToDictionary();

                    using (HttpContent content = new FormUrlEncodedContent(nameValueCollection))
                    {
                        using (HttpResponseMessage response = await client.PostAsync(requestUri, content))
                        {
                            // A non-success HTTP status throws into the catch below and leaves
                            // json empty.
                            response.EnsureSuccessStatusCode();

                            json = await response.Content.ReadAsStringAsync();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged. With json empty, the parse below yields null and
                // nothing is cached, so the read ends here.
                _logger.LogError(ex.Message, ex);
            }

            if (!string.IsNullOrWhiteSpace(json)) _logger.LogError($"抄水表响应对象实例：{json}");

            // The parse tolerates leading text before the JSON body. A null result or a
            // non-SUCCESS status leaves no cache entry, so any later notification for this id is
            // skipped.
            SyncResponse<IEnumerable<SyncResponseContent>> syncResponse = DeserializeObject<SyncResponse<IEnumerable<SyncResponseContent>>>(json);
            if (syncResponse != null && syncResponse.IsSuccessful())
            {
                // The channel stored here is the one the receive handler reports for this id.
                await _cache.StoreAsync(cacheKey, request.Channel);
            }
        }

        /// <summary>
        /// 接收水表抄表通知
        /// </summary>
        [CapSubscribe("ReceiveWatermeterRealtimeByTuoQiang")]
        public async Task ReceiveWatermeterRealtimeAsync(AsyncResponse<IEnumerable<AsyncWaterReadResponseContent>> response)
        {
            // A null message or empty content leaves nothing to process.
            IEnumerable<AsyncWaterReadResponseContent> contents = response?.ResponseContent;
            if (!contents.HasVal()) return;

            foreach (var content in contents)
            {
                // Only an id that PullWatermeterRealtimeDataAsync left pending has a channel; the
                // entry is dropped once its notification is handled.
                string cacheKey = string.Format(CACHE_KEY_FORMAT, content.Id);
                string channel = await _cache.GetAsync<string>(cacheKey);
                if (string.IsNullOrWhiteSpace(channel)) continue;
                await _cache.RemoveAsync(cacheKey);

                // The first value of the first data entry is the meter's total used amount.
                string amount = content.Data?.FirstOrDefault()?.Value?.FirstOrDefault();
                // A notification with no reading is skipped, but its cache entry is already gone,
                // so a repeat notification for the same id is skipped too.
                if (!amount.HasVal()) continue;

                // Publishing instead of writing directly lets the write run and fail as its own
                // message. The amount is converted to decimal and ResolveTime to DateTime through
                // ChangeType.
                await _capPublisher.PublishAsync("WriteWatermeterRealtimeByTuoQiang", new WatermeterLog
                {
                    Channel = channel,
                    TotalUsedAmount = amount.ChangeType<decimal>(),
                    Time = content.ResolveTime.ChangeType<DateTime>(),
                });
            }
        }

        /// <summary>
        /// 写入水表实时数据
        /// </summary>
        [CapSubscribe("WriteWatermeterRealtimeByTuoQiang")]
        public async Task WriteWatermeterRealtimeAsync(WatermeterLog item)
        {
            // The hardware service registered for water meters under this provider does the write.
            // A false result becomes an exception, so the message handling fails instead of
            // completing.
            if (!await ExecuteAsync(DeviceType.Watermeter, REALTIME, item)) throw new FailException("写入水表实时数据失败");
        }

        /// <summary>
        /// 拉取电表实时数据
        /// </summary>
        [CapSubscribe("PullElectricmeterRealtimeByTuoQiang")]
        public async Task PullElectricmeterRealtimeDataAsync(string auth)
        {
            // The same value is used for the state request and for the meter list request behind
            // channel lookup.
            if (auth.IsEmpty())
            {
                auth = DefaultAuthString;
            }

            BaseResponse<ElectricmeterLogsItem> response = await RequestAsync<ElectricmeterLogsItem>("EleMeterState", auth);
            // An absent reply, a status other than 1 or an empty item list ends the run quietly;
            // status 0 has already thrown inside RequestAsync.
            if (!response.HasVal() || response.Status != 1 || !response.Items.HasVal())
                return;

            foreach (var item in response.Items)
            {
                // After conversion, Channel holds the provider's meter id, which GetChannel then
                // swaps for the mapped channel.
                ElectricmeterLog model = ConvertHelper.Convert<ElectricmeterLog>(item);
                //传真实的channel
                model.Channel = GetChannel(model.Channel, auth);
                // Each meter gets its own write message, so one failed write does not stop the
                // others.
                await _capPublisher.PublishAsync("WriteElectricmeterRealtimeByTuoQiang", model);
            }
        }

        /// <summary>
        /// 写入电表实时数据
        /// </summary>
        [CapSubscribe("WriteElectricmeterRealtimeByTuoQiang")]
        public async Task WriteElectricmeterRealtimeAsync(ElectricmeterLog item)
        {
            if (!await ExecuteAsync(DeviceType.Electricmeter, REALTIME, item)) throw new FailException("写入电表实时数据失败");
        }

        /// <summary>
        /// 获取终端列表
        /// </summary>
        private async Task<IEnumerable<MeterItem>> GetIdChannelsAsync(string auth)
        {
            // Returns null when the status is not 1 or the list is empty, and callers fall back on
            // that. Transport errors and status 0 still throw from RequestAsync.
            BaseResponse<MeterItem> response = await RequestAsync<MeterItem>("Meter", auth);
            if (response.HasVal() && response.Status == 1 && response.Items.HasVal())
                return response.Items;
            return null;
        }

        /// <summary>
        /// 请求调度
        /// </summary>
        private async Task<BaseResponse<TItem>> RequestAsync<TItem>(string path, string auth)
        {
            string json = string.Empty;
            using (HttpClient client = _httpClientFactory.CreateClient(ProviderName))
            {
                try
                {
                    // The auth value is URL-encoded into the query, so characters such as & or =
                    // inside it cannot split the parameter.
                    Uri requestUri = new Uri(BASE_URL, $"{path}?auth={HttpUtility.UrlEncode(auth)}");
                    json = await client.GetStringAsync(requestUri);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, ex.Message);
                    // The exception is logged and still reaches the caller, unlike in the water
                    // read POST, which only logs it.
                    throw ex;
                }
            }

            BaseResponse<TItem> response = DeserializeObject<BaseResponse<TItem>>(json);

            // Status 0 carries an error code and message and becomes an exception. A null parse
            // result or any other status is returned for the caller to check.
            if (response != null && response.Status == 0) throw new FailException($"获取水/电表实时数据失败：({response.ErrorCode}){response.Message}");

            return response;
        }

        private T DeserializeObject<T>(string json)
        {
            // Blank input yields default(T), which is null for the reference types used here.
            if (!string.IsNullOrWhiteSpace(json))
            {
                int idx = 0;
                // Text ending in } loses anything before its first {, e.g. ok{"a":1} becomes
                // {"a":1}. Because the text cannot also end in ], at most one of the two trims
                // applies.
                if (json.EndsWith("}") && json.Contains("{"))
                {
                    idx = json.IndexOf("{");
                    if (idx > 0) json = json.Remove(0, idx);
                }
                if (json.EndsWith("]") && json.Contains("["))
                {
                    idx = json.IndexOf("[");
                    if (idx > 0) json = json.Remove(0, idx);
                }

                return JsonConvert.DeserializeObject<T>(json);
            }
            return default;
        }

        private string GetChannel(string id, string auth)
        {
            // An empty map, whether at first use or after every entry was removed, is filled from
            // one full meter list. For duplicate ids, TryAdd keeps the first channel.
            if (_idChannels.Count == 0)
            {
                IEnumerable<MeterItem> items = GetIdChannelsAsync(auth).GetAwaiter().GetResult();
                if (items != null)
                {
                    foreach (var item in items)
                    {
                        _idChannels.TryAdd(item.Id, Convert(item.Id, item.Channel));
                    }
                }
            }

            // An id missing from the map costs one more list request. If the id is still not
            // found, its entry is dropped, so a later lookup asks the vendor again.
            string channel = _idChannels.GetOrAdd(id, key =>
            {
                IEnumerable<MeterItem> items = GetIdChannelsAsync(auth).GetAwaiter().GetResult();

                return Convert(key, items?.FirstOrDefault(item => item.Id == key)?.Channel);
            }).Value;

            // Example: an id that the list maps to a blank channel, or does not list, comes back
            // as the id itself, so the published log still carries the meter id as its channel.
            if (string.IsNullOrWhiteSpace(channel))
            {
                _idChannels.TryRemove(id, out _);
                channel = id;
            }
            return channel;
        }

        private Lazy<string> Convert(string id, string channel)
        {
            // The channel is already known; the Lazy wrapper matches the map's value type.
            return new Lazy<string>(() =>
            {
                return channel;
            }, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
        }

        private async Task<bool> ExecuteAsync<TModel>(DeviceType type, string dataType, TModel model) where TModel : IHardwareEntity
        {
            // The service is chosen by device type plus this provider name, so water and electric
            // writes each reach their own service.
            var service = _provider.GetHardwareService(new DeviceModel { DeviceType = type, ProducerCode = ProviderName });
            // The returned task is cast to Task<object>, and its result is converted to bool
            // through ChangeType to decide success.
            object obj = await (Task<object>)service.ExecuteAsync(dataType, model);
            return obj.ChangeType<bool>();
        }
    }
}
