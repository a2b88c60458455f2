// Stands in for the VelraTro platform, which is not here: the records that its handles store.
using System;
using VelraTro.Security.Hardware.Abstractions;

namespace VelraTro.Security.Model
{
    public class ElectricmeterLog : IHardwareEntity
    {
        public virtual string Channel { get; set; }

        public virtual decimal TotalWattage { get; set; }

        public virtual decimal SharpWattage { get; set; }

        public virtual decimal PeakWattage { get; set; }

        public virtual decimal EvenWattage { get; set; }

        public virtual decimal ValleyWattage { get; set; }

        public virtual decimal RemainMoney { get; set; }

        public virtual DateTime RemainTime { get; set; }

        public virtual DateTime Time { get; set; }
    }

    public class WatermeterLog : IHardwareEntity
    {
        public virtual string Channel { get; set; }

        public virtual decimal TotalUsedAmount { get; set; }

        public virtual decimal RemainAmount { get; set; }

        public virtual decimal TotalPurchaseAmount { get; set; }

        public virtual decimal Compensate { get; set; }

        public virtual decimal MonthUsedAmount { get; set; }

        public virtual decimal TotalMoney { get; set; }

        public virtual decimal TotalUsedMoney { get; set; }

        public virtual decimal RemainMoney { get; set; }

        public virtual DateTime RemainTime { get; set; }

        public virtual DateTime Time { get; set; }
    }

    /// <summary>
    /// What the platform knows of a device when it asks a service to pull its data.
    /// </summary>
    public class PullDataRequest
    {
        public string AppKey { get; set; }

        public string AppSecret { get; set; }

        public string Channel { get; set; }
    }
}
