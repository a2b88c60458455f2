/*
 * Splits a raw message into an identifier and a Base64-decoded payload, overriding the platform's
 * complex-type binder; ModelBinderFactory creates it with the plug-in's serializer and a logger.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.Extensions.Logging;

namespace VelraTro.Security.Hardware.TuoQiang
{
    public class ComplexTypeModelBinder : VelraTro.Security.ModelBinding.ComplexTypeModelBinder
    {
        private readonly ILogger _logger;

        public ComplexTypeModelBinder(ParameterInfo parameterInfo, IContentSerializer contentSerializer, ILoggerFactory loggerFactory)
            : base(parameterInfo, contentSerializer)
        {
            _logger = loggerFactory.CreateLogger<ComplexTypeModelBinder>();
        }

        public override ValueTuple<string, byte[]> ConvertStream(byte[] buffer, Encoding encoding)
        {
            // The first zero byte separates the two parts and must be present: with none, index is
            // -1 and GetString throws. Example: A1, a zero byte, then QUJD gives identifier A1 and
            // the bytes of ABC.
            int index = Array.IndexOf(buffer, (byte) 0x00);
            string identifier = encoding.GetString(buffer, 0, index);
            byte[] message = buffer.Skip(index + 1).ToArray();

            try
            {
                message = Convert.FromBase64String(encoding.GetString(message));
            }
            catch (Exception ex)
            {
                // A payload that is not valid Base64 is logged and passed on as its raw bytes.
                _logger.LogError(ex, ex.Message);
            }
            return (identifier, message);
        }
    }
}
