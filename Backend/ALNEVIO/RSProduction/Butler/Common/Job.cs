using Newtonsoft.Json;
using System;

namespace ALNEVIO.RSProduction.Butler.Common
{
    public static class RSEntityTypes
    {
        public static readonly Guid Butler = new Guid("0d9c3c7e-6a51-4b8f-9f55-1f8a7e2c4b61");
        public static readonly Guid ButlerJobDescription = new Guid("c6f1d8b2-94a3-4e7f-b0c5-2a9e8d3f1b47");
    }

    public interface IJobDescription
    {
        Guid ID { get; }

        /// <summary>
        /// The Python script that a job of this description runs.
        /// </summary>
        string Activity { get; }
    }

    public class JobDescription : IJobDescription
    {
        public JobDescription(Guid id, string activity)
        {
            ID = id;
            Activity = activity;
        }

        public Guid ID { get; }
        public string Activity { get; }
    }

    public interface IJob
    {
        Guid ID { get; }
        IJobDescription Description { get; }
        string Parameters { get; }
        bool Executed { get; set; }
        bool Succeeded { get; set; }
        string Result { get; set; }
        string Error { get; set; }
    }

    /// <summary>
    /// A job for the butler; what it reports back is whether it ran, and its result or error.
    /// </summary>
    public class Job : IJob
    {
        public Job(Guid id, IJobDescription description, string parameters)
        {
            ID = id;
            Description = description;
            Parameters = parameters;
        }

        public Guid ID { get; }

        [JsonIgnore]
        public IJobDescription Description { get; }

        public string Parameters { get; }
        public bool Executed { get; set; }
        public bool Succeeded { get; set; }
        public string Result { get; set; }
        public string Error { get; set; }
    }

    public interface IButlerStatus
    {
        Guid ID { get; }
    }

    /// <summary>
    /// The alive message of a butler instance: the fields of its Butler item.
    /// </summary>
    public class ButlerStatus : IButlerStatus
    {
        public ButlerStatus(Guid id, string computerName, string installation, string ipAddress, string lastContact, string terminalType, string version, bool watchdogIsActive)
        {
            ID = id;
            ComputerName = computerName;
            Installation = installation;
            IPAddress = ipAddress;
            LastContact = lastContact;
            TerminalType = terminalType;
            Version = version;
            WatchdogIsActive = watchdogIsActive;
        }

        public Guid ID { get; }
        public string ComputerName { get; }
        public string Installation { get; }
        public string IPAddress { get; }
        public string LastContact { get; }
        public string TerminalType { get; }
        public string Version { get; }
        public bool WatchdogIsActive { get; }
    }

    public class ButlerJsonSerializer
    {
        /// <summary>
        /// The JSON of an item to send; with ignoreNullValues, fields without a value are left out.
        /// </summary>
        public string SerializeObject(object value, bool ignoreNullValues)
        {
            return JsonConvert.SerializeObject(value, new JsonSerializerSettings
            {
                NullValueHandling = ignoreNullValues ? NullValueHandling.Ignore : NullValueHandling.Include
            });
        }
    }
}
