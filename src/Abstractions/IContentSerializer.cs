namespace VelraTro.Security.Hardware.TuoQiang.Abstractions
{
    /// <summary>
    /// The plug-in's own serializer contract over the platform's, so the services resolve the
    /// plug-in's serializer and not another plug-in's.
    /// </summary>
    public interface IContentSerializer : Security.IContentSerializer
    {
    }
}
