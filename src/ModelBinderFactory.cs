/*
 * Supplies the plug-in's own complex-type binder in place of the platform's, so incoming buffers
 * are split and Base64-decoded by ComplexTypeModelBinder. It is registered as a singleton and
 * returned by ElectricmeterService.GetModelBinderFactory.
 */
using VelraTro.Security.Hardware.TuoQiang.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Reflection;
using VelraTro.Security.ModelBinding;

namespace VelraTro.Security.Hardware.TuoQiang
{
    internal class ModelBinderFactory : Security.ModelBinderFactory, Abstractions.IModelBinderFactory, IModelBinderFactory
    {
        private readonly IServiceProvider _provider;
        private readonly ILoggerFactory _loggerFactory;

        public ModelBinderFactory(IServiceProvider provider, ILoggerFactory loggerFactory)
        {
            _provider = provider;
            _loggerFactory = loggerFactory;
        }

        public override Security.ModelBinding.ComplexTypeModelBinder GetComplexTypeModelBinder(ParameterInfo parameterInfo)
        {
            // Each call resolves the serializer and builds a new binder for the given parameter.
            Abstractions.IContentSerializer contentSerializer = _provider.GetService<Abstractions.IContentSerializer>();
            return new ComplexTypeModelBinder(parameterInfo, contentSerializer, _loggerFactory);
        }
    }
}
