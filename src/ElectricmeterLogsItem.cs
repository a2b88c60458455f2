/*
 * Binds the vendor's electric meter JSON onto the platform's ElectricmeterLog model, overriding
 * each property only to attach a JSON key while values are stored by the base class;
 * AutoMapperConfigure maps it back to ElectricmeterLog.
 */
using VelraTro.Security.Model;
using Newtonsoft.Json;
using System;

namespace VelraTro.Security.Hardware.TuoQiang
{
    public class ElectricmeterLogsItem : ElectricmeterLog
    {
        [JsonProperty("id")]
        public override string Channel { get => base.Channel; set => base.Channel = value; }

        /// <summary>
        /// Wattages arrive under numbered keys c0 to c4, mapped in order to total, sharp, peak,
        /// even and valley wattage.
        /// </summary>
        [JsonProperty("c0")]
        public override decimal TotalWattage { get => base.TotalWattage; set => base.TotalWattage = value; }

        [JsonProperty("c1")]
        public override decimal SharpWattage { get => base.SharpWattage; set => base.SharpWattage = value; }

        [JsonProperty("c2")]
        public override decimal PeakWattage { get => base.PeakWattage; set => base.PeakWattage = value; }

        [JsonProperty("c3")]
        public override decimal EvenWattage { get => base.EvenWattage; set => base.EvenWattage = value; }

        [JsonProperty("c4")]
        public override decimal ValleyWattage { get => base.ValleyWattage; set => base.ValleyWattage = value; }

        [JsonProperty("remain_money")]
        public override decimal RemainMoney { get => base.RemainMoney; set => base.RemainMoney = value; }

        /// <summary>
        /// The two timestamps come separately: money_modify_time sets RemainTime, and
        /// power_modify_time sets Time.
        /// </summary>
        [JsonProperty("money_modify_time")]
        public override DateTime RemainTime { get => base.RemainTime; set => base.RemainTime = value; }

        [JsonProperty("power_modify_time")]
        public override DateTime Time { get => base.Time; set => base.Time = value; }
    }
}
