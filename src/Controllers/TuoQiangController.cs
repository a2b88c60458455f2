/*
 * Receives a water-meter reading notification as a POST, reads the raw request body as UTF-8 text,
 * and logs it. When the text passes HasVal, it is deserialized into an AsyncResponse of
 * AsyncWaterReadResponseContent items and published on the "ReceiveWatermeterRealtimeByTuoQiang"
 * CAP topic. The caller gets plain text: SUCCESS after publishing, or FAIL otherwise.
 * DeserializeObject first trims any text before the JSON, so bodies with a prefix still parse.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Text;
using Castle.Core.Logging;
using VelraTro.CAP;
using VelraTro.Security.Hardware.TuoQiang.Model;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Internal;
using Newtonsoft.Json;

namespace VelraTro.Security.Hardware.TuoQiang.Controllers
{
    [Route("[controller]")]
    [ApiController]
    [AllowAnonymous]
    public class TuoQiangController : ControllerBase
    {
        private readonly ICapPublisher _capPublisher;
        private readonly ILogger _logger;

        public TuoQiangController(ICapPublisher capPublisher, ILogger logger)
        {
            _capPublisher = capPublisher;
            _logger = logger;
        }

        [HttpPost("WaterReadNotify")]
        public async Task<IActionResult> WaterReadNotifyAsync()
        {
            try
            {
                var buffer = string.Empty;
                using (var ms = new MemoryStream())
                {
                    // Buffers the body so it can be seeked; beyond 30720 bytes the buffer spills
                    // out of memory. The seek before copying catches a body already read earlier,
                    // and the seek after lets later readers see it whole.
                    this.HttpContext.Request.EnableRewind(30720);
                    if (this.HttpContext.Request.Body.CanSeek)
                        this.HttpContext.Request.Body.Seek(0, SeekOrigin.Begin);
                    await this.HttpContext.Request.Body.CopyToAsync(ms);
                    if (this.HttpContext.Request.Body.CanSeek)
                        this.HttpContext.Request.Body.Seek(0, SeekOrigin.Begin);
                    buffer = Encoding.UTF8.GetString(ms.ToArray());
                }
                _logger.Error($"接收水表抄表通知：{buffer}");
                if (buffer.HasVal())
                {
                    // A body that fails to deserialize throws here and ends in the catch, which
                    // answers FAIL without publishing.
                    await _capPublisher.PublishAsync("ReceiveWatermeterRealtimeByTuoQiang", DeserializeObject<AsyncResponse<System.Collections.Generic.IEnumerable<AsyncWaterReadResponseContent>>>(buffer));
                    return Content("SUCCESS");
                }
                return Content("FAIL");
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message, ex);
                return Content("FAIL");
            }
        }

        /// <summary>
        /// Drops leading text only when the string ends with the matching closing bracket; e.g.
        /// abc{"a":1} gives index 3 and becomes {"a":1}.
        /// </summary>
        private T DeserializeObject<T>(string json)
        {
            if (!string.IsNullOrWhiteSpace(json))
            {
                var index = 0;
                if (json.EndsWith("}") && json.Contains("{"))
                {
                    index = json.IndexOf("{");
                    if (index > 0)
                        json = json.Remove(0, index);
                }
                // Runs on the possibly trimmed string, so x[1] becomes [1].
                if (json.EndsWith("]") && json.Contains("["))
                {
                    index = json.IndexOf("[");
                    if (index > 0)
                        json = json.Remove(0, index);
                }
            }
            return JsonConvert.DeserializeObject<T>(json);
        }

    }
}
