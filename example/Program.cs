// Plays the VelraTro platform's part, which is not here: it hosts the plug-in and its controller,
// pulls the devices listed in appsettings.json on a schedule, and hands raw device payloads to
// the plug-in's services.
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using VelraTro.Common.Helper;
using VelraTro.Model;
using VelraTro.Security;
using VelraTro.Security.Hardware.Abstractions;
using VelraTro.Security.Hardware.TuoQiang.Controllers;
using VelraTro.Security.Model;
using VelraTro.Services.Http;

namespace Example
{
    public class Program
    {
        private const string ProducerCode = "TuoQiang";

        public static void Main(string[] args)
        {
            BuildWebHost(args).Run();
        }

        /// <summary>
        /// Returns the built but unstarted host so a caller can start it; settings come from
        /// appsettings.json in the output folder, and command-line arguments such as
        /// --Scheduler:IntervalSeconds override them.
        /// </summary>
        public static IWebHost BuildWebHost(string[] args)
        {
            return WebHost.CreateDefaultBuilder(args)
                .UseContentRoot(AppContext.BaseDirectory)
                .ConfigureServices(services =>
                {
                    // Adds the controller's assembly as an application part so MVC discovers and
                    // serves its routes.
                    services.AddMvcCore().AddApplicationPart(typeof(TuoQiangController).Assembly);
                    services.AddPlatform().AddTuoQiang();
                    services.AddHostedService<Scheduler>();
                })
                .Configure(app =>
                {
                    // Map strips /device from the path inside the branch and Run ends the pipeline
                    // there, so IngressAsync sees /{deviceType}/{dataType} and these requests
                    // never reach MVC.
                    app.Map("/device", device => device.Run(IngressAsync));
                    app.UseMvc();
                })
                .Build();
        }

        /// <summary>
        /// POST /device/{deviceType}/{dataType}: the body is the device's raw payload.
        /// </summary>
        private static async Task IngressAsync(HttpContext context)
        {
            // For /Electricmeter/Realtime this gives Electricmeter and Realtime; a path with fewer
            // than two segments makes route[1] throw.
            string[] route = context.Request.Path.Value.Trim('/').Split('/');
            // Parsing ignores case, so watermeter selects Watermeter; a name that is not a
            // DeviceType member throws.
            DeviceModel device = new DeviceModel { DeviceType = Enum.Parse<DeviceType>(route[0], true), ProducerCode = ProducerCode };
            object result = await DeviceIngress.ExecuteAsync(context.RequestServices, device, route[1], context.Request.Body);
            await context.Response.WriteAsync(JsonConvert.SerializeObject(result));
        }

        /// <summary>
        /// One entry of Scheduler:Devices, made of the pull request's fields plus the device type
        /// that picks the service; the whole object is passed as the PullData model.
        /// </summary>
        public class Device : PullDataRequest
        {
            public DeviceType DeviceType { get; set; }
        }

        /// <summary>
        /// Every Scheduler:IntervalSeconds, asks the TuoQiang service of each listed device to pull
        /// its data.
        /// </summary>
        private class Scheduler : BackgroundService
        {
            private readonly IServiceScopeFactory _scopeFactory;
            private readonly IConfiguration _configuration;
            private readonly ILogger _logger;

            public Scheduler(IServiceScopeFactory scopeFactory, IConfiguration configuration, ILogger<Scheduler> logger)
            {
                _scopeFactory = scopeFactory;
                _configuration = configuration;
                _logger = logger;
            }

            /// <summary>
            /// Settings are read once, at start. The delay comes before each round, so the first
            /// pull waits a full interval, and shutdown cancels the delay, which ends the loop.
            /// Devices are pulled one after another.
            /// </summary>
            protected override async Task ExecuteAsync(CancellationToken stoppingToken)
            {
                TimeSpan interval = TimeSpan.FromSeconds(_configuration.GetValue("Scheduler:IntervalSeconds", 10));
                // Get returns null when the section is missing, so the empty array keeps the loop
                // waiting without pulling.
                Device[] devices = _configuration.GetSection("Scheduler:Devices").Get<Device[]>() ?? new Device[0];
                while (!stoppingToken.IsCancellationRequested)
                {
                    await Task.Delay(interval, stoppingToken);
                    foreach (Device device in devices)
                    {
                        try
                        {
                            // Each pull gets its own scope, so scoped services are created and
                            // disposed per device; a failure is logged and the next device still
                            // runs.
                            using (IServiceScope scope = _scopeFactory.CreateScope())
                            {
                                IHardwareService service = scope.ServiceProvider.GetHardwareService(new DeviceModel { DeviceType = device.DeviceType, ProducerCode = ProducerCode });
                                // If no service matched, service is null and this line throws into
                                // the catch; the cast needs the returned task to be a
                                // Task<object>, and its result is discarded.
                                await (Task<object>)service.ExecuteAsync("PullData", device);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Pulling {0} {1} failed", device.DeviceType, device.Channel);
                        }
                    }
                }
            }
        }
    }
}
