/*
 * Declares the subscriber contract for this meter integration, extending IBaseSubscriberService
 * with pulling realtime water and electric meter data, handling water-read notifications, and
 * writing single meter log entries.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using DotNetCore.CAP;

using VelraTro.AutoMapper;
using VelraTro.Caching.Abstractions;
using VelraTro.CAP;
using VelraTro.Common.Helper;
using VelraTro.Security.Abstractions;
using VelraTro.Security.Hardware.Abstractions;
using VelraTro.Security.Hardware.TuoQiang.Model;
using VelraTro.Security.Model;
using VelraTro.Services;
using VelraTro.Services.Http;

namespace VelraTro.Security.Hardware.TuoQiang
{
    public interface IPullSubscriberService : IBaseSubscriberService
    {
        Task PullWatermeterRealtimeDataAsync(PullDataRequest request);

        /// <summary>
        /// Takes the same AsyncResponse shape the controller publishes for water-read
        /// notifications.
        /// </summary>
        Task ReceiveWatermeterRealtimeAsync(AsyncResponse<IEnumerable<AsyncWaterReadResponseContent>> response);

        Task WriteWatermeterRealtimeAsync(WatermeterLog item);

        Task PullElectricmeterRealtimeDataAsync(string auth);

        Task WriteElectricmeterRealtimeAsync(ElectricmeterLog item);
    }
}
