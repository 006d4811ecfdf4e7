/*
 * Wraps a JSON data client so a butler can register itself, confirm that registration, fetch its
 * pending jobs with their descriptions, and send job and status updates. The constructor builds
 * the client from the settings and subscribes to permanent redirects. A redirect rewrites and
 * saves the server URL, then calls Configure to point the client at it. The settings object is
 * shared state: registration and redirects both write to it and save it. Status updates built from
 * defaults read the stored instance ID, which Connect fills in when it is missing.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Net.NetworkInformation;
using ALNEVIO.RSProduction.Butler.Common;
using ALNEVIO.RSProduction.Utils.Net;
using ALNEVIO.RSProduction.Utils.JSON;
using Newtonsoft.Json;
using PriroRia.Data;

namespace PriroRia.Services
{
    /*
     * This class is responsible for communications to and from the `Data` web service using Butler specific interfaces.
     */
    public class ButlerDataService : IButlerDataService
    {
        private JsonDataService _dataService;
        private ButlerJsonSerializer _serializer;
        /// <summary>
        /// Changed and saved by the redirect handler and by registration, so they persist across
        /// runs.
        /// </summary>
        private IButlerSettings _settings;

        public ButlerDataService(IButlerSettings settings)
        {
            _settings = settings;

            //setup JSONDataService
            _dataService = new JsonDataService(_settings.JobServerUrl, 
                _settings.Installation, 
                30, 
                _settings.ProxyEnabled, 
                _settings.ProxyAddress, 
                _settings.ProxyPort);

            _dataService.PermanentRedirect += PermanentRedirectEventHandler;
            _serializer = new ButlerJsonSerializer();
        }

        private void PermanentRedirectEventHandler(object sender, PermanentRedirectEventArgs e)
        {
            // Keeps only the text before the first "/api/" and appends "/api/data", so a location
            // of the form host/api/anything becomes host/api/data. A location with no "/api/"
            // keeps its whole text with "/api/data" added.
            var url = e.NewLocationUrl.Split(new[] { "/api/" }, StringSplitOptions.None)[0] + "/api/data";
            _settings.JobServerUrl = url;
            _settings.Save();
            // Re-applies the saved URL so later requests go to the new location.
            Configure();
        }

        public void Configure()
        {
            _dataService.Configure(
                _settings.JobServerUrl,
                _settings.Installation,
                30,
                _settings.ProxyEnabled,
                _settings.ProxyAddress,
                _settings.ProxyPort);
        }

        private Guid? CreateAndRegisterButlerInstance()
        {
            try
            {
                // The JSON is serialized, so the butler name is escaped and the current UTC time
                // is written in ISO 8601, whatever the machine's culture.
                var task = _dataService.CreateItem(JsonConvert.SerializeObject(new { EntityTypeID = RSEntityTypes.Butler, ComputerName = _settings.ButlerName, LastContact = DateTime.UtcNow }));
                // Blocks until the request finishes; a failed request throws here and the catch
                // turns it into a null result.
                task.Wait();

                if (task.IsCompleted)
                {
                    var result = task.Result;
                    // Storing and saving the ID makes the next Connect take the verification path
                    // instead of registering again.
                    _settings.InstanceID = result.ID;
                    _settings.Save();
                    return result.ID;
                }
            }
            catch (Exception)
            {
                return null;
            }

            return null;
        }


        public Guid? Connect()
        {
            // With no stored ID the butler has never registered, so a new instance is created.
            if (!_settings.InstanceID.HasValue)
            {
                return CreateAndRegisterButlerInstance();
            }
            else
            {
                //this is a very basic use of the `Data` web service as a way to check connectivity for a particular butler.
                var check = _dataService.ExecuteWebhook(
                    _dataService.BuildWebhookBody(
                    "0e7e94a8-8671-4639-a9ec-87c806e315a4", 
                    new JSONParameter[] {new JSONParameter {
                        Name = "id",
                        Value = _settings.InstanceID.ToString()
                        }
                    })).Result;

                // A null value means the server returned nothing for this ID. A fresh instance is
                // then registered, and its ID replaces the stored one.
                if (check.Result.Value == null)
                {
                    return CreateAndRegisterButlerInstance();
                }
                else
                {
                    return _settings.InstanceID;
                }
            }
        }

        public void UpdateJob(IJob job)
        {
            var request = _serializer.SerializeObject(job, true);
            _dataService.UpdateItem(request);
        }

        public IJobDescription GetJobDescription(Guid id)
        {
            // Filters by ID with a query expression and takes the first match, returning null when
            // none exists.
            var jobDescription = _dataService
                .GetItems(RSEntityTypes.ButlerJobDescription, $"lambda x: x.ID == Guid('{id.ToString()}')")
                .FirstOrDefault();
            if (jobDescription != null)
            {
                return new JobDescription(new Guid(jobDescription.ID.Value), jobDescription.Activity.Value);
            }

            return null;
        }

        public IEnumerable<IJob> GetNotExecutedJobs()
        {
            var task = _dataService.ExecuteWebhook(
                    _dataService.BuildWebhookBody(
                        "ffb78dec-028a-4e81-bb4e-eca45e1a2d88", 
                        new JSONParameter[] {new JSONParameter {
                            Name = "id",
                            Value = _settings.InstanceID
                            }
                        }));
            if (task != null)
            {
                var jobs = new List<IJob>();

                // Items without a job description are skipped. Each remaining item makes its own
                // description lookup, so three such jobs cost four requests in all.
                foreach (var obj in task.Result.Result as IEnumerable<dynamic>)
                {
                    if (obj.JobDescription != null)
                    {
                        var description = GetJobDescription(new Guid(obj.JobDescription.ID.Value));
                        var job = new Job(new Guid(obj.ID.Value), description, obj.Parameters.Value);
                        jobs.Add(job);
                    }
                }

                return jobs;
            }

            return new List<IJob>();
        }

        public void UpdateButlerStatus(IButlerStatus status = null)
        {
            if (status == null)
            {
                // With no status given, one is built from the settings. It uses the first Ethernet
                // IPv4 address, else the first wireless one, else "n/a". The time is UTC in
                // round-trip format. InstanceID must already be set, or reading its Value throws.
                status = new ButlerStatus(
                    _settings.InstanceID.Value,
                    _settings.ButlerName,
                    _settings.Installation,
                    EthernetHelpers.GetAllLocalIPv4(NetworkInterfaceType.Ethernet).FirstOrDefault() ??
                    EthernetHelpers.GetAllLocalIPv4(NetworkInterfaceType.Wireless80211).FirstOrDefault() ?? "n/a",
                    DateTime.UtcNow.ToString("o"),
                    _settings.TerminalType,
                    _settings.Version,
                    _settings.WatchdogIsActive);
            }

            var request = _serializer.SerializeObject(status, true);
            _dataService.UpdateItem(request);
        }
    }
}
