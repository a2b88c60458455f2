/*
 * Starts the example host on a free port, then checks that the plug-in's controller answers and
 * that its two hardware services and its bus subscriber resolve from the container.
 */
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using DotNetCore.CAP;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using VelraTro.Model;
using VelraTro.Security.Hardware.Abstractions;
using Xunit;

namespace VelraTro.Security.Hardware.TuoQiang.Tests
{
    public class ExampleTests
    {
        [Fact]
        public async Task Example_host_serves_the_controller_and_resolves_the_plugin()
        {
            // Port 0 lets the system pick a free port, and an hour's interval keeps the scheduler
            // from pulling during the test, because its first pull waits a full interval.
            using (IWebHost host = Example.Program.BuildWebHost(new[] { "--urls", "http://127.0.0.1:0", "--Scheduler:IntervalSeconds", "3600" }))
            using (HttpClient client = new HttpClient())
            {
                host.Start();
                // The chosen port is only known after Start, so the address is read back from the
                // server.
                string url = host.ServerFeatures.Get<IServerAddressesFeature>().Addresses.First();
                HttpResponseMessage response = await client.PostAsync(url + "/TuoQiang/WaterReadNotify", new StringContent(""));
                Assert.Equal("FAIL", await response.Content.ReadAsStringAsync());

                using (IServiceScope scope = host.Services.CreateScope())
                {
                    Assert.IsType<ElectricmeterService>(scope.ServiceProvider.GetHardwareService(new DeviceModel { DeviceType = DeviceType.Electricmeter, ProducerCode = "TuoQiang" }));
                    Assert.IsType<WatermeterService>(scope.ServiceProvider.GetHardwareService(new DeviceModel { DeviceType = DeviceType.Watermeter, ProducerCode = "TuoQiang" }));
                    // GetService returns the last registered ICapSubscribe, so this checks the
                    // last registration.
                    Assert.IsType<PullSubscriberService>(scope.ServiceProvider.GetService<ICapSubscribe>());
                }
            }
        }
    }
}
