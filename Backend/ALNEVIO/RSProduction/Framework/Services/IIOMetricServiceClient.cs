/*
 * Declares the client of the IO-metric service and SingleMetricValue, the type that holds one
 * measure with its quantity and tags. Program.Start registers one client instance in the
 * container, which it builds with the environment, log, messenger and a queue directory under
 * LocalStorage.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ALNEVIO.RSProduction.Framework.Services
{
    public interface IIOMetricServiceClient
    {
        void AddMeasure(dynamic metric, DateTime time, double value);
        Task<string> GetMeasuresByQuery(string query);
        void StartWorkQueue();
        void StopWorkQueue();
        void HandleMetricQueue();
        int GetDiskQueueSize();
    }

    /// <summary>
    /// One measure: its time and value, the physical quantity measured, and tags.
    /// </summary>
    public class SingleMetricValue
    {
        /// <summary>
        /// The tag dictionary is stored as given and may be null.
        /// </summary>
        public SingleMetricValue(DateTime time, double value, string physicalQuantity, Dictionary<string, string> metaData)
        {
            Time = time;
            Value = value;
            PhysicalQuantity = physicalQuantity;
            MetaData = metaData;
        }

        public DateTime Time { get; set; }
        public double Value { get; set; }
        public string PhysicalQuantity { get; set; }
        public Dictionary<string, string> MetaData { get; set; }
    }
}
