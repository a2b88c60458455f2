/*
 * Electric meter service for the vendor, tagged with the pull subscriber's provider name. A pull
 * request fetches no data itself: it publishes a CAP message carrying the app secret, and only
 * when the time stored for that secret is at least 30 seconds old. Realtime readings are passed to
 * the injected handle, which receives this service as its downstream at construction.
 */
using VelraTro.CAP;
using VelraTro.Security.Model;
using VelraTro.Security.Hardware.TuoQiang.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using DotNetCore.CAP;
using VelraTro.Json;

namespace VelraTro.Security.Hardware.TuoQiang
{
    [HardwareProducer(PullSubscriberService.ProviderName)]
    [HardwareVersion("1.0.0")]
    public class ElectricmeterService : ElectricmeterServiceBase
    {
        /// <summary>
        /// Static, so shared by every instance and thread: one stamp per app secret, taken when its
        /// Lazy is first read.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Lazy<DateTime>> _apps = new ConcurrentDictionary<string, Lazy<DateTime>>();
        private static readonly Func<string, Lazy<DateTime>> _addValueFactory = auth => new Lazy<DateTime>(() => DateTime.Now, LazyThreadSafetyMode.ExecutionAndPublication);
        private static readonly Func<string, Lazy<DateTime>, Lazy<DateTime>> _updateValueFactory = (key, value) => new Lazy<DateTime>(() => DateTime.Now, LazyThreadSafetyMode.ExecutionAndPublication);

        private readonly IElectricmeterHandle _handle;
        private readonly IServiceProvider _provider;
        private readonly ILogger _logger;

        public ElectricmeterService(IElectricmeterHandle handle, ILoggerFactory loggerFactory, IServiceProvider provider)
            : base(loggerFactory)
        {
            _logger = loggerFactory.CreateLogger<ElectricmeterService>();
            _provider = provider;
            _handle = handle;
            _handle.DownstreamService = this;
        }

        public override async Task<bool> PullDataAsync(PullDataRequest request)
        {
            string auth = request.AppSecret;
            // A new secret is stamped now, so its first call publishes nothing. Example: stamped
            // at 10:00:00, a call at 10:00:20 returns without publishing, one at 10:00:31
            // publishes and restamps.
            Lazy<DateTime> lazy = _apps.GetOrAdd(auth, _addValueFactory);
            DateTime time = lazy.Value;
            if (time <= DateTime.Now.AddSeconds(-30))
            {
                VelraTro.CAP.ICapPublisher publisher = _provider.GetService<VelraTro.CAP.ICapPublisher>();
                await publisher.PublishAsync("PullElectricmeterRealtimeByTuoQiang", auth);
                // Restamping after publishing starts a new 30-second window; the update factory
                // ignores the old entry.
                _apps.AddOrUpdate(auth, _addValueFactory, _updateValueFactory);
            }
            // Returns true whether or not a message was published.
            return true;
        }

        public override Task<bool> RealtimeAsync(ElectricmeterLog item)
        {
            return _handle.WriteAsync(item);
        }

        protected override IModelBinderFactory GetModelBinderFactory()
        {
            return _provider.GetService<Abstractions.IModelBinderFactory>();
        }
    }
}
