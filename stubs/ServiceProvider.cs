// Stand-in for the Dynamics CRM / Dataverse server, which is a host program that isn't here:
// the service provider that the pipeline passes to IPlugin.Execute.
namespace CRM_Generic_Rollup_Solution.Stubs
{
    using System;
    using Microsoft.Xrm.Sdk;

    /// <summary>
    /// Hands out the execution context and the factory of the in-memory organization service.
    /// </summary>
    public class ServiceProvider : IServiceProvider, IOrganizationServiceFactory
    {
        private readonly IPluginExecutionContext context;
        private readonly IOrganizationService service;
        private readonly IOrganizationService systemService;

        /// <summary>
        /// Serves the given context, the given service to every user, and the system service, by
        /// default the same, to SYSTEM, which can read every row.
        /// </summary>
        public ServiceProvider(IPluginExecutionContext context, IOrganizationService service, IOrganizationService systemService = null)
        {
            this.context = context;
            this.service = service;
            this.systemService = systemService ?? service;
        }

        /// <summary>
        /// Gives the context or the factory; no other service, the tracing service included.
        /// </summary>
        public object GetService(Type serviceType)
        {
            if (serviceType == typeof(IPluginExecutionContext))
            {
                return context;
            }
            return serviceType == typeof(IOrganizationServiceFactory) ? this : null;
        }

        /// <summary>
        /// Gives the system service for a null user id, which stands for SYSTEM, else the service.
        /// </summary>
        public IOrganizationService CreateOrganizationService(Guid? userId)
        {
            return userId == null ? systemService : service;
        }
    }
}
