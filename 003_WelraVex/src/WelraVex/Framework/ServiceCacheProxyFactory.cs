using Microsoft.SqlServer.Management;
using Microsoft.SqlServer.Management.UI.VSIntegration;

namespace WelraVex.Framework
{
    /// <summary>
    /// Gets SSMS services from the host's service cache.
    /// </summary>
    internal static class ServiceCacheProxyFactory
    {
        /// <summary>The host's context service (the current Object Explorer context), or null when the host offers none.</summary>
        public static IContextProvider GetContextService()
        {
            return ServiceCache.ServiceProvider?.GetService(typeof(IContextProvider)) as IContextProvider;
        }
    }
}
