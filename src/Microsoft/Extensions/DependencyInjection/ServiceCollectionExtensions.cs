/*
 * Registers the plug-in with dependency injection. AddTuoQiang scans this assembly's public
 * concrete classes that implement IDependency and registers each as scoped, then adds the
 * serializer and binder factory as singletons unless already present, plus an HTTP client named
 * after the provider that retries responses with listed status codes. ThisAssembly finds the
 * assembly through the marker class of that name and caches it.
 */
using VelraTro.Model;
using VelraTro.Security;
using VelraTro.Security.Hardware.TuoQiang;
using VelraTro.Security.Hardware.TuoQiang.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Polly;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class ServiceCollectionExtensions
    {
        private static readonly Type HardwareServiceType = typeof(IHardwareService);
        /// <summary>
        /// NotFound is listed beside the timeout and server-error codes; a response with any of
        /// these codes is retried.
        /// </summary>
        private static readonly HttpStatusCode[] httpStatusCodesWorthRetrying = new HttpStatusCode[]
        {
            HttpStatusCode.NotFound,
            HttpStatusCode.RequestTimeout,
            HttpStatusCode.InternalServerError,
            HttpStatusCode.BadGateway,
            HttpStatusCode.ServiceUnavailable,
            HttpStatusCode.GatewayTimeout
        };
        private static Assembly _thisAssembly;

        /// <summary>
        /// The plug-in's start: its services, its serializer and binder factory, and the vendor's
        /// HTTP client, which retries the responses whose status is worth retrying.
        /// </summary>
        public static IServiceCollection AddTuoQiang(this IServiceCollection services)
        {
            foreach (Type type in ThisTypes())
            {
                // A hardware service is registered only under IHardwareService; any other class is
                // registered under every interface it implements.
                IEnumerable<Type> serviceTypes = HardwareServiceType.IsAssignableFrom(type) ? new[] { HardwareServiceType } : type.GetInterfaces();
                foreach (Type serviceType in serviceTypes)
                {
                    services.AddScoped(serviceType, type);
                }
            }
            // TryAdd keeps a serializer or factory the host registered earlier.
            services.TryAddSingleton<VelraTro.Security.Hardware.TuoQiang.Abstractions.IContentSerializer, ContentSerializer>();
            services.TryAddSingleton<VelraTro.Security.Hardware.TuoQiang.Abstractions.IModelBinderFactory, VelraTro.Security.Hardware.TuoQiang.ModelBinderFactory>();
            services.AddHttpClient(PullSubscriberService.ProviderName)
                .AddPolicyHandler(Policy.HandleResult<HttpResponseMessage>(response => httpStatusCodesWorthRetrying.Contains(response.StatusCode)).RetryAsync(3));
            return services;
        }

        private static Assembly ThisAssembly
        {
            get
            {
                if (_thisAssembly == null) _thisAssembly = typeof(VelraTro.Security.Hardware.TuoQiang.ThisAssembly).Assembly;
                return _thisAssembly;
            }
        }

        private static IEnumerable<Type> ThisTypes()
        {
            return ThisAssembly
                .ExportedTypes
                .Where(t => t.IsClass && !t.IsAbstract && t.Implemented<IDependency>());
        }
    }
}
