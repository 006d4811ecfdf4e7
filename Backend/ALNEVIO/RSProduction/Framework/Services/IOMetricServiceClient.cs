/*
 * Buffers metric values in a disk-backed DiskQueue and posts them in batches to an HTTP metrics
 * API from a background loop; it also runs ad-hoc measure queries. Construction registers for
 * LicenseLoadedMessage, and Init reads the license API key and installation identifiers, sets
 * initialized, then starts the loop. AddMeasure only writes to disk. Each loop pass checks
 * initialization, dequeues up to 5000 items, posts them as JSON, puts them back on failure, then
 * sleeps one minute. Queued items persist on disk until a post succeeds.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using ALNEVIO.RSProduction.Framework.Infrastructure;
using ALNEVIO.RSProduction.Framework.UI.Model;
using ALNEVIO.RSProduction.Framework.Infrastructure.License;
using System.Net;
using System.Web;
using System.Threading.Tasks;
using DiskQueue;
using System.Text;
using Newtonsoft.Json;

namespace ALNEVIO.RSProduction.Framework.Services
{
    public class IOMetricServiceClient : IIOMetricServiceClient
    {

        readonly ILog log;
        readonly IEnvironment environment;
        readonly IMessenger messenger;

        /// <summary>
        /// Default API base address, replaced in the constructor when settings provide
        /// IOMetricApiUrl.
        /// </summary>
        readonly Uri baseUri = new Uri("https://metrics-api.example/IOMetricAPI/");
        string bucket;
        /// <summary>
        /// Stays empty until Init finds a valid license. It is URL-encoded there, so request
        /// builders append it as is.
        /// </summary>
        string apiToken = "";
        string installationId;

        TimeSpan queueTimeout;
        bool initialized = false;
        int workerThreadSleepTime;
        int workerThreadBatchSize;
        string queuePath;

        string logSection = "IOMetricService";
        /// <summary>
        /// Volatile because the worker task reads it while StartWorkQueue and StopWorkQueue write
        /// it from other threads.
        /// </summary>
        volatile bool isRunning = false;
        Task workThreadTask = null;

        public IOMetricServiceClient(IEnvironment environment, ILog log, IMessenger messenger, string queuePath)
        {
            // These ServicePointManager settings are process-wide, so they affect every HTTP
            // connection in the process, not just this client.
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            this.log = log;
            this.environment = environment;
            this.messenger = messenger;
            this.queuePath = queuePath;
            if (!string.IsNullOrEmpty(environment.Settings?.IOMetricApiUrl))
                baseUri = new Uri(environment.Settings.IOMetricApiUrl);

            queueTimeout = TimeSpan.FromSeconds(30);
            // 60000 ms pause between worker iterations.
            workerThreadSleepTime = (int)TimeSpan.FromMinutes(1).TotalMilliseconds;
            workerThreadBatchSize = 5000;

            // Init runs only when a LicenseLoadedMessage arrives, so the client stays
            // uninitialized and the loop unstarted until then.
            this.messenger.Register<LicenseLoadedMessage>(this, Init);
        }

        public void StartWorkQueue()
        {
            // Prevents a second loop when Init runs again for a later license message.
            if (!isRunning)
            {
                isRunning = true;
                workThreadTask = Task.Run(() => WorkerThreadFunction());
            }
        }

        public void StopWorkQueue()
        {
            // Clearing isRunning lets the loop exit after its current pass, so Wait can block for
            // up to the one-minute delay plus any post in flight.
            initialized = false;
            isRunning = false;
            if (workThreadTask != null)
                workThreadTask.Wait();
        }


        void Init(LicenseLoadedMessage initMessage)
        {
            // Without a valid license, initialized stays false but the loop still starts. Every
            // pass then throws in EnsureInitialized, is logged and sleeps, while AddMeasure keeps
            // filling the queue.
            if (environment.LicenseHandler.HasValidRSEnergyLicense)
            {
                apiToken = HttpUtility.UrlEncode(environment.LicenseHandler.RSEnergyLicense.APIKey);
                initialized = true;
                LogInformation("IOMetricServiceClient - Initialized");
            }

            // bucket goes into the AddMeasures query string as installationId, while
            // installationId goes into each measure's metadata. These are two different
            // installation fields.
            bucket = environment.Installation.InstallationID.ToString();
            installationId = environment.Installation.ID.ToString();

            // Start work queue
            StartWorkQueue();
        }

        /// <summary>
        /// metric is dynamic, so PhysicalQuantity.Name and ID are bound at runtime. If a member is
        /// missing, a binder exception is caught below and logged, and the measure is dropped.
        /// </summary>
        public void AddMeasure(dynamic metric, DateTime time, double value)
        {
            if (metric == null || metric.PhysicalQuantity == null)
                return;

            try
            {
                //fornat the message
                var physicalQuantity = metric.PhysicalQuantity.Name;
                Dictionary<string, string> metaData = new Dictionary<string, string>();
                metaData.Add("Metric", metric.ID.ToString());
                metaData.Add("InstallationID", installationId);
                List<SingleMetricValue> items = new List<SingleMetricValue>();
                items.Add(new SingleMetricValue(time, value, physicalQuantity, metaData));
                // Only persists to disk. Posting happens later on the worker loop.
                EnqueueItems(items);
            }
            catch(Exception ex) 
            {
                LogException(ex);
            }
        }

        void WorkerThreadFunction()
        {
            while (isRunning)
            {
                try
                {
                    EnsureInitialized();
                    // Retrieve Metric queue
                    LogInformation("IO Metric worker thread is alive.");
                    HandleMetricQueue();
                }
                catch (Exception ex)
                {
                    LogException(ex);
                }
                finally
                {
                    // The delay sits in finally so a failing pass still waits a minute instead of
                    // spinning. The first post happens right after the loop starts.
                    Task.Delay(workerThreadSleepTime).Wait();
                }
            }
        }

        public void HandleMetricQueue()
        {
            // DequeueItems commits the removal before posting, so a failed post must re-enqueue
            // the batch below or the items would be gone.
            List<SingleMetricValue> items = DequeueItems(workerThreadBatchSize);
            if (items.Count > 0)
            {
                LogInformation($"Found {items.Count} items to post from the queue");
                try
                {
                    PostItems(items);
                }
                catch (Exception ex)
                {
                    LogInformation($"ERROR: Unable to post items, reverting and putting back {items.Count} items to the queue.");
                    // Re-enqueued items go to the tail, behind any measures added in the meantime.
                    EnqueueItems(items);
                    LogException(ex);
                }
            }
        }

        void LogInformation(string msg)
        {
            log.Information(msg, logSection);
        }

        void LogException(Exception ex, string msg = "")
        {
            log.UnhandledException(msg, ex, logSection);
        }

        void PostItems(List<SingleMetricValue> items)
        {
            // apiToken was already encoded in Init, so only bucket is encoded here.
            string requestUrl = "AddMeasures" +
                "?token=" + apiToken +
                "&installationId=" + HttpUtility.UrlEncode(bucket);

            using (HttpClient client = GetClient())
            {
                Task<HttpResponseMessage> response = client.PostAsJsonAsync(requestUrl, items);
                response.Wait();

                // A non-success status throws so that HandleMetricQueue puts the batch back on the
                // queue.
                if (response.Result.IsSuccessStatusCode)
                    LogInformation(string.Format("SUCCESS: Posted {0} items to IOMetricService, successfully.", items.Count));
                else
                    throw new Exception("Something when wrong posting the data.", response.Exception);
            }
        }

        public async Task<string> GetMeasuresByQuery(string query)
        {
            // This check is outside the try, so callers get the "Not initialized" exception
            // instead of an empty string.
            EnsureInitialized();

            try
            {
                query = HttpUtility.UrlEncode(query);

                string requestUrl = "GetMeasures" +
                    "?token=" + apiToken +
                    "&query=" + query;

                using (HttpClient client = GetClient())
                {
                    var response = await client.GetAsync(requestUrl);
                    // HandleResponseCode is async void and only reads the body, so a non-success
                    // response does not stop execution and its body text is still returned.
                    HandleResponseCode(response);
                    LogInformation("Executed query with success");
                    LogInformation(" - using request: GetMeasures?query=" + query);
                    return await response.Content.ReadAsStringAsync();
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
            // Any caught failure, including a timeout, yields an empty string.
            return "";
        }

        void EnsureInitialized()
        {
            if (!initialized)
                throw new Exception("Not initialized");
        }

        async void HandleResponseCode(HttpResponseMessage response)
        {
            if (!response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync();
            }
        }

        HttpClient GetClient()
        {
            // A fresh client is built per call with a one-minute timeout, and the caller's using
            // block disposes it.
            var client = new HttpClient
            {
                Timeout = TimeSpan.FromMinutes(1),
                BaseAddress = baseUri
            };

            return client;
        }

        void EnqueueItems(List<SingleMetricValue> items)
        {
            // WaitFor waits up to queueTimeout (30 s) for the queue at queuePath, so this can
            // block while the worker holds it.
            using (var queue = PersistentQueue.WaitFor(queuePath, queueTimeout))
            {
                using (var session = queue.OpenSession())
                {
                    foreach (SingleMetricValue item in items)
                    {
                        byte[] data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(item));
                        session.Enqueue(data);
                    }
                    // Flush commits every enqueue of this batch together.
                    session.Flush();
                }
            }
        }

        List<SingleMetricValue> DequeueItems(int numberOfItems)
        {
            using (var queue = PersistentQueue.WaitFor(queuePath, queueTimeout))
            {
                using (var session = queue.OpenSession())
                {
                    // Caps the loop at the estimated count. For example, a request for 5000 with
                    // 120 queued runs 120 dequeues; a null result is skipped.
                    numberOfItems = Math.Min(numberOfItems, queue.EstimatedCountOfItemsInQueue);
                    List<SingleMetricValue> items = new List<SingleMetricValue>();
                    for (int i = 0; i < numberOfItems; i++)
                    {
                        byte[] data = session.Dequeue();
                        if (data != null)
                        {
                            try
                            {
                                var item = JsonConvert.DeserializeObject<SingleMetricValue>(Encoding.UTF8.GetString(data));
                                items.Add(item);
                            }
                            catch (JsonException ex)
                            {
                                // Unreadable entries are still removed when the session flushes,
                                // so they are dropped instead of blocking every later batch.
                                LogException(ex, "Skipping unreadable queue item.");
                            }
                        }
                    }
                    // Commits the dequeues, which removes these entries from disk before the
                    // caller tries to post them.
                    session.Flush();
                    return items;
                }
            }
        }

        public int GetDiskQueueSize()
        {
            // Opens the queue only to read its estimated count, and can wait up to queueTimeout if
            // another caller holds the queue.
            using (var queue = PersistentQueue.WaitFor(queuePath, queueTimeout))
            {
                using (var session = queue.OpenSession())
                {
                    return queue.EstimatedCountOfItemsInQueue;
                }
            }
        }
    }
}
