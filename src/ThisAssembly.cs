/*
 * Empty marker class whose type locates this assembly for the service scan.
 */
namespace VelraTro.Security.Hardware.TuoQiang
{
    internal class ThisAssembly
    {
    }
}
