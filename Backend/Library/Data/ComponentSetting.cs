using System;

namespace Library.Data
{
    /// <summary>
    /// One setting of a component, stored in the installation configuration.
    /// </summary>
    public class ComponentSetting
    {
        public Guid ComponentID { get; set; }
        public Guid Id { get; set; }
        public string SettingName { get; set; }
        public string Value { get; set; }
    }
}
