using System;

namespace PriroRia.Data
{
    /// <summary>
    /// Settings of a butler: where its job server is, who it is, and how often it asks.
    /// </summary>
    public interface IButlerSettings
    {
        bool ForwardProxyCredentials { get; set; }
        int CheckForJobDelay { get; set; }
        int TryConnectButlerDelay { get; set; }
        Guid? InstanceID { get; set; }
        string JobServerUrl { get; set; }
        string Settingspath { get; set; }
        string ButlerName { get; set; }
        int TimeBetweenAliveMessages { get; set; }
        string Installation { get; set; }
        string TerminalType { get; set; }
        string Version { get; set; }
        bool WatchdogIsActive { get; set; }
        bool ProxyEnabled { get; set; }
        string ProxyAddress { get; set; }
        int ProxyPort { get; set; }
        void Save();
    }
}
