// Stands in for the VelraTro platform, which is not here: the binding of a raw device payload
// to a service method's parameter.
using System;
using System.Reflection;
using System.Text;

namespace VelraTro.Security
{
    public interface IContentSerializer
    {
        object Deserialize(string value, Type type);
    }

    public interface IModelBinderFactory
    {
        ModelBinding.ComplexTypeModelBinder GetComplexTypeModelBinder(ParameterInfo parameterInfo);
    }

    public abstract class ModelBinderFactory : IModelBinderFactory
    {
        public abstract ModelBinding.ComplexTypeModelBinder GetComplexTypeModelBinder(ParameterInfo parameterInfo);
    }
}

namespace VelraTro.Security.ModelBinding
{
    /// <summary>
    /// Turns a payload into the message text, then deserializes it to the parameter's type.
    /// </summary>
    public class ComplexTypeModelBinder
    {
        private readonly ParameterInfo _parameterInfo;
        private readonly IContentSerializer _contentSerializer;

        public ComplexTypeModelBinder(ParameterInfo parameterInfo, IContentSerializer contentSerializer)
        {
            _parameterInfo = parameterInfo;
            _contentSerializer = contentSerializer;
        }

        /// <summary>
        /// Splits a payload into its identifier and message; by default the whole payload is the message.
        /// </summary>
        public virtual ValueTuple<string, byte[]> ConvertStream(byte[] buffer, Encoding encoding)
        {
            return (string.Empty, buffer);
        }

        public object BindModel(byte[] buffer, Encoding encoding)
        {
            byte[] message = ConvertStream(buffer, encoding).Item2;
            return _contentSerializer.Deserialize(encoding.GetString(message), _parameterInfo.ParameterType);
        }
    }
}
