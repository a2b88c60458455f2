/*
 * Registers the provider's water meter service under a producer name and version and ties it to a
 * handle and the message bus. A pull request is not served here; it is published as the water pull
 * message that PullSubscriberService handles, so the call returns before any reading exists.
 * Realtime writes go to the handle, which the constructor points back at this service. The model
 * binder factory is resolved from the service provider on each call.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using VelraTro.CAP;
using VelraTro.Security.Hardware;
using VelraTro.Security.Hardware.TuoQiang.Abstractions;
using VelraTro.Security.Model;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace VelraTro.Security.Hardware.TuoQiang
{
    /// <summary>
    /// 拓强水表
    /// </summary>
    [HardwareProducer(PullSubscriberService.ProviderName)]
    [HardwareVersion("1.0.0")]
    public class WatermeterService : WatermeterServiceBase
    {
        private readonly IWatermeterHandle _handle;
        private readonly IServiceProvider _provider;
        private readonly ILogger _logger;

        private static readonly ConcurrentDictionary<string, Lazy<DateTime>> _apps = new ConcurrentDictionary<string, Lazy<DateTime>>();
        private static readonly Func<string, Lazy<DateTime>> _addValueFactory = auth => new Lazy<DateTime>(() => DateTime.Now, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
        private static readonly Func<string, Lazy<DateTime>, Lazy<DateTime>> _updateValueFactory = (key, value) => new Lazy<DateTime>(() => DateTime.Now, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

        public WatermeterService(IWatermeterHandle handle, ILoggerFactory loggerFactory, IServiceProvider provider)
            : base(loggerFactory)
        {
            _logger = loggerFactory.CreateLogger<WatermeterService>();
            _provider = provider;
            _handle = handle;

            // Gives the handle its back reference to this instance during construction, before any
            // pull or write call can reach it.
            _handle.DownstreamService = this;
        }

        public override async Task<bool> PullDataAsync(PullDataRequest request)
        {
            var publisher = _provider.GetService<ICapPublisher>();
            await publisher.PublishAsync("PullWatermeterRealtimeByTuoQiang", request);

            // true only means the pull message was published; the reading arrives later through
            // the notification and write messages.
            return true;
        }

        public override Task<bool> RealtimeAsync(WatermeterLog item)
        {
            // The handle's result is returned as is, so its false reaches the caller unchanged.
            return _handle.WriteAsync(item);
        }

        protected override IModelBinderFactory GetModelBinderFactory()
        {
            // GetService returns null when no factory of this provider-specific interface is
            // registered.
            return _provider.GetService<VelraTro.Security.Hardware.TuoQiang.Abstractions.IModelBinderFactory>();
        }
    }
}
