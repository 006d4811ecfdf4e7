/*
 * Checks the power calculator's energy, cost, emission and peak results for producing units that
 * share one metered metric. Installation posts 24 readings through the IO-metric client. Common
 * adds price and emission series to the RSProductionEnergyCommon bucket, each tagged in MetaData
 * with the country or delivery area named in the energy settings. Load runs LoadData over two
 * hours in 15-minute periods and returns whatever its callback received.
 */
using ALNEVIO.RSProduction.Data.Client.Model;
using ALNEVIO.RSProduction.Framework.Infrastructure;
using ALNEVIO.RSProduction.Framework.Infrastructure.License;
using ALNEVIO.RSProduction.Framework.Services;
using ALNEVIO.RSProduction.Framework.UI.Model;
using Library.Data;
using RSSystemManager;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Unity;
using Xunit;

namespace Backend.Tests
{
    public class PowerCalculatorTests
    {
        private static readonly DateTime Start = new DateTime(2026, 5, 4, 10, 0, 0, DateTimeKind.Local);
        private static readonly TimeSpan Period = TimeSpan.FromMinutes(15);

        /// <summary>
        /// Two distribution items split the metric between Beta with 750 and Alpha with 250. The
        /// shares add up to the 1000 W the meter reads.
        /// </summary>
        private const string DataModel = @"[
            { ""ID"": ""e0000000-0000-4000-8000-000000000001"", ""Caption"": ""Meter"", ""PhysicalQuantity"": { ""Name"": ""Power"" } },
            { ""ID"": ""e0000000-0000-4000-8000-000000000002"", ""Caption"": ""Beta"" },
            { ""ID"": ""e0000000-0000-4000-8000-000000000003"", ""Caption"": ""Alpha"" },
            { ""ID"": ""e0000000-0000-4000-8000-000000000004"", ""EntityTypeID"": ""b3a1f6c2-58e4-4f0b-8d7a-2e9c6b1d4f30"",
              ""Metric"": { ""ID"": ""e0000000-0000-4000-8000-000000000001"" }, ""Distribution"": 750.0, ""ProducingUnit"": { ""ID"": ""e0000000-0000-4000-8000-000000000002"" } },
            { ""ID"": ""e0000000-0000-4000-8000-000000000005"", ""EntityTypeID"": ""b3a1f6c2-58e4-4f0b-8d7a-2e9c6b1d4f30"",
              ""Metric"": { ""ID"": ""e0000000-0000-4000-8000-000000000001"" }, ""Distribution"": 250.0, ""ProducingUnit"": { ""ID"": ""e0000000-0000-4000-8000-000000000003"" } } ]";

        /// <summary>
        /// An installation whose meter read 1000 W every five minutes for two hours from Start,
        /// posted by its IO-metric client once the test's licence is loaded.
        /// </summary>
        private static IUnityContainer Installation(long installationId, string energySettings)
        {
            var system = Program.Start(TestHost.Installation(installationId, settings: TestHost.Settings(energySettings), dataModel: DataModel), installationId, new List<IComponent>());
            var environment = system.Container.Resolve<IEnvironment>();
            var metric = environment.Model.GetItem(new Guid("e0000000-0000-4000-8000-000000000001"));
            var client = system.Container.Resolve<IIOMetricServiceClient>();
            // 24 readings five minutes apart cover two hours, and 1000 W for 2 h is the 2 kWh the
            // tests expect.
            for (var i = 0; i < 24; i++)
                client.AddMeasure(metric, Start.AddMinutes(5 * i), 1000);
            environment.LicenseHandler.RSEnergyLicense = new RSEnergyLicense { APIKey = "test key", DataHistoryDays = 30 };
            system.Container.Resolve<IMessenger>().Send(new LicenseLoadedMessage());
            // Waits until all 24 measures are in the installation's bucket, so a calculation sees
            // the whole series.
            TestHost.WaitFor(() => TestHost.StandIn.Metrics.Measures.Count(x => x.Bucket == installationId.ToString()) == 24 ? "" : null, 10);
            return system.Container;
        }

        private static void Common(string measurement, string tag, string value, params (int Minutes, double Value)[] readings)
        {
            // Each reading becomes a JSON point holding a round-trip ISO 8601 time, its value, the
            // quantity as PhysicalQuantity, and the matching tag in MetaData.
            TestHost.StandIn.Metrics.Add("RSProductionEnergyCommon", new JsonArray(readings.Select(x => (JsonNode)new JsonObject
            {
                ["Time"] = new DateTimeOffset(Start.AddMinutes(x.Minutes)).ToString("o"),
                ["Value"] = x.Value,
                ["PhysicalQuantity"] = measurement,
                ["MetaData"] = new JsonObject { [tag] = value }
            }).ToArray()));
        }

        private static PowerResults Load(IUnityContainer container, DateTime start)
        {
            PowerResults results = null;
            // results stays null unless LoadData runs the callback before it returns.
            container.Resolve<IPowerCalculator>().LoadData(start, start.AddHours(2), Period, true, calculator => results = calculator.Data);
            return results;
        }

        [Fact]
        public void Units_sharing_a_metric_get_their_energy_cost_emissions_and_peak()
        {
            // Readings before the period set no energy of their own.
            Common("CO2e", "CountryName", "Testland", (-15, 400), (15, 100), (75, 300));
            Common("Price", "ElectricityDeliveryArea", "T1", (-30, 5.0), (15, 2.0));
            var container = Installation(276001, @"{ ""EmissionLocation"": { ""CountryName"": ""Testland"" }, ""ElectricityDeliveryArea"": ""T1"" }");

            var data = Load(container, Start);

            // Units come sorted by caption, Alpha before Beta, although Beta is first in the
            // model.
            Assert.Equal(new[] { "Alpha", "Beta" }, data.ProducingUnitData.Select(x => x.ProducingUnit.Caption));
            var alpha = data.ProducingUnitData[0];
            var beta = data.ProducingUnitData[1];
            // 2 kWh split 250 : 750 gives 0.5 and 1.5 kWh.
            Assert.Equal(0.5, alpha.TotalkWh);
            Assert.Equal(1.5, beta.TotalkWh);
            // The price in force over the period is 2.0: 0.5 × 2.0 = 1.0 and 1.5 × 2.0 = 3.0. The
            // 5.0 before the period adds nothing.
            Assert.Equal(1.0, alpha.TotalCost);
            Assert.Equal(3.0, beta.TotalCost);
            // Emissions split in the same 1 : 3 ratio as the energy.
            Assert.Equal(0.1, alpha.TotalCO2e);
            Assert.Equal(0.3, beta.TotalCO2e);
            // Each peak is that unit's distribution share of the 1000 W peak.
            Assert.Equal(250, alpha.MaxWatt);
            Assert.Equal(750, beta.MaxWatt);
            Assert.Equal(2.0, data.TotalkWh);
            Assert.Equal(4.0, data.TotalCost);
            Assert.Equal(0.4, data.TotalCO2e, 6);
            Assert.Equal(1000, data.TotalMaxWatt);
            Assert.Equal(0.24, data.AverageCO2eFactor, 6);
            // The per-hour series adds up to the same 2 kWh as TotalkWh.
            Assert.Equal(2.0, data.TotalWattHourValuesPerHour.Sum(x => x.Value), 6);
        }

        [Fact]
        public void Readings_take_the_price_and_factor_in_force_also_before_the_first_one_in_the_period()
        {
            // The first of each lies before the fetched range (an hour before Start), so it is
            // the value in force before the period; the second changes it after the fourth reading.
            Common("CO2e", "CountryName", "Changeland", (-90, 400), (65, 200));
            Common("Price", "ElectricityDeliveryArea", "T2", (-90, 4.0), (65, 2.0));
            var container = Installation(276003, @"{ ""EmissionLocation"": { ""CountryName"": ""Changeland"" }, ""ElectricityDeliveryArea"": ""T2"" }");

            var data = Load(container, Start);

            Assert.Equal(2.0, data.TotalkWh);
            // The first four 15-minute periods (1 kWh) use 4.0 and 400, and the other 1 kWh uses
            // 2.0 and 200. That gives 4 + 2 = 6.0 for cost, and 400 + 200 = 600 for emissions,
            // reported as 0.6.
            Assert.Equal(6.0, data.TotalCost);
            Assert.Equal(0.6, data.TotalCO2e, 6);
        }

        [Fact]
        public void Without_emission_location_or_data_the_totals_stay_empty()
        {
            // These empty settings name no emission location and no delivery area.
            var container = Installation(276002, "{}");

            var data = Load(container, Start);
            // Without factors or prices the totals are sums of empty series.
            Assert.Equal(2.0, data.TotalkWh);
            Assert.Equal(double.NaN, data.TotalCO2e);
            Assert.Equal(double.NaN, data.TotalCost);
            // EmissonValues stays null when there is no emission series.
            Assert.Null(data.EmissonValues);

            // A day later lies outside the posted readings, so no unit has data and the totals are
            // zero.
            var empty = Load(container, Start.AddDays(1));
            Assert.Empty(empty.ProducingUnitData);
            Assert.Equal(0, empty.TotalkWh);
            Assert.Equal(0, empty.TotalMaxWatt);
        }
    }
}
