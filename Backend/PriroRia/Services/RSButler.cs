using ALNEVIO.RSProduction.Butler.Common;
using ALNEVIO.RSProduction.Framework.Infrastructure;
using ALNEVIO.RSProduction.Framework.Scripting;
using PriroRia.Data;
using System;
using System.Threading;
using System.Threading.Tasks;
using Unity;

namespace PriroRia.Services
{
    /// <summary>
    /// Butler - a service for fetching and executing jobs. It registers at the Data web service,
    /// runs the Python activity of each job that is not executed yet, reports each job, and sends
    /// alive messages.
    /// </summary>
    public class RSButler
    {
        private const string Section = "RSButler";
        private readonly IUnityContainer container;
        private readonly ILog log;
        private readonly IButlerSettings settings;
        private readonly IButlerDataService dataService;

        public RSButler(IUnityContainer container, ILog log, IButlerSettings settings)
        {
            this.container = container;
            this.log = log;
            this.settings = settings;
            dataService = new ButlerDataService(settings);
        }

        /// <summary>
        /// Connects to the job server. With waitForConnection it tries again every
        /// TryConnectButlerDelay ms until the server answers; without, a failed try throws.
        /// </summary>
        public void Initialize(bool waitForConnection)
        {
            while (true)
            {
                Guid? instance = null;
                try
                {
                    instance = dataService.Connect();
                }
                catch (Exception ex)
                {
                    log.Debug("Job server not reachable: " + ex.Message, Section);
                }

                if (instance.HasValue)
                    return;
                if (!waitForConnection)
                    throw new InvalidOperationException("Could not connect to the job server at " + settings.JobServerUrl);
                Thread.Sleep(settings.TryConnectButlerDelay);
            }
        }

        /// <summary>
        /// Runs in the background: looks for jobs every CheckForJobDelay ms and sends an alive
        /// message every TimeBetweenAliveMessages ms.
        /// </summary>
        public void Start()
        {
            Task.Run(() => Repeat(settings.CheckForJobDelay, RunNotExecutedJobs));
            Task.Run(() => Repeat(settings.TimeBetweenAliveMessages, () => dataService.UpdateButlerStatus()));
        }

        private void Repeat(int delay, Action action)
        {
            while (true)
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    log.UnhandledException(ex, Section);
                }
                Thread.Sleep(delay);
            }
        }

        private void RunNotExecutedJobs()
        {
            foreach (var job in dataService.GetNotExecutedJobs())
            {
                Run(job);
                dataService.UpdateJob(job);
            }
        }

        /// <summary>
        /// Runs the job's activity with its parameters (_parameters) and the container
        /// (_container) as variables, and records the result or the error on the job.
        /// </summary>
        private void Run(IJob job)
        {
            try
            {
                var python = container.Resolve<IPythonHost>();
                var scope = python.CreateConsoleScope();
                scope.SetVariable("_parameters", job.Parameters);
                scope.SetVariable("_container", container);
                job.Result = python.ExecuteExpression(job.Description.Activity, scope)?.ToString();
                job.Succeeded = true;
            }
            catch (Exception ex)
            {
                job.Error = ex.Message;
                log.Information($"Job {job.ID} failed: {ex.Message}", Section);
            }
            job.Executed = true;
        }
    }
}
