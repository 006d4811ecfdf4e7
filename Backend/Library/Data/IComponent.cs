using System;
using System.Collections.Generic;

namespace Library.Data
{
    /// <summary>
    /// A part of the back end that the system manager starts with its settings.
    /// </summary>
    public interface IComponent
    {
        Guid ComponentId { get; }
        string ComponentCaption { get; }
        string ComponentDescription { get; }
        List<ComponentSetting> GetDefaultComponentSettings();
        void InitializeComponent(ISystemManager system, List<ComponentSetting> settings, long InstallationID);
        IComponent Clone();
    }
}
