/*
 * Builds per-power-source power series from a time-series database and derives energy, price and
 * emission figures for a requested period. LoadData runs a fixed sequence: LoadWattData fills the
 * shared powerSourceData bag, the kWh series is computed from the watts in that bag, and then the
 * price, emission and preparation steps run before the callback is invoked. Each series is scaled
 * by its source's Distribution value.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using ALNEVIO.RSProduction.Framework.Collections;
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Framework.Infrastructure;
using ALNEVIO.RSProduction.Framework.UI;
using ALNEVIO.RSProduction.Framework.UI.Model;


namespace ALNEVIO.RSProduction.Data.Client.Model
{
    public partial class PowerCalculator : IPowerCalculator
    {
        private readonly ALNEVIO.RSProduction.Framework.UI.Model.IEnvironment environment;
        private ConcurrentBag<ProducingUnitPowerData> powerSourceData;
        private readonly ILog log;

        public PowerResults Data { get; }

        private readonly ALNEVIO.RSProduction.Framework.Services.IIOMetricServiceClient ioMetricClient;

        public PowerCalculator(ALNEVIO.RSProduction.Framework.UI.Model.IEnvironment environment, ILog log, ALNEVIO.RSProduction.Framework.Services.IIOMetricServiceClient ioMetricClient)
        {
            this.environment = environment;
            this.log = log;
            this.ioMetricClient = ioMetricClient;
            Data = new PowerResults();
            // Shared by the LoadData steps; LoadWattData adds to it and the later steps read it.
            powerSourceData = new ConcurrentBag<ProducingUnitPowerData>();
        }

        /// <summary>
        /// Computes the period for the power sources of the data model: watts per window, their
        /// energy (mean watts × window length in hours / 1000 kWh), price and emissions.
        /// </summary>
        public void LoadData(DateTime start, DateTime end, TimeSpan period, bool detailsEnabled, Action<IPowerCalculator> callback)
        {
            LoadWattData(start, end, environment.Model.GetItems(RSEntityTypes.RSPowerSource, true).Cast<IRSProxyItem>(), period);

            foreach (var item in powerSourceData)
                item.KiloWattHourValues = item.WattValues.Select(x => new DataLogValue(x.Time, x.Value * period.TotalHours / 1000)).ToList();

            LoadPriceData(start, end, period);
            LoadEmissionData(start, end, period);
            CalculateAndPrepareEnergyData(start, end, period);
            // Runs synchronously, after all loading and calculation steps have finished.
            callback(this);
        }

        private void LoadWattData(DateTime startDate, DateTime endDate, IEnumerable<IRSProxyItem> powerSources, TimeSpan groupByTime)
        {
            try
            {
                // The cast truncates, so a 90-second period produces "1m" windows.
                int groupByMinutes = (int)groupByTime.TotalMinutes;


                var query = $"from(bucket: \"{environment.Installation.InstallationID}\")\n"
                    + $"|> range(start: {GetUTCString(startDate)}, stop: {GetUTCString(endDate)})\n"
                    + "|> filter(fn: (r) => r._measurement == \"Power\")\n"
                    + "|> filter(fn: (r) => r._field == \"Data\")\n"
                    + $"|> aggregateWindow(every: {groupByMinutes}m, fn: mean)";

                var values = LoadAndDeserializeData(query);

                // A second query without windowing returns the single maximum of each series over
                // the whole range, and this becomes MaxWatt.
                var maxquery = $"from(bucket: \"{environment.Installation.InstallationID}\")\n"
                    + $"|> range(start: {GetUTCString(startDate)}, stop: {GetUTCString(endDate)})\n"
                    + "|> filter(fn: (r) => r._measurement == \"Power\")\n"
                    + "|> filter(fn: (r) => r._field == \"Data\")\n"
                    + "|> max()";
                
                var maxSeries = LoadAndDeserializeData(maxquery);

                foreach (dynamic powerSource in powerSources)
                {
                    var iometric = powerSource.Metric;
                    // Series are matched to a source by comparing their "Metric" tag with the
                    // metric ID as a string. Each matching series yields its own item, so one
                    // source can produce several items.
                    var iowattdata = values.Where(x => x.Tags.ContainsKey("Metric") && x.Tags["Metric"] == iometric.ID.ToString());

                    foreach (var data in iowattdata)
                    {
                        // The source's Distribution divided by 1000 is the factor applied to every
                        // watt value and to the maximum.
                        double distribution = powerSource.Distribution / 1000;

                        ProducingUnitPowerData item = new ProducingUnitPowerData { ProducingUnit = powerSource.ProducingUnit };

                        var metricMax = maxSeries.FirstOrDefault(x => x.Tags.ContainsKey("Metric") && x.Tags["Metric"] == iometric.ID.ToString());

                        // MaxWatt is left at its default when no maximum series or value exists
                        // for the metric.
                        if (metricMax != null && metricMax.Values.Count() > 0)
                            item.MaxWatt = metricMax.Values.First().Value * distribution;

                        foreach (var value in data.Values)
                        {
                            item.WattValues.Add(new DataLogValue(value.Time, value.Value * distribution));
                        }

                        powerSourceData.Add(item);
                    }
                }


            }
            catch (Exception ex)
            {
                // The error is logged and not rethrown. Items added before the failure stay in the
                // bag, and LoadData continues with them.
                log.UnhandledException(ex, "LoadWattData");
            }
        }
    }
}
