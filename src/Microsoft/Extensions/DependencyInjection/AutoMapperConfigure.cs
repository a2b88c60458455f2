/*
 * Registers AutoMapper maps from the vendor's meter log items to the platform's electric and water
 * meter log models, which they subclass.
 */
using VelraTro.AutoMapper;
using VelraTro.Security.Hardware.TuoQiang;
using VelraTro.Security.Model;

namespace Microsoft.Extensions.DependencyInjection
{
    internal class AutoMapperConfigure : AutoMapperConfiguration
    {
        public override void Configure()
        {
            CreateMap<ElectricmeterLogsItem, ElectricmeterLog>();
            CreateMap<WatermeterLogsItem, WatermeterLog>();
        }
    }
}
