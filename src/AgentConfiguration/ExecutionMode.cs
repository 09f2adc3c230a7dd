/*
 * The five tasks that Commit can carry out on the stored configuration.
 */
namespace Citrix.Agent.Tools.AgentConfiguration
{
    public enum ExecutionMode
    {
        Configure,
        Reconfigure,
        DumpConfiguration,
        Unconfigure,
        Upgrade
    }
}
