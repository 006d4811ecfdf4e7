using System;

namespace ALNEVIO.RSProduction.Framework.UI.Data
{
    public enum BannerMessageSeverity
    {
        Low,
        Medium,
        High
    }

    /// <summary>
    /// A message in the banner, with an optional button and link.
    /// </summary>
    public class BannerMessage
    {
        public string Key { get; set; }
        public string Message { get; set; }
        public string ButtonContent { get; set; }
        public Action ButtonAction { get; set; }
        public bool ButtonVisible { get; set; }
        public BannerMessageSeverity BannerMessageSeverity { get; set; }
        public string URL { get; set; }
    }
}
