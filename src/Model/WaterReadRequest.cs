/*
 * A request whose payload, through BaseRequest, is a sequence of RequestContent items.
 */
using System.Collections.Generic;

namespace VelraTro.Security.Hardware.TuoQiang.Model
{
    public class WaterReadRequest : BaseRequest<IEnumerable<RequestContent>>
    {
    }
}
