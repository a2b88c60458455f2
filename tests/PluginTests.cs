/*
 * Tests the plug-in in the host that Host.Build assembles. They cover a water-read notification
 * posted to the controller, raw device payloads fed through DeviceIngress, the signing rules for
 * requests and answers, the retry of the named HTTP client, and an electricity pull started from
 * the bus. Two small HttpMessageHandler classes take the place of the vendor's web API: one
 * answers by request path, the other from a fixed queue of statuses. Results are read from the
 * handle's logs through Host.LogsAsync, which polls, so the assertions wait for delivery that
 * happens asynchronously.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching;
using Microsoft.Extensions.DependencyInjection;
using VelraTro.CAP;
using VelraTro.Model;
using VelraTro.Security.Hardware.TuoQiang.Controllers;
using VelraTro.Security.Hardware.TuoQiang.Model;
using VelraTro.Security.Model;
using VelraTro.Services.Http;
using Xunit;

namespace VelraTro.Security.Hardware.TuoQiang.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// Cache key prefix; an opr_id is appended to it, and the entry holds the channel of a
        /// water read that is waiting for its notification, as the first test seeds and then
        /// expects to be removed.
        /// </summary>
        private const string CacheKeyPrefix = "VelraTro.Security.Hardware.TuoQiang.Async.";

        /// <summary>
        /// Creates the controller through ActivatorUtilities so its constructor dependencies come
        /// from a fresh scope. It gives the controller a DefaultHttpContext so Request.Body can
        /// hold the posted text, and returns the Content of the ContentResult it answers with.
        /// </summary>
        private static async Task<string> NotifyAsync(IServiceProvider provider, string body)
        {
            using (IServiceScope scope = provider.CreateScope())
            {
                TuoQiangController controller = ActivatorUtilities.CreateInstance<TuoQiangController>(scope.ServiceProvider);
                controller.ControllerContext = new ControllerContext { HttpContext = new DefaultHttpContext() };
                controller.HttpContext.Request.Body = new MemoryStream(Encoding.UTF8.GetBytes(body));
                return ((ContentResult)await controller.WaterReadNotifyAsync()).Content;
            }
        }

        [Fact]
        public async Task Notification_brings_the_pending_reading_to_the_water_handle_and_skips_an_unknown_id()
        {
            using (ServiceProvider provider = Host.Build())
            {
                ICache cache = provider.GetService<ICache>();
                // Seeds the cache as a sent water read would, so the notification entry with
                // opr_id "pending" can be matched to channel 000000002001.
                await cache.StoreAsync(CacheKeyPrefix + "pending", "000000002001");
                string content = "[{\"opr_id\":\"unknown\",\"resolve_time\":\"2026-12-01 08:00:00\",\"data\":[{\"type\":42,\"value\":[\"9\"]}]},"
                    + "{\"opr_id\":\"pending\",\"resolve_time\":\"2026-12-01 08:00:00\",\"data\":[{\"type\":42,\"value\":[\"35.2\"]}]}]";
                // response_content carries the array as a JSON string, so JsonConvert.ToString
                // escapes and quotes it inside the outer object.
                string body = "{\"timestamp\":\"1765584000\",\"response_content\":" + Newtonsoft.Json.JsonConvert.ToString(content) + "}";

                Assert.Equal("SUCCESS", await NotifyAsync(provider, body));

                // Assert.Single shows that the entry with the unknown opr_id produced no log; only
                // the matched reading of 35.2 reaches the water handle.
                WatermeterLog log = Assert.IsType<WatermeterLog>(Assert.Single(await Host.LogsAsync<IWatermeterHandle>(provider)));
                Assert.Equal("000000002001", log.Channel);
                Assert.Equal(35.2m, log.TotalUsedAmount);
                Assert.Equal(new DateTime(2026, 12, 1, 8, 0, 0), log.Time);
                // Once the reading is delivered, the pending entry must be removed from the cache.
                Assert.Null(await cache.GetAsync<string>(CacheKeyPrefix + "pending"));
            }
        }

        [Fact]
        public async Task Empty_notification_answers_fail()
        {
            using (ServiceProvider provider = Host.Build())
            {
                // A body with no content must be answered with "FAIL" rather than throw.
                Assert.Equal("FAIL", await NotifyAsync(provider, ""));
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task Raw_payload_reaches_RealtimeAsync_as_the_typed_log(bool base64)
        {
            // The theory runs this JSON once as it stands and once base64-encoded, and both must
            // yield the same log.
            string json = "{\"channel\":\"meter-7\",\"totalWattage\":12.5}";
            string body = base64 ? Convert.ToBase64String(Encoding.UTF8.GetBytes(json)) : json;
            // Payload layout: the channel, a NUL character, then the body.
            byte[] payload = Encoding.UTF8.GetBytes("meter-7\0" + body);
            using (ServiceProvider provider = Host.Build())
            using (IServiceScope scope = provider.CreateScope())
            {
                DeviceModel device = new DeviceModel { DeviceType = DeviceType.Electricmeter, ProducerCode = "TuoQiang" };
                // The "Realtime" operation is picked by name for an electricity meter whose
                // producer code selects this plug-in, and it must report true.
                Assert.Equal(true, await DeviceIngress.ExecuteAsync(scope.ServiceProvider, device, "Realtime", new MemoryStream(payload)));

                ElectricmeterLog log = Assert.IsType<ElectricmeterLog>(Assert.Single(await Host.LogsAsync<IElectricmeterHandle>(provider)));
                Assert.Equal("meter-7", log.Channel);
                Assert.Equal(12.5m, log.TotalWattage);
            }
        }

        [Fact]
        public void Signs_match_the_vendor_rule()
        {
            WaterReadRequest request = new WaterReadRequest
            {
                AppKey = "key",
                AppSecret = "secret",
                NotifyUrl = "http://n/notify",
                RequestContent = new List<RequestContent> { new RequestContent { Id = "a1", Address = "addr" } },
            };
            IDictionary<string, string> form = request.ToDictionary();
            // The request content as the signing rule expects it, with every option left at its
            // default, such as time_out 0 and must_online false.
            string content = "[{\"opr_id\":\"a1\",\"cid\":\"addr\",\"address\":\"addr\",\"time_out\":0,\"must_online\":false,\"retry_times\":0,\"type\":0}]";
            // Sign rule: lowercase hex MD5 over app key, notify URL, request content, timestamp
            // and secret joined in that order, with the timestamp taken from the form itself.
            string expected = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes("key" + "http://n/notify" + content + form["timestamp"] + "secret"))).ToLower();
            // The timestamp must be ten characters, the length of Unix seconds for current times.
            Assert.Equal(10, form["timestamp"].Length);
            Assert.Equal(content, form["request_content"]);
            Assert.Equal(expected, form["sign"]);

            AsyncResponse notification = new AsyncResponse { Timestamp = "1765584000", Content = "[{\"opr_id\":\"a1\"}]", Sign = "32b1fd82ea482fd2705fbe0b0f0ba327" };
            // The same notification fails under any other secret, so the sign depends on the
            // secret.
            Assert.True(notification.CheckSign("secret"));
            Assert.False(notification.CheckSign("other"));

            // This answer's sign is upper-case hex, and CheckSign must still accept it.
            SyncResponse answer = new SyncResponse { Status = "SUCCESS", ErrorMessage = "", Timestamp = "1765584000", Content = "[{\"opr_id\":\"a1\"}]", Sign = "70A51F63E140313D83B02E07944E4A06" };
            Assert.True(answer.CheckSign("secret"));
        }

        [Fact]
        public async Task Named_client_retries_only_a_status_worth_retrying()
        {
            // Statuses are dequeued one per send in order: 404, then 200, then 400.
            StatusHandler handler = new StatusHandler(HttpStatusCode.NotFound, HttpStatusCode.OK, HttpStatusCode.BadRequest);
            // Only the primary handler is replaced, so the retry configured for the named client
            // stays active.
            using (ServiceProvider provider = Host.Build(services => services.AddHttpClient("TuoQiang").ConfigurePrimaryHttpMessageHandler(() => handler)))
            {
                HttpClient client = provider.GetService<IHttpClientFactory>().CreateClient("TuoQiang");

                // The 404 is retried and the 200 follows, which takes two sends.
                Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("http://api1.tqdianbiao.com/Api/Meter")).StatusCode);
                Assert.Equal(2, handler.Calls);
                // The 400 is returned without a retry, so there is one more send. A retry here
                // would dequeue from an empty queue and throw.
                Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("http://api1.tqdianbiao.com/Api/Meter")).StatusCode);
                Assert.Equal(3, handler.Calls);
            }
        }

        [Fact]
        public async Task Meter_missing_from_the_first_list_gets_its_address_at_a_later_pull()
        {
            // The lambda captures this flag, so setting it later changes what the meter list
            // returns on the next pull.
            bool listed = false;
            // Every path other than the meter list returns one reading for id 3001; the meter list
            // is empty until the flag is set.
            JsonHandler handler = new JsonHandler(path => path != "/Api/Meter" ? "{\"status\":1,\"data\":[{\"id\":\"3001\",\"c0\":5}]}"
                : "{\"status\":1,\"data\":[" + (listed ? "{\"id\":\"3001\",\"address\":\"000000003001\"}" : "") + "]}");
            using (ServiceProvider provider = Host.Build(services => services.AddHttpClient("TuoQiang").ConfigurePrimaryHttpMessageHandler(() => handler)))
            {
                ICapPublisher bus = provider.GetService<ICapPublisher>();
                await bus.PublishAsync("PullElectricmeterRealtimeByTuoQiang", "auth");
                // With no address listed, the log's channel falls back to the vendor id "3001".
                Assert.Equal("3001", ((ElectricmeterLog)(await Host.LogsAsync<IElectricmeterHandle>(provider))[0]).Channel);

                listed = true;
                await bus.PublishAsync("PullElectricmeterRealtimeByTuoQiang", "auth");
                // On the second pull the list gives the address, so the second log is filed under
                // 000000003001.
                Assert.Equal("000000003001", ((ElectricmeterLog)(await Host.LogsAsync<IElectricmeterHandle>(provider, 2))[1]).Channel);
            }
        }

        /// <summary>
        /// Always answers 200, with a body chosen from the request's absolute path.
        /// </summary>
        private class JsonHandler : HttpMessageHandler
        {
            private readonly Func<string, string> _answer;

            public JsonHandler(Func<string, string> answer)
            {
                _answer = answer;
            }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(_answer(request.RequestUri.AbsolutePath)) });
            }
        }

        private class StatusHandler : HttpMessageHandler
        {
            private readonly Queue<HttpStatusCode> _statuses;

            public StatusHandler(params HttpStatusCode[] statuses)
            {
                _statuses = new Queue<HttpStatusCode>(statuses);
            }

            /// <summary>
            /// Counts every send, retries included.
            /// </summary>
            public int Calls { get; private set; }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                Calls++;
                return Task.FromResult(new HttpResponseMessage(_statuses.Dequeue()));
            }
        }
    }
}
