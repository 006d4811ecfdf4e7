using System;
using System.Collections.Generic;

namespace ALNEVIO.RSProduction.Framework.Collections
{
    /// <summary>
    /// One value of a series at a time.
    /// </summary>
    public class DataLogValue
    {
        public DataLogValue(DateTime time, double value)
        {
            Time = time;
            Value = value;
        }

        public DateTime Time { get; set; }
        public double Value { get; set; }
    }

    /// <summary>
    /// One series of a query answer: its tags and its values.
    /// </summary>
    public class DataLogResult
    {
        public DataLogResult(Dictionary<string, string> tags, List<DataLogValue> values)
        {
            Tags = tags;
            Values = values;
        }

        public Dictionary<string, string> Tags { get; set; }
        public List<DataLogValue> Values { get; set; }
    }
}
