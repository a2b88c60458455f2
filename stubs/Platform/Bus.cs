// Stands in for the VelraTro platform, which is not here: its message bus, run in process.
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using DotNetCore.CAP;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace VelraTro.CAP
{
    /// <summary>
    /// Publishes a message under a name to the subscribers of that name.
    /// </summary>
    public interface ICapPublisher
    {
        Task PublishAsync(string name, object content);
    }

    /// <summary>
    /// Sends each message as JSON to every method of a registered ICapSubscribe that carries
    /// [CapSubscribe(name)], in a new scope, once PublishAsync has returned.
    /// </summary>
    public class CapPublisher : ICapPublisher
    {
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly ILogger _logger;

        public CapPublisher(IServiceScopeFactory scopeFactory, ILogger<CapPublisher> logger)
        {
            _scopeFactory = scopeFactory;
            _logger = logger;
        }

        public Task PublishAsync(string name, object content)
        {
            string json = JsonConvert.SerializeObject(content);
            Task.Run(() => DeliverAsync(name, json));
            return Task.CompletedTask;
        }

        private async Task DeliverAsync(string name, string json)
        {
            using (IServiceScope scope = _scopeFactory.CreateScope())
            {
                foreach (ICapSubscribe subscriber in scope.ServiceProvider.GetServices<ICapSubscribe>())
                {
                    foreach (MethodInfo method in subscriber.GetType().GetMethods()
                        .Where(m => m.GetCustomAttributes<CapSubscribeAttribute>().Any(a => a.Name == name)))
                    {
                        try
                        {
                            object message = JsonConvert.DeserializeObject(json, method.GetParameters()[0].ParameterType);
                            await (Task)method.Invoke(subscriber, new[] { message });
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "{0} failed on {1}", method.Name, name);
                        }
                    }
                }
            }
        }
    }
}
