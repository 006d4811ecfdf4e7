using ALNEVIO.RSProduction.Framework.Collections;
using ALNEVIO.RSProduction.Framework.Data.Model;
using System;
using System.Collections.Generic;

namespace ALNEVIO.RSProduction.Data.Client.Model
{
    public interface IPowerCalculator
    {
        /// <summary>
        /// Loads and computes the period's data, then calls back with the calculator.
        /// </summary>
        void LoadData(DateTime start, DateTime end, TimeSpan period, bool detailsEnabled, Action<IPowerCalculator> callback);

        PowerResults Data { get; }
    }

    /// <summary>
    /// The totals of a period, and each producing unit's part of them.
    /// </summary>
    public class PowerResults
    {
        public List<ProducingUnitPowerData> ProducingUnitData { get; set; } = new List<ProducingUnitPowerData>();
        public double AverageCO2eFactor { get; set; }
        public List<DataLogValue> EmissonValues { get; set; }
        public List<DataLogValue> TotalWattHourValues { get; set; }
        public List<DataLogValue> TotalWattHourValuesPerHour { get; set; }
        public List<DataLogValue> TotalWattValues { get; set; }
        public double TotalkWh { get; set; }
        public double TotalCost { get; set; }
        public double TotalCO2e { get; set; }
        public double TotalMaxWatt { get; set; }
    }

    public class ProducingUnitPowerData
    {
        public IRSProxyItem ProducingUnit { get; set; }
        public double MaxWatt { get; set; }
        public List<DataLogValue> WattValues { get; set; } = new List<DataLogValue>();
        public List<DataLogValue> KiloWattHourValues { get; set; } = new List<DataLogValue>();
        public List<DataLogValue> KiloWattHourValuesPerHour { get; set; }
        public double TotalkWh { get; set; }
        public double TotalCost { get; set; }
        public double TotalCO2e { get; set; }
        public List<ArticleData> ArticleData { get; set; } = new List<ArticleData>();
    }

    /// <summary>
    /// An article of a producing unit, as the power analyzer lists it.
    /// </summary>
    public class ArticleData
    {
    }
}
