/*
 * Loads electricity prices and CO2e emission factors for a period from the
 * RSProductionEnergyCommon bucket and resamples each one to the grouping period. Both loaders take
 * the same path: escape the area or country name, query the period padded by an hour on each side,
 * query the last reading in the 30 days before the start, extend the series to the end date, and
 * resample. Results go into shared fields, and the emission data is also published on Data.
 * Exceptions are logged rather than thrown, so fields may keep earlier values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALNEVIO.RSProduction.Framework.Infrastructure;
using ALNEVIO.RSProduction.Framework.UI.Model;
using ALNEVIO.RSProduction.Framework.Collections;
using Deedle;

namespace ALNEVIO.RSProduction.Data.Client.Model
{
    public partial class PowerCalculator : IPowerCalculator
    {
        private Series<DateTime, double> co2efactorsSerie;
        private Series<DateTime, double> priceSerie;
        private double lastEmissonBeforeWindow;
        private double lastPriceBeforeWindow;
        /// <summary>
        /// Sets how far back the "last value before the period" queries search; if nothing was
        /// recorded in those 30 days, that value is 0.
        /// </summary>
        private readonly int daysToLookBack = 30;

        /// <summary>
        /// Loads the electricity prices of the delivery area as LoadEmissionData loads the
        /// emission factors: the period's prices, and the last price before it.
        /// </summary>
        private void LoadPriceData(DateTime startDate, DateTime endDate, TimeSpan groupByPeriod)
        {
            try
            {
                string area = environment.Settings.EnergySettings.ElectricityDeliveryArea;
                // With no delivery area, the method returns and the price fields keep whatever
                // they already held.
                if (area == null)
                    return;
                // Backslashes are escaped before quotes so the backslash added for a quote is not
                // doubled. For example, a"b becomes a\"b and stays inside the Flux string literal.
                area = area.Replace("\\", "\\\\").Replace("\"", "\\\"");

                string filter = $@"|> filter(fn: (r) => r._measurement == ""Price"")
|> filter(fn: (r) => r._field == ""Data"")
|> filter(fn: (r) => r.ElectricityDeliveryArea == ""{area}"")";

                // Only the first result table is kept; the hour of padding picks up a reading just
                // before the start, so the first slot has a value to carry forward.
                DataLogResult prices = LoadAndDeserializeData($@"from(bucket: ""RSProductionEnergyCommon"")
|> range(start: {GetUTCString(startDate.AddHours(-1))}, stop: {GetUTCString(endDate.AddHours(1))})
" + filter).FirstOrDefault();

                DataLogResult lastPrice = LoadAndDeserializeData($@"from(bucket: ""RSProductionEnergyCommon"")
|> range(start: {GetUTCString(startDate.AddDays(-daysToLookBack))}, stop: {GetUTCString(startDate)})
" + filter + "|> last()").FirstOrDefault();

                // last() yields at most one reading per table, so Values[0] is the latest price
                // before startDate.
                lastPriceBeforeWindow = lastPrice != null && lastPrice.Values.Count > 0 ? lastPrice.Values[0].Value : 0;

                // With no price rows, the list comes from CreateEmptyList for the period.
                List<DataLogValue> valueList = prices != null && prices.Values.Count > 0 ? new List<DataLogValue>(prices.Values) : CreateEmptyList(startDate, endDate);
                // Appends the last value at endDate so resampling covers slots up to the end. For
                // example, a last price at 21:00 and an end at 24:00 add a 24:00 point with the
                // same price.
                if (valueList.Last().Time < endDate)
                    valueList.Add(new DataLogValue(endDate, valueList.Last().Value));

                // With ExactOrSmaller, each slot takes the latest reading at or before its key.
                priceSerie = ResampleToTimePeriod(CreateTimeSerie(valueList), groupByPeriod, Lookup.ExactOrSmaller);
            }
            catch (Exception ex)
            {
                log.UnhandledException(ex, "LoadPriceData");
            }
        }

        private void LoadEmissionData(DateTime startDate, DateTime endDate, TimeSpan groupByPeriod)
        {
            try
            {
                // With no emission location, the method returns and the emission fields stay
                // unchanged.
                if (environment.Settings.EnergySettings.EmissionLocation == null)
                    return;

                string country = environment.Settings.EnergySettings.EmissionLocation.CountryName;
                // A null country name becomes an empty string before escaping, so the filter still
                // gets a valid literal.
                country = (country ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");

                string emissionDataQuery = $@"from(bucket: ""RSProductionEnergyCommon"")
|> range(start: {GetUTCString(startDate.AddHours(-1))}, stop: {GetUTCString(endDate.AddHours(1))})
|> filter(fn: (r) => r._measurement == ""CO2e"")
|> filter(fn: (r) => r._field == ""Data"")
|> filter(fn: (r) => r.CountryName == ""{country}"")";

                List<DataLogResult> emissionLogList = LoadAndDeserializeData(emissionDataQuery);

                string lastValueQuery = $@"from(bucket: ""RSProductionEnergyCommon"")
|> range(start: {GetUTCString(startDate.AddDays(-daysToLookBack))}, stop: {GetUTCString(startDate)})
|> filter(fn: (r) => r._measurement == ""CO2e"")
|> filter(fn: (r) => r._field == ""Data"")
|> filter(fn: (r) => r.CountryName == ""{country}"")|> last()";

                DataLogResult lastEmissionResult = LoadAndDeserializeData(lastValueQuery).FirstOrDefault();
                
                // With no earlier reading the value before the period is 0; it is in kg/kWh like
                // the factors below.
                if (lastEmissionResult != null && lastEmissionResult.Values.Count() > 0)
                    lastEmissonBeforeWindow = lastEmissionResult.Values.FirstOrDefault().Value / 1000;
                else
                    lastEmissonBeforeWindow = 0;

                // Only the first returned table is used, as in LoadPriceData.
                if (emissionLogList.Count > 0)
                {
                    //If the last mesured emission value is soon than end date use that one
                    if (emissionLogList[0].Values.Last().Time < endDate)
                    {
                        List<DataLogValue> valueList = new List<DataLogValue>(emissionLogList[0].Values);

                        valueList.Add(new DataLogValue(endDate, emissionLogList[0].Values.Last().Value));

                        co2efactorsSerie = ResampleToTimePeriod(CreateTimeSerie(valueList), groupByPeriod, Lookup.ExactOrSmaller);
                    }
                    else
                        co2efactorsSerie = ResampleToTimePeriod(CreateTimeSerie(emissionLogList[0].Values), groupByPeriod, Lookup.ExactOrSmaller);
                }
                else
                    co2efactorsSerie = ResampleToTimePeriod(CreateTimeSerie(CreateEmptyList(startDate, endDate)), groupByPeriod, Lookup.ExactOrSmaller);

                co2efactorsSerie = co2efactorsSerie / 1000; //From g/kWh to kg/kWh, because emission are stored as amount of grams (time area)
                Data.AverageCO2eFactor = co2efactorsSerie.Mean(); //Mean on a serie is the same as the average on the stored values
                Data.EmissonValues = ConvertToDataLogList(co2efactorsSerie);
            }
            catch (Exception ex)
            {
                // Logged, not rethrown, so a failed emission load does not stop the calculation.
                log.UnhandledException(ex, "LoadEmissionData");
            }
        }
    }
}
