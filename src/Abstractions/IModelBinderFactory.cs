namespace VelraTro.Security.Hardware.TuoQiang.Abstractions
{
    /// <summary>
    /// The plug-in's own binder factory contract over the platform's, so the services resolve the
    /// plug-in's factory and not another plug-in's.
    /// </summary>
    public interface IModelBinderFactory : Security.IModelBinderFactory
    {
    }
}
