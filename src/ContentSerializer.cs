/*
 * Implements both the plug-in's and the platform's IContentSerializer, and every method hands
 * Newtonsoft.Json the same Constant.WebApiSerializerSettings, so values written here are read back
 * under the same rules; it is registered as a singleton.
 */
using VelraTro.Security;
using VelraTro.Json;
using VelraTro.Security.Hardware.TuoQiang.Abstractions;
using Newtonsoft.Json;
using System;

namespace VelraTro.Security.Hardware.TuoQiang
{
    public class ContentSerializer : Abstractions.IContentSerializer, IContentSerializer
    {
        public T Deserialize<T>(string value)
        {
            return JsonConvert.DeserializeObject<T>(value, Constant.WebApiSerializerSettings);
        }

        public object Deserialize(string value, Type type)
        {
            return JsonConvert.DeserializeObject(value, type, Constant.WebApiSerializerSettings);
        }

        public string Serialize<T>(T value)
        {
            return JsonConvert.SerializeObject(value, Constant.WebApiSerializerSettings);
        }
    }
}
