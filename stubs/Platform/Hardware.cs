// Stands in for the VelraTro platform, which is not here: its hardware services, their lookup,
// and a device handle that keeps what it is given.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using VelraTro.Model;
using VelraTro.Security;
using VelraTro.Security.Hardware;
using VelraTro.Security.Hardware.Abstractions;
using VelraTro.Security.Model;

namespace VelraTro.Model
{
    public enum DeviceType
    {
        Watermeter,
        Electricmeter
    }

    /// <summary>
    /// Names a hardware service by its device type and its producer's code.
    /// </summary>
    public class DeviceModel
    {
        public DeviceType DeviceType { get; set; }

        public string ProducerCode { get; set; }
    }

    /// <summary>
    /// Marks a class that a plug-in registers with the container.
    /// </summary>
    public interface IDependency
    {
    }
}

namespace VelraTro.Security
{
    /// <summary>
    /// A device kind's service of one producer.
    /// </summary>
    public interface IHardwareService : IDependency
    {
        DeviceType DeviceType { get; }

        /// <summary>
        /// Runs the service's {dataType}Async method; the task is a Task&lt;object&gt; of its result.
        /// </summary>
        Task ExecuteAsync(string dataType, object model);
    }
}

namespace VelraTro.Security.Hardware
{
    [AttributeUsage(AttributeTargets.Class)]
    public class HardwareProducerAttribute : Attribute
    {
        public HardwareProducerAttribute(string code)
        {
            Code = code;
        }

        public string Code { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class HardwareVersionAttribute : Attribute
    {
        public HardwareVersionAttribute(string version)
        {
            Version = version;
        }

        public string Version { get; }
    }

    /// <summary>
    /// Dispatches ExecuteAsync to the service's own methods; a raw payload (byte[]) is first bound
    /// to the method's parameter through the service's model binder factory.
    /// </summary>
    public abstract class HardwareServiceBase : IHardwareService
    {
        public abstract DeviceType DeviceType { get; }

        public abstract Task<bool> PullDataAsync(PullDataRequest request);

        protected abstract IModelBinderFactory GetModelBinderFactory();

        public Task ExecuteAsync(string dataType, object model)
        {
            return InvokeAsync(dataType, model);
        }

        private async Task<object> InvokeAsync(string dataType, object model)
        {
            MethodInfo method = GetType().GetMethod(dataType + "Async");
            if (model is byte[] payload)
            {
                model = GetModelBinderFactory().GetComplexTypeModelBinder(method.GetParameters()[0]).BindModel(payload, Encoding.UTF8);
            }
            Task task = (Task)method.Invoke(this, new[] { model });
            await task;
            return task.GetType().GetProperty("Result").GetValue(task);
        }
    }

    public abstract class ElectricmeterServiceBase : HardwareServiceBase
    {
        protected ElectricmeterServiceBase(ILoggerFactory loggerFactory)
        {
        }

        public override DeviceType DeviceType => DeviceType.Electricmeter;

        public abstract Task<bool> RealtimeAsync(ElectricmeterLog item);
    }

    public abstract class WatermeterServiceBase : HardwareServiceBase
    {
        protected WatermeterServiceBase(ILoggerFactory loggerFactory)
        {
        }

        public override DeviceType DeviceType => DeviceType.Watermeter;

        public abstract Task<bool> RealtimeAsync(WatermeterLog item);
    }

    /// <summary>
    /// Stores the readings of electricity meters.
    /// </summary>
    public interface IElectricmeterHandle
    {
        IHardwareService DownstreamService { get; set; }

        Task<bool> WriteAsync(ElectricmeterLog log);
    }

    /// <summary>
    /// Stores the readings of water meters.
    /// </summary>
    public interface IWatermeterHandle
    {
        IHardwareService DownstreamService { get; set; }

        Task<bool> WriteAsync(WatermeterLog log);
    }
}

namespace VelraTro.Security.Hardware.Abstractions
{
    /// <summary>
    /// A record that a device handle stores.
    /// </summary>
    public interface IHardwareEntity
    {
    }

    public static class HardwareServiceProviderExtensions
    {
        /// <summary>
        /// The registered hardware service of the device type whose [HardwareProducer] code matches.
        /// </summary>
        public static IHardwareService GetHardwareService(this IServiceProvider provider, DeviceModel model)
        {
            return provider.GetServices<IHardwareService>().FirstOrDefault(service => service.DeviceType == model.DeviceType
                && service.GetType().GetCustomAttribute<HardwareProducerAttribute>()?.Code == model.ProducerCode);
        }
    }
}

namespace VelraTro.Security.Abstractions
{
    /// <summary>
    /// A handle that keeps each log, writes it to the log output as JSON and answers true.
    /// </summary>
    public class LoggingHandle : IElectricmeterHandle, IWatermeterHandle
    {
        private readonly ILogger _logger;

        public LoggingHandle(ILogger<LoggingHandle> logger)
        {
            _logger = logger;
        }

        public IHardwareService DownstreamService { get; set; }

        public ConcurrentQueue<IHardwareEntity> Logs { get; } = new ConcurrentQueue<IHardwareEntity>();

        public Task<bool> WriteAsync(ElectricmeterLog log)
        {
            return KeepAsync(log);
        }

        public Task<bool> WriteAsync(WatermeterLog log)
        {
            return KeepAsync(log);
        }

        private Task<bool> KeepAsync(IHardwareEntity log)
        {
            Logs.Enqueue(log);
            _logger.LogInformation("{0}: {1}", log.GetType().Name, JsonConvert.SerializeObject(log));
            return Task.FromResult(true);
        }
    }
}

namespace VelraTro.Services.Http
{
    /// <summary>
    /// The device ingress: hands a request body to a hardware service as its raw payload.
    /// </summary>
    public static class DeviceIngress
    {
        public static async Task<object> ExecuteAsync(IServiceProvider provider, DeviceModel device, string dataType, Stream body)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                await body.CopyToAsync(ms);
                IHardwareService service = provider.GetHardwareService(device);
                return await (Task<object>)service.ExecuteAsync(dataType, ms.ToArray());
            }
        }
    }
}
