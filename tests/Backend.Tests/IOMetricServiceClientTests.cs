/*
 * Checks the IO-metric client, which queues measures on disk and posts them to the metrics service
 * once a licence with an API key is loaded. Start builds an installation whose data model holds
 * one metric with the physical quantity Power, and returns that metric as the dynamic item
 * AddMeasure takes. Posting begins when LicenseLoadedMessage is sent after RSEnergyLicense is set.
 * Results are read from TestHost.StandIn.Metrics, where the bucket is the installation id.
 */
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Framework.Infrastructure;
using ALNEVIO.RSProduction.Framework.Infrastructure.License;
using ALNEVIO.RSProduction.Framework.Services;
using ALNEVIO.RSProduction.Framework.UI.Model;
using DiskQueue;
using Library.Data;
using RSSystemManager;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Unity;
using Xunit;

namespace Backend.Tests
{
    public class IOMetricServiceClientTests
    {
        private const string DataModel = @"[
            { ""ID"": ""c0000000-0000-4000-8000-000000000001"", ""Caption"": ""Meter"", ""PhysicalQuantity"": { ""Name"": ""Power"" } } ]";

        private static (IIOMetricServiceClient Client, IEnvironment Environment, dynamic Metric) Start(long installationId, string apiUrl = null)
        {
            var system = Program.Start(TestHost.Installation(installationId, settings: TestHost.Settings(apiUrl: apiUrl), dataModel: DataModel), installationId, new List<IComponent>());
            var environment = system.Container.Resolve<IEnvironment>();
            return (system.Container.Resolve<IIOMetricServiceClient>(), environment, environment.Model.GetItem(new Guid("c0000000-0000-4000-8000-000000000001")));
        }

        private static void LoadLicence(IEnvironment environment)
        {
            environment.LicenseHandler.RSEnergyLicense = new RSEnergyLicense { APIKey = "test key", DataHistoryDays = 30 };
            environment.Container.Resolve<IMessenger>().Send(new LicenseLoadedMessage());
        }

        /// <summary>
        /// Returns the bucket's measures only when exactly count have arrived, and null otherwise,
        /// so a WaitFor on it ends only when the whole batch is posted.
        /// </summary>
        private static List<StandInServer.MetricsService.Measure> Posted(string bucket, int count)
        {
            var measures = TestHost.StandIn.Metrics.Measures.Where(x => x.Bucket == bucket).ToList();
            return measures.Count == count ? measures : null;
        }

        [Fact]
        public async Task Licensed_client_posts_queued_measures_and_answers_queries()
        {
            var (client, environment, metric) = Start(274001);
            var time = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
            client.AddMeasure(metric, time, 1500.5);
            client.AddMeasure(metric, time.AddMinutes(1), 1600);
            // Nothing is posted before a licence, so both measures wait in the disk queue.
            Assert.Equal(2, client.GetDiskQueueSize());

            LoadLicence(environment);

            var stored = TestHost.WaitFor(() => Posted("274001", 2), 10);
            Assert.Equal(0, client.GetDiskQueueSize());
            Assert.Equal(new[] { 1500.5, 1600 }, stored.Select(x => x.Value));
            Assert.Equal("c0000000-0000-4000-8000-000000000001", stored[0].Tags["Metric"]);
            // Each point carries the metric id as its Metric tag and the quantity name as its
            // measurement, which lets the query below filter on Power.
            Assert.Equal("Power", stored[0].Measurement);

            // A query over the two hours around the readings. Its max picks 1600, the later of the
            // two readings.
            var answer = await client.GetMeasuresByQuery("from(bucket: \"274001\")\n|> range(start: 2026-03-01T11:00:00Z, stop: 2026-03-01T13:00:00Z)\n|> filter(fn: (r) => r._measurement == \"Power\")\n|> max()");
            Assert.Contains("\"value\":1600", answer);
            Assert.Contains("2026-03-01T12:01:00Z", answer);
        }

        [Fact]
        public async Task Without_a_licence_measures_stay_queued_and_queries_fail()
        {
            var (client, environment, metric) = Start(274002);
            client.AddMeasure(metric, DateTime.Now, 1);
            // The message arrives with no RSEnergyLicense set, so the client stays uninitialized:
            // nothing is posted, and queries throw "Not initialized".
            environment.Container.Resolve<IMessenger>().Send(new LicenseLoadedMessage());

            // An absence cannot be awaited with WaitFor, so the test waits a fixed half second
            // before checking.
            await Task.Delay(500);
            Assert.Equal(1, client.GetDiskQueueSize());
            Assert.DoesNotContain(TestHost.StandIn.Metrics.Measures, x => x.Bucket == "274002");
            var error = await Assert.ThrowsAsync<Exception>(() => client.GetMeasuresByQuery("from(bucket: \"274002\")"));
            Assert.Equal("Not initialized", error.Message);
        }

        [Fact]
        public void Failed_post_puts_the_items_back_and_unreadable_items_are_dropped()
        {
            var (client, environment, metric) = Start(274003);
            client.AddMeasure(metric, DateTime.Now, 1);
            client.AddMeasure(metric, DateTime.Now, 2);

            // Without a licence the post fails, and both items go back into the queue rather than
            // being lost.
            client.HandleMetricQueue();
            Assert.Equal(2, client.GetDiskQueueSize());

            // Opens the client's queue under the current directory and adds a raw two-byte entry
            // that is no readable measure. Disposing the session and the queue releases them so
            // the client can use the queue again.
            using (var queue = PersistentQueue.WaitFor(Path.GetFullPath("LocalStorage/IOMetricQueue"), TimeSpan.FromSeconds(5)))
            using (var session = queue.OpenSession())
            {
                session.Enqueue(new byte[] { 0x7b, 0x7b });
                session.Flush();
            }
            Assert.Equal(3, client.GetDiskQueueSize());
            environment.LicenseHandler.RSEnergyLicense = new RSEnergyLicense { APIKey = "test key" };
            environment.Container.Resolve<IMessenger>().Send(new LicenseLoadedMessage());

            // Only the two readable measures arrive and the queue ends empty, so the unreadable
            // entry was dropped, not retried.
            Assert.Equal(new[] { 1.0, 2.0 }, TestHost.WaitFor(() => Posted("274003", 2), 10).Select(x => x.Value));
            Assert.Equal(0, client.GetDiskQueueSize());
        }
    }
}
