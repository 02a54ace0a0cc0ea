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

        /// <summary>
        /// Serves the given context, and the given service to every user.
        /// </summary>
        public ServiceProvider(IPluginExecutionContext context, IOrganizationService service)
        {
            this.context = context;
            this.service = service;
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
        /// Gives the in-memory organization service.
        /// </summary>
        public IOrganizationService CreateOrganizationService(Guid? userId)
        {
            return service;
        }
    }
}
