using Unity;

namespace Citrix.Agent.Tools.AgentConfiguration
{
    public static class CoreComponents
    {
        /// <summary>
        /// One MainDataModel is shared by everything that resolves it.
        /// </summary>
        public static IUnityContainer RegisterCoreComponents(this IUnityContainer container)
        {
            return container.RegisterSingleton<MainDataModel>();
        }
    }
}
