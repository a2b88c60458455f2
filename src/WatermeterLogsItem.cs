/*
 * Binds the vendor's water meter JSON onto the platform's WatermeterLog model, overriding each
 * property only to attach a JSON key while values are stored by the base class.
 * AutoMapperConfigure maps it to WatermeterLog.
 */
using VelraTro.Security.Model;
using Newtonsoft.Json;
using System;

namespace VelraTro.Security.Hardware.TuoQiang
{
    public class WatermeterLogsItem : WatermeterLog
    {
        /// <summary>
        /// The vendor's id key fills Channel, as in the electric meter item.
        /// </summary>
        [JsonProperty("id")]
        public override string Channel { get => base.Channel; set => base.Channel = value; }

        /// <summary>
        /// The amount and money fields use DefaultValueHandling.Ignore, so any of them equal to
        /// zero is left out when the item is serialized; an item with RemainMoney 0 and
        /// RemainAmount 12.5 writes remain_amount but no remain_money.
        /// </summary>
        [JsonProperty("total_used_amount", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public override decimal TotalUsedAmount { get => base.TotalUsedAmount; set => base.TotalUsedAmount = value; }

        [JsonProperty("remain_amount", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public override decimal RemainAmount { get => base.RemainAmount; set => base.RemainAmount = value; }

        [JsonProperty("total_purchase_amount", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public override decimal TotalPurchaseAmount { get => base.TotalPurchaseAmount; set => base.TotalPurchaseAmount = value; }

        [JsonProperty("compensate", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public override decimal Compensate { get => base.Compensate; set => base.Compensate = value; }

        [JsonProperty("month_used_amount", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public override decimal MonthUsedAmount { get => base.MonthUsedAmount; set => base.MonthUsedAmount = value; }

        [JsonProperty("total_money", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public override decimal TotalMoney { get => base.TotalMoney; set => base.TotalMoney = value; }

        [JsonProperty("total_used_money", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public override decimal TotalUsedMoney { get => base.TotalUsedMoney; set => base.TotalUsedMoney = value; }

        [JsonProperty("remain_money", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public override decimal RemainMoney { get => base.RemainMoney; set => base.RemainMoney = value; }

        /// <summary>
        /// The timestamps carry no such option, so they are always written; remain_modify_time sets
        /// RemainTime and used_amount_modify_time sets Time.
        /// </summary>
        [JsonProperty("remain_modify_time")]
        public override DateTime RemainTime { get => base.RemainTime; set => base.RemainTime = value; }

        [JsonProperty("used_amount_modify_time")]
        public override DateTime Time { get => base.Time; set => base.Time = value; }
    }
}
