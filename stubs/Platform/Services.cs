// Stands in for the VelraTro platform, which is not here: its subscriber base, its mapping and
// its failure.
using System;
using System.Linq;
using System.Reflection;
using AutoMapper;
using DotNetCore.CAP;
using VelraTro.AutoMapper;
using VelraTro.Model;

namespace VelraTro
{
    /// <summary>
    /// A failure that the platform reports as such.
    /// </summary>
    public class FailException : Exception
    {
        public FailException(string message)
            : base(message)
        {
        }
    }
}

namespace VelraTro.AutoMapper
{
    /// <summary>
    /// A plug-in's mappings; the platform finds each one in the loaded assemblies.
    /// </summary>
    public abstract class AutoMapperConfiguration : Profile
    {
        public abstract void Configure();
    }
}

namespace VelraTro.Services
{
    public interface IBaseSubscriberService : ICapSubscribe, IDependency
    {
    }

    public abstract class BaseSubscriberService : IBaseSubscriberService
    {
        protected BaseSubscriberService(IServiceProvider provider)
        {
        }
    }

    public static class ConvertHelper
    {
        private static readonly Lazy<IMapper> _mapper = new Lazy<IMapper>(CreateMapper);

        public static T Convert<T>(object source)
        {
            return _mapper.Value.Map<T>(source);
        }

        private static IMapper CreateMapper()
        {
            return new MapperConfiguration(expression =>
            {
                foreach (Type type in AppDomain.CurrentDomain.GetAssemblies()
                    .Where(assembly => assembly.GetReferencedAssemblies().Any(name => name.Name == typeof(ConvertHelper).Assembly.GetName().Name))
                    .SelectMany(assembly => assembly.GetTypes())
                    .Where(type => type.IsSubclassOf(typeof(AutoMapperConfiguration)) && !type.IsAbstract))
                {
                    AutoMapperConfiguration configuration = (AutoMapperConfiguration)Activator.CreateInstance(type, true);
                    configuration.Configure();
                    expression.AddProfile(configuration);
                }
            }).CreateMapper();
        }
    }
}
