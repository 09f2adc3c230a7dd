namespace Citrix.Agent.Tools.AgentConfiguration
{
    /// <summary>
    /// The agent's configuration, stored in the registry one value per property.
    /// </summary>
    public sealed class ConfigurationData
    {
        public string FarmGuid { get; set; }
        public string ControllerNames { get; set; }
        public string ProxyConfig { get; set; }
        public int WcfPort { get; set; }
        public bool EnableBrokerFirewallPorts { get; set; }
    }
}
