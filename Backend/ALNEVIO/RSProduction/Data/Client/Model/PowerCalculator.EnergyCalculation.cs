using Deedle;
using ALNEVIO.RSProduction.Data.Client.Model;
using ALNEVIO.RSProduction.Framework.Collections;
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Framework.Infrastructure;
using ALNEVIO.RSProduction.Framework.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace ALNEVIO.RSProduction.Data.Client.Model
{
    /// <summary>
    /// Denna klass summerar produktion och förbrukning för angivna objekt.
    /// Detta görs med hämtat serier och lägger ihop dessa till en summerad serie som därefter resamplas till angivet tidsgloppsintervall.
    /// Aggregatfunktionen som används är att ta medelvärdet av alla värden som ingår i ett tidsgloppintervall respektive tidsperiod.
    /// 
    /// Således måste man var uppmärksam på att om tidsgloppintervallet är 5 minuter blir summeringen, syftandes till att maxeffekten och medelvärdet av hämtade serier ska summeras, en annan typ av summering än äpplen och päron.
    /// När effekten beräknas för en anläggning i formen
    /// "Anläggning1"/SmartMeter1/Import/pExpActTot plussas produktionen från nätet för en viss mätpunkt (SmartMeter1) på
    /// med högsta A-topp (maxeffekten) under ett tidsgloppintervall.
    /// Observera att detta värde endast är den högsta produktionen under *5 minuter* och således inte maxvärdet under hela intervallet.
    /// 
    /// Om då supervisor har angett en tidsperiod på tre timmar och ett tidsgloppintervall på 5 minuter sker entropi i systemet.
    /// Denna entropi måste man vara uppmärksam på.
    /// 
    /// Detta innebär att maxeffekten i en anläggning visar "total maxeffekt i 5 minuters snittet" och inte summa maxeffekt under hela tiden som eleverna har arbetat med.
    /// Samma sak gäller alltså förbrukning (VÄXEL_1I1/SmartMeter2/Export/pImpActTot).
    /// </summary>
    public partial class PowerCalculator : IPowerCalculator
    {
        /// <summary>
        /// Metoden hämtar data från server och deserialiserar denna.
        /// </summary>
        /// <param name="query">
        /// Exempelsträng för query:
        /// workbench.load('/Anläggningarna/FMP_10_1H1/SmartMeter1/Export/pExpActTot').range(gt(2016-31-10T07:08:28.618Z), lt(now));
        /// /Anläggningarna/*/SmartMeter1/Export/pExpActTot
        /// /GA/Anläggningarna/Peak_IE_7.TG25_01_4Q1/SmartMeter1/Import/pImpActTot
        /// %2FGA%2FAnläggningarna%2FPeak_BK_8.TG25L_01_7Q1%2FSmartMeter1%2FImport.ng6%2FpImpActTot';
        /// </param>
        private List<DataLogResult> LoadAndDeserializeData(string query)
        {
            // Wait blocks the calling thread until the server answers; if the call fails, the
            // exception arrives wrapped in an AggregateException.
            var t = ioMetricClient.GetMeasuresByQuery(query);
            t.Wait();

            dynamic d = JsonConvert.DeserializeObject(t.Result);

            // When the answer deserializes to null, an empty list is returned instead of null.
            if (d == null)
                return new List<DataLogResult>();

            var tmpResult = new List<DataLogResult>();

            foreach (var res in d)
            {
                var tmpTags = new Dictionary<string, string>();

                foreach (var tag in res.tags)
                    tmpTags.Add(tag.Name, tag.Value.ToString());

                var tmpValues = new List<DataLogValue>();

                foreach (var value in res.values)
                    tmpValues.Add(new DataLogValue(value.time.Value.ToLocalTime(), value.value.Value));

                tmpResult.Add(new DataLogResult(tmpTags, tmpValues));
            }

            return tmpResult;
        }

        /// <summary>
        /// Metoden summerar alla kolumner i angiven serie
        /// </summary>
        /// <param name="frame">Rådatan som utgörs av mätpunkt</param>
        /// <returns>En serie bestående av summerade värden</returns>
        private Series<DateTime, double> SumColumns(Frame<DateTime, int> frame)
        {
            var keys = frame.RowKeys;
            var dataLogValues = new List<DataLogValue>();

            foreach (var key in keys)
            {
                // Every cell in the frame must convert to double, which holds because missing
                // cells were filled with 0.0 before this call.
                var row = frame.GetRow<double>(key);
                dataLogValues.Add(new DataLogValue(key, row.Sum()));
            }

            return CreateTimeSerie(dataLogValues);
        }

        /// <summary>
        /// Metoden beräknar och förbereder laddad data för konsumtion av klienter presentation.
        /// </summary>
        private void CalculateAndPrepareEnergyData(DateTime start, DateTime end, TimeSpan period)
        {
            /* DATA CALCULATION PHASE */
            double totalCost = 0, totalEmission = 0, totalAmountProduced = 0;
            Series<DateTime, double> cumulatedProduction = null, cumulatedWatts = null;

            //För varje producentenhet summeras data och förutsatt att det finns data beräknas nödvändiga data
            var group = powerSourceData.GroupBy(x => x.ProducingUnit);

            foreach (var elem in group)
            {
                var kiloWattHourList = new List<Series<DateTime, double>>();
                var wattList = new List<Series<DateTime, double>>();

                foreach (var collectedData in elem)
                {
                    // Empty series are skipped so the frame only gets columns that hold data.
                    if (collectedData.KiloWattHourValues.Count > 0)
                        kiloWattHourList.Add(CreateTimeSerie(collectedData.KiloWattHourValues));

                    if (collectedData.WattValues.Count > 0)
                        wattList.Add(CreateTimeSerie(collectedData.WattValues));
                }

                // FillMissing(0.0) makes every timestamp seen in any series of the unit count as
                // zero in the other series, so the row sums in SumColumns are taken over every
                // timestamp.
                var noMissingValuesKwattHourFrame = Frame.FromColumns(kiloWattHourList).FillMissing(0.0);
                var noMissingValuesWattFrame = Frame.FromColumns(wattList).FillMissing(0.0);

                // Summamerar alla värden och sätter in dem i en serie
                var totalKwattHourValuesSerie = SumColumns(noMissingValuesKwattHourFrame);
                var totalWattValuesSerie = SumColumns(noMissingValuesWattFrame);

                var calculatedPriceEnergy = Frame.CreateEmpty<DateTime, int>();
                var totalPriceEnergySerie = new Series<DateTime, double>(new DateTime[0], new double[0]);

                var calculatedEmissionEnergy = Frame.CreateEmpty<DateTime, int>();
                var totalEmissionEnergySerie = new Series<DateTime, double>(new DateTime[0], new double[0]);

                // Beräkning av kostnad för energi. Firstinstant=current, lastvalue=last value of frame to first
                try
                {
                    // Forward fill gives each row without a price the price in force, the last
                    // earlier one, and the second fill covers rows before the first price. Only the
                    // price column is used filled: the kWh are the unit's own readings. If the
                    // frame build fails, the total cost for this unit is the sum of an empty series.
                    calculatedPriceEnergy = Frame.FromColumns(new List<Series<DateTime, double>>()
                        {
                            totalKwattHourValuesSerie,
                            priceSerie
                        })
                        .FillMissing(Direction.Forward)
                        .FillMissing(lastPriceBeforeWindow);
                    // The product is aligned by time and has a value only at the readings; each
                    // reading takes its row's price: its own, or the last earlier price, or
                    // lastPriceBeforeWindow if no earlier price exists. Rows of prices alone, such
                    // as those before the period, add nothing. Example: 2 kWh at price 0.5 gives 1.0.
                    totalPriceEnergySerie = totalKwattHourValuesSerie * calculatedPriceEnergy.GetColumn<double>(1);
                }
                catch (Exception e)
                {
                    log.UnhandledException(e, "CalculateAndPrepareEnergyData");
                }

                // Beräkning av koldioxidutsläpp för energi
                try
                {
                    // If this fails, the error is logged and the unit's total CO2e becomes the sum
                    // of an empty series.
                    calculatedEmissionEnergy = Frame.FromColumns(new List<Series<DateTime, double>>() {totalKwattHourValuesSerie, co2efactorsSerie})
                                                    .FillMissing(Direction.Forward)
                                                    .FillMissing(lastEmissonBeforeWindow);
                    // Same alignment as for price: each reading is multiplied by the emission
                    // factor in force for its row, for example 2 kWh with a factor of 0.1 gives
                    // 0.2 CO2e; rows of factors alone add nothing.
                    totalEmissionEnergySerie = totalKwattHourValuesSerie * calculatedEmissionEnergy.GetColumn<double>(1);
                }
                catch (Exception e)
                {
                    log.UnhandledException(e, "CalculateAndPrepareEnergyData");
                }

                var producerUnitPowerData = new ProducingUnitPowerData
                    {
                        ProducingUnit = elem.Key,
                        MaxWatt = Math.Round(elem.Select(x => x.MaxWatt).Sum(), 2),
                        KiloWattHourValues = ConvertToDataLogList(totalKwattHourValuesSerie),
                        WattValues = ConvertToDataLogList(totalWattValuesSerie),
                        KiloWattHourValuesPerHour = ConvertToDataLogList(SumPerTimePeriod(totalKwattHourValuesSerie, TimeSpan.FromHours(1), Lookup.ExactOrSmaller)),
                        TotalkWh = Math.Round(totalKwattHourValuesSerie.Sum(), 2),
                        TotalCost = Math.Round(totalPriceEnergySerie.Sum(), 2),
                        TotalCO2e = Math.Round(totalEmissionEnergySerie.Sum(),2)
                    };

                Data.ProducingUnitData.Add(producerUnitPowerData);

                // The overall totals are sums of the values already rounded per unit, so they can
                // differ slightly from rounding the sum of the raw data.
                totalAmountProduced += producerUnitPowerData.TotalkWh;
                totalCost += producerUnitPowerData.TotalCost;
                totalEmission += producerUnitPowerData.TotalCO2e;

                if (cumulatedProduction == null)
                    cumulatedProduction = totalKwattHourValuesSerie;
                else
                    cumulatedProduction = cumulatedProduction + totalKwattHourValuesSerie;

                if(cumulatedWatts == null)
                    cumulatedWatts = totalWattValuesSerie;
                else
                    cumulatedWatts = cumulatedWatts + totalWattValuesSerie;
            }

            // Sorting by caption only happens after all units have been added, so the order of the
            // grouping does not affect the result.
            Data.ProducingUnitData = Data.ProducingUnitData.OrderBy(x => x.ProducingUnit.Caption).ToList();

            if (Data.ProducingUnitData.Count > 0)
            {
                // cumulatedWatts is non-null here, because a unit is always added to
                // ProducingUnitData in the loop when this branch runs.
                var tmpMaxWatt = cumulatedWatts.Max();
                var maxWatt = Data.ProducingUnitData.Max(x => x.MaxWatt);

                Data.TotalWattHourValues = ConvertToDataLogList(cumulatedProduction);
                Data.TotalWattHourValuesPerHour = ConvertToDataLogList(SumPerTimePeriod(cumulatedProduction,
                    TimeSpan.FromHours(1), Lookup.ExactOrSmaller));
                Data.TotalCO2e = totalEmission;
                Data.TotalCost = totalCost;
                Data.TotalkWh = totalAmountProduced;
                Data.TotalWattValues = ConvertToDataLogList(cumulatedWatts);
                // The overall peak is the larger of two values: the highest summed watt value at
                // one instant, and the largest MaxWatt of any single unit. It is rounded to a
                // whole number, while unit values keep two decimals.
                Data.TotalMaxWatt = Math.Round(Math.Max(tmpMaxWatt, maxWatt));
            }

        }

        /// <summary>
        /// A time as the queries write it: UTC, RFC 3339.
        /// </summary>
        private static string GetUTCString(DateTime time)
        {
            return time.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The values as a series ordered by time; of values at the same time the last counts.
        /// </summary>
        private static Series<DateTime, double> CreateTimeSerie(IEnumerable<DataLogValue> values)
        {
            var byTime = values.GroupBy(x => x.Time).OrderBy(x => x.Key).ToList();
            return new Series<DateTime, double>(byTime.Select(x => x.Key), byTime.Select(x => x.Last().Value));
        }

        /// <summary>
        /// Samples a series of values in force (such as factors or prices) at every multiple of the
        /// period from its first to its last time: each sample is the value the lookup finds there.
        /// </summary>
        private static Series<DateTime, double> ResampleToTimePeriod(Series<DateTime, double> serie, TimeSpan period, Lookup lookup)
        {
            if (serie.IsEmpty)
                return serie;
            var samples = new List<DataLogValue>();
            for (var time = Floor(serie.FirstKey(), period); time <= serie.LastKey(); time += period)
            {
                var value = serie.TryGet(time, lookup);
                if (value.HasValue)
                    samples.Add(new DataLogValue(time, value.Value));
            }
            return CreateTimeSerie(samples);
        }

        /// <summary>
        /// Sums a series of amounts (such as kWh) per period: a value belongs to the period that
        /// starts at or before it (ExactOrSmaller), else to the one that ends at or after it.
        /// </summary>
        private static Series<DateTime, double> SumPerTimePeriod(Series<DateTime, double> serie, TimeSpan period, Lookup lookup)
        {
            var sums = serie.Observations
                .GroupBy(x => lookup == Lookup.ExactOrSmaller ? Floor(x.Key, period) : Floor(x.Key.AddTicks(period.Ticks - 1), period))
                .Select(x => new DataLogValue(x.Key, x.Sum(y => y.Value)));
            return CreateTimeSerie(sums);
        }

        private static DateTime Floor(DateTime time, TimeSpan period)
        {
            return new DateTime(time.Ticks - time.Ticks % period.Ticks, time.Kind);
        }

        private static List<DataLogValue> ConvertToDataLogList(Series<DateTime, double> serie)
        {
            return serie.Observations.Select(x => new DataLogValue(x.Key, x.Value)).ToList();
        }

        /// <summary>
        /// Zero at the start and at the end: a series for a period without data.
        /// </summary>
        private static List<DataLogValue> CreateEmptyList(DateTime start, DateTime end)
        {
            return new List<DataLogValue> { new DataLogValue(start, 0), new DataLogValue(end, 0) };
        }

    }
}
