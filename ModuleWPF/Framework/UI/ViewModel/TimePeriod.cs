using System;

namespace Module.WPFUI.Framework.UI.ViewModel
{
    /// <summary>
    /// A named time span used as a grouping option.
    /// </summary>
    public class TimePeriod
    {
        public string Name { get; set; }
        public TimeSpan Period { get; set; }
    }     
}
