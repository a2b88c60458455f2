using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using VelraTro.Common.Helper;
using VelraTro.Security.Abstractions;
using VelraTro.Security.Hardware.Abstractions;

namespace VelraTro.Security.Hardware.TuoQiang.Tests
{
    /// <summary>
    /// The plug-in as AddTuoQiang registers it, with the platform's stand-in as its host.
    /// </summary>
    internal static class Host
    {
        public static ServiceProvider Build(Action<IServiceCollection> configure = null)
        {
            IServiceCollection services = new ServiceCollection().AddPlatform().AddTuoQiang();
            configure?.Invoke(services);
            return services.BuildServiceProvider();
        }

        /// <summary>
        /// Waits until the handle holds the given number of logs, and gives them.
        /// </summary>
        public static async Task<IHardwareEntity[]> LogsAsync<THandle>(IServiceProvider provider, int count = 1)
        {
            LoggingHandle handle = (LoggingHandle)(object)provider.GetService<THandle>();
            for (int i = 0; i < 100 && handle.Logs.Count < count; i++)
            {
                await Task.Delay(50);
            }
            return handle.Logs.ToArray();
        }
    }
}
