/*
 * Runs the vendor's API program on a local port and points the plug-in's named HTTP client at it
 * through a proxy, so the plug-in's real requests and parsing run end to end. One host is shared
 * by every test in the class through IClassFixture. The tests check an electricity pull published
 * on the bus, a direct first pull that must publish nothing, and whether an accepted water read
 * leaves its channel in the cache under the opr_id it was sent with. FormCapture reads that opr_id
 * from the posted form.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Caching;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using VelraTro.CAP;
using VelraTro.Model;
using VelraTro.Security.Hardware.Abstractions;
using VelraTro.Security.Model;
using Xunit;

namespace VelraTro.Security.Hardware.TuoQiang.Tests
{
    /// <summary>
    /// The vendor's stand-in on a free loopback port, reached by the named client as its proxy.
    /// </summary>
    public class VendorApiFixture : IDisposable
    {
        /// <summary>
        /// Port 0 lets the operating system choose a free port; the bound address can be read only
        /// after Start.
        /// </summary>
        public VendorApiFixture()
        {
            WebHost = TuoQiangApi.Program.BuildWebHost(new[] { "--urls", "http://127.0.0.1:0" });
            WebHost.Start();
            Url = WebHost.ServerFeatures.Get<IServerAddressesFeature>().Addresses.First();
        }

        public IWebHost WebHost { get; }

        public string Url { get; }

        /// <summary>
        /// Requests to the vendor's absolute URLs go through the proxy to the local host. An
        /// optional capture handler sits in front of the primary handler so it can see each request
        /// and its answer.
        /// </summary>
        public ServiceProvider Build(DelegatingHandler capture = null)
        {
            return Host.Build(services =>
            {
                IHttpClientBuilder client = services.AddHttpClient("TuoQiang").ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler { Proxy = new WebProxy(Url) });
                if (capture != null) client.AddHttpMessageHandler(() => capture);
            });
        }

        public void Dispose()
        {
            WebHost.Dispose();
        }
    }

    public class VendorApiTests : IClassFixture<VendorApiFixture>
    {
        private readonly VendorApiFixture _vendor;

        public VendorApiTests(VendorApiFixture vendor)
        {
            _vendor = vendor;
        }

        /// <summary>
        /// The producer code selects this plug-in's service for the given device type.
        /// </summary>
        private static IHardwareService Service(IServiceScope scope, DeviceType type)
        {
            return scope.ServiceProvider.GetHardwareService(new DeviceModel { DeviceType = type, ProducerCode = "TuoQiang" });
        }

        [Fact]
        public async Task Electricity_pull_brings_each_meter_to_the_handle_under_its_address()
        {
            using (ServiceProvider provider = _vendor.Build())
            {
                ICapPublisher bus = provider.GetService<ICapPublisher>();
                // The unknown auth code is published first and must add no log, so both expected
                // logs come from the demo code.
                await bus.PublishAsync("PullElectricmeterRealtimeByTuoQiang", "unknown-auth");
                await bus.PublishAsync("PullElectricmeterRealtimeByTuoQiang", "demo-auth-code");

                // The logs are sorted by channel because their arrival order is not fixed.
                ElectricmeterLog[] logs = (await Host.LogsAsync<IElectricmeterHandle>(provider, 2)).Cast<ElectricmeterLog>().OrderBy(log => log.Channel).ToArray();
                Assert.Equal(new[] { "000000001001", "000000001002" }, logs.Select(log => log.Channel));
                Assert.Equal(1250.5m, logs[0].TotalWattage);
                Assert.Equal(new DateTime(2026, 12, 1, 8, 0, 0), logs[0].Time);
            }
        }

        [Fact]
        public async Task First_electricity_pull_of_an_app_publishes_nothing()
        {
            using (ServiceProvider provider = _vendor.Build())
            using (IServiceScope scope = provider.CreateScope())
            {
                ElectricmeterService service = (ElectricmeterService)Service(scope, DeviceType.Electricmeter);
                Assert.True(await service.PullDataAsync(new PullDataRequest { AppSecret = "demo-auth-code" }));

                // LogsAsync with a count of 0 returns at once, so this delay is what gives any
                // asynchronous publish time to arrive before the empty check.
                await Task.Delay(1000);
                Assert.Empty(await Host.LogsAsync<IElectricmeterHandle>(provider, 0));
            }
        }

        [Theory]
        [InlineData("demo-secret", true)]
        [InlineData("wrong-secret", false)]
        public async Task Accepted_water_read_leaves_the_channel_waiting_under_its_opr_id(string secret, bool accepted)
        {
            FormCapture capture = new FormCapture();
            using (ServiceProvider provider = _vendor.Build(capture))
            using (IServiceScope scope = provider.CreateScope())
            {
                WatermeterService service = (WatermeterService)Service(scope, DeviceType.Watermeter);
                await service.PullDataAsync(new PullDataRequest { AppKey = "demo-auth-code", AppSecret = secret, Channel = "000000002001" });

                // Completes only after the vendor has answered the water read the plug-in posted.
                string oprId = await capture.OprId.Task;
                string key = "VelraTro.Security.Hardware.TuoQiang.Async." + oprId;
                ICache cache = provider.GetService<ICache>();
                // Polls for up to about one second, because the cache entry can be written after
                // the answer comes back.
                for (int i = 0; i < 20 && await cache.GetAsync<string>(key) == null; i++)
                {
                    await Task.Delay(50);
                }
                // With the right secret the channel waits under the opr_id; with the wrong one
                // nothing is stored.
                Assert.Equal(accepted ? "000000002001" : null, await cache.GetAsync<string>(key));
            }
        }

        /// <summary>
        /// Gives the opr_id of the water read that the plug-in sent, once the vendor has answered.
        /// </summary>
        private class FormCapture : DelegatingHandler
        {
            /// <summary>
            /// SetResult can be called only once, so each provider built with this capture may send
            /// one request through it.
            /// </summary>
            public TaskCompletionSource<string> OprId { get; } = new TaskCompletionSource<string>();

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // The form is read before it is sent, and Single throws unless exactly one
                // request_content field is present.
                string form = await request.Content.ReadAsStringAsync();
                HttpResponseMessage response = await base.SendAsync(request, cancellationToken);
                string content = WebUtility.UrlDecode(form.Split('&').Single(field => field.StartsWith("request_content=")).Substring("request_content=".Length));
                // The opr_id comes from the first entry of the URL-decoded request content.
                OprId.SetResult((string)JArray.Parse(content)[0]["opr_id"]);
                return response;
            }
        }
    }
}
