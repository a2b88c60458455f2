// Stands in for the VelraTro platform, which is not here: its helpers, and the registration of
// its bus, cache, handles and logger.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Castle.Core.Logging;
using Microsoft.Extensions.Caching;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using VelraTro.CAP;
using VelraTro.Caching.Abstractions;
using VelraTro.Security.Abstractions;
using VelraTro.Security.Hardware;

namespace System
{
    public static class PlatformExtensions
    {
        public static bool HasVal(this string value)
        {
            return !string.IsNullOrWhiteSpace(value);
        }

        public static bool HasVal(this object value)
        {
            return value != null;
        }

        public static bool HasVal<T>(this IEnumerable<T> value)
        {
            return value != null && value.Any();
        }

        public static bool IsEmpty(this string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }

        public static T ChangeType<T>(this object value)
        {
            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        public static bool Implemented<T>(this Type type)
        {
            return typeof(T).IsAssignableFrom(type);
        }

        /// <summary>
        /// Unix time in milliseconds.
        /// </summary>
        public static long ToTicks(this DateTime value)
        {
            return new DateTimeOffset(value).ToUnixTimeMilliseconds();
        }
    }
}

namespace VelraTro.Common.DEncrypt
{
    public static class MD5
    {
        /// <summary>
        /// Upper-case hex MD5 of the UTF-8 text.
        /// </summary>
        public static string Encrypt(string value)
        {
            return System.Convert.ToHexString(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(value)));
        }
    }
}

namespace VelraTro.Json
{
    public static class Constant
    {
        public static readonly JsonSerializerSettings WebApiSerializerSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };
    }
}

namespace VelraTro.Common.Helper
{
    public static class PlatformServiceCollectionExtensions
    {
        /// <summary>
        /// The platform's part that a plug-in is handed: logging, the bus, the cache, a handle for
        /// each meter kind and the controllers' console logger.
        /// </summary>
        public static IServiceCollection AddPlatform(this IServiceCollection services)
        {
            services.AddLogging();
            services.AddMemoryCache();
            services.TryAddSingleton<ICapPublisher, CapPublisher>();
            services.TryAddSingleton<ICache, MemoryCacheStore>();
            services.TryAddSingleton<IElectricmeterHandle, LoggingHandle>();
            services.TryAddSingleton<IWatermeterHandle, LoggingHandle>();
            services.TryAddSingleton<Castle.Core.Logging.ILogger>(new ConsoleLogger("TuoQiang", LoggerLevel.Info));
            return services;
        }
    }
}
