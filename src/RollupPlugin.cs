namespace CRM_Generic_Rollup_Solution.Plugins
{
    using System;
    using System.Collections.Generic;
    using System.Security;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;

    public class RollupPlugin : IPlugin
    {
        private readonly string preImageAlias = "PreImage";
        private readonly string postImageAlias = "PostImage";

        public void Execute(IServiceProvider serviceProvider)
        {
            if (serviceProvider == null)
                throw new ArgumentNullException("serviceProvider");

            // Construct the Local plug-in context.
            LocalPluginContext localContext = new LocalPluginContext(serviceProvider);

            // get Rollup Settings
            List<RollupSettings> settingList = GetRollupSettings(localContext);

            // if settings doesn't exists exit plugin
            if (settingList == null || settingList.Count == 0)
                return;


            // took enity images
            IPluginExecutionContext context = localContext.PluginExecutionContext;

            // The images must be registered under the aliases "PreImage" and "PostImage". When an
            // image is absent, its variable is null, and the Create and Delete branches skip the
            // setting. They are kept in this run's variables, as one plug-in instance serves
            // several runs at the same time.
            Entity preImageEntity = (context.PreEntityImages != null
                && context.PreEntityImages.Contains(preImageAlias)) ? context.PreEntityImages[preImageAlias] : null;

            Entity postImageEntity = (context.PostEntityImages != null
              && context.PostEntityImages.Contains(postImageAlias)) ? context.PostEntityImages[postImageAlias] : null;

            // Target is kept only when it is an Entity. When it is any other type, targetEntity
            // stays null and the Update branch does nothing.
            Entity targetEntity = (context.InputParameters != null
                 && context.InputParameters.Contains("Target")
                 && context.InputParameters["Target"] is Entity) ?
                 (Entity)context.InputParameters["Target"] : null;


            // loop throw Rollup Settings
            // call aggregate for each setting
            foreach (RollupSettings setting in settingList)
            {
                // The settings run in the order the query returns them. Each one issues its own
                // query and its own Update against the parent.
                CallAggregate(localContext, setting, preImageEntity, postImageEntity, targetEntity);
            }
        }

        /// <summary>
        /// get Rollup Settings from Config Entity
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        private List<RollupSettings> GetRollupSettings(LocalPluginContext context)
        {
            QueryByAttribute query = new QueryByAttribute("selroria_rollupconfiguration");
            // Config rows are matched by selroria_name against the entity that fired the message,
            // so selroria_name holds the child entity's logical name. statecode 0 limits the match
            // to active rows.
            query.AddAttributeValue("selroria_name", context.PluginExecutionContext.PrimaryEntityName);
            query.AddAttributeValue("statecode", 0);
            query.ColumnSet = new ColumnSet(true);
            EntityCollection ec = context.OrganizationService.RetrieveMultiple(query);
            List<RollupSettings> list = new List<RollupSettings>();
            foreach (var entity in ec.Entities)
            {
                // Every config row becomes a setting, and each setting runs on its own, so several
                // rules can update the same parent in one run.
                RollupSettings setting = new RollupSettings()
                {
                    ChildEntity = entity.GetAttributeValue<string>("selroria_name"),
                    ChildEntityIdColumn = entity.GetAttributeValue<string>("selroria_childentityidattribute"),
                    ChildEntityAttribute = entity.GetAttributeValue<string>("selroria_childentityattributename"),
                    LookupAttribute = entity.GetAttributeValue<string>("selroria_lookupattributename"),
                    ParentEntity = new EntityReference(entity.GetAttributeValue<string>("selroria_parententityname"), Guid.Empty),
                    ParentEntityIdColumn = entity.GetAttributeValue<string>("selroria_parententityidattribute"),
                    ParentEntityAttribute = entity.GetAttributeValue<string>("selroria_parententityattributename"),
                    RollupType = (RollupTypeEnum)entity.GetAttributeValue<OptionSetValue>("selroria_aggregationtype").Value
                };
                list.Add(setting);
            }
            return list;
        }

        /// <summary>
        /// Call aggregate base on message type
        /// </summary>
        /// <param name="localContext"></param>
        /// <param name="rollupSetting"></param>
        /// <param name="preImageEntity"></param>
        /// <param name="postImageEntity"></param>
        /// <param name="targetEntity"></param>
        private void CallAggregate(LocalPluginContext localContext, RollupSettings rollupSetting,
            Entity preImageEntity, Entity postImageEntity, Entity targetEntity)
        {
            // aggregate calculation base on orginal message name (Create,Update,Delete)
            // we will make check to are refference on entity is to Config Entity 

            if (string.Compare(localContext.PluginExecutionContext.MessageName, "Create", true) == 0)
            {
                if (postImageEntity != null && postImageEntity.GetAttributeValue<EntityReference>(rollupSetting.LookupAttribute) != null
                    && string.Compare(postImageEntity.GetAttributeValue<EntityReference>(rollupSetting.LookupAttribute).LogicalName, rollupSetting.ParentEntity.LogicalName, true) == 0)
                {
                    // ParentEntity is one EntityReference per setting, created with Guid.Empty.
                    // Its Id is overwritten before every calculation, so each CalculateAggregate
                    // call uses the parent set just before it.
                    rollupSetting.ParentEntity.Id = postImageEntity.GetAttributeValue<EntityReference>(rollupSetting.LookupAttribute).Id;
                    CalculateAggregate(localContext, rollupSetting);
                }
            }
            else if (string.Compare(localContext.PluginExecutionContext.MessageName, "Update", true) == 0)
            {
                // The lookup itself changed, so the old parent and the new parent are both
                // recalculated. For example, if a child worth 5 moves from parent A (sum 15) to
                // parent B (sum 0), A becomes 10 and B becomes 5.
                if (targetEntity != null && targetEntity.Attributes.Contains(rollupSetting.LookupAttribute))
                {
                    // call aggregate on pre image 
                    if (preImageEntity.GetAttributeValue<EntityReference>(
                        rollupSetting.LookupAttribute) != null
                            && string.Compare(preImageEntity.GetAttributeValue<EntityReference>(rollupSetting.LookupAttribute).LogicalName, rollupSetting.ParentEntity.LogicalName, true) == 0)
                    {
                        rollupSetting.ParentEntity.Id = preImageEntity.GetAttributeValue<EntityReference>(rollupSetting.LookupAttribute).Id;
                        // This call must finish before the Id is reused for the new parent below.
                        CalculateAggregate(localContext, rollupSetting);
                    }

                    // call aggregate on post image 
                    if (postImageEntity.GetAttributeValue<EntityReference>(
                        rollupSetting.LookupAttribute) != null
                            && string.Compare(postImageEntity.GetAttributeValue<EntityReference>(rollupSetting.LookupAttribute).LogicalName, rollupSetting.ParentEntity.LogicalName, true) == 0)
                    {
                        rollupSetting.ParentEntity.Id = postImageEntity.GetAttributeValue<EntityReference>(rollupSetting.LookupAttribute).Id;
                        CalculateAggregate(localContext, rollupSetting);
                    }
                }
                else if (targetEntity != null && targetEntity.Contains(rollupSetting.ChildEntityAttribute) && postImageEntity.GetAttributeValue<EntityReference>(rollupSetting.LookupAttribute) != null
                    && string.Compare(postImageEntity.GetAttributeValue<EntityReference>(rollupSetting.LookupAttribute).LogicalName, rollupSetting.ParentEntity.LogicalName, true) == 0)
                {
                    rollupSetting.ParentEntity.Id = postImageEntity.GetAttributeValue<EntityReference>(rollupSetting.LookupAttribute).Id;
                    CalculateAggregate(localContext, rollupSetting);
                }
            }
            else if (string.Compare(localContext.PluginExecutionContext.MessageName, "Delete", true) == 0)
            {
                if (preImageEntity != null &&
                preImageEntity.GetAttributeValue<EntityReference>(rollupSetting.LookupAttribute) != null
                     && string.Compare(preImageEntity.GetAttributeValue<EntityReference>(rollupSetting.LookupAttribute).LogicalName, rollupSetting.ParentEntity.LogicalName, true) == 0)
                {
                    rollupSetting.ParentEntity.Id = preImageEntity.GetAttributeValue<EntityReference>(rollupSetting.LookupAttribute).Id;
                    CalculateAggregate(localContext, rollupSetting, true);
                }
            }

        }


        /// <summary>
        ///  execute query to Rollup Child Column
        /// </summary>
        /// <param name="localContext"></param>
        /// <param name="rollupSetting"></param>
        /// <param name="ignoreThisRecord"></param>
        protected void CalculateAggregate(LocalPluginContext localContext,
            RollupSettings rollupSetting,
            bool ignoreThisRecord = false)
        {
            string fetchQuery = string.Empty;

            // On Delete, the child being deleted is filtered out by its own id so that it does not
            // count toward the result. For example, if a parent has children worth 10 and 5 and
            // the 5 is deleted, the sum becomes 10.
            if (ignoreThisRecord)
            {
                fetchQuery = @"<fetch distinct='false' mapping='logical' aggregate='true'> 
                                                    <entity name='{0}'> 
                                                    <attribute name='{1}' alias='A' aggregate='{2}'/> 
                                                    <filter>
			                                            <condition attribute='{3}' operator='eq' value='{4}' />
			                                            <condition attribute='{5}' operator='neq' value='{6}' />
		                                            </filter>
                                                    </entity> 
                                              </fetch> ";
                // The names are XML-escaped because they are placed inside attribute values of the
                // fetch XML. The ids are GUID strings and the aggregate name comes from the enum,
                // so they are inserted as they are.
                fetchQuery = string.Format(fetchQuery,
                          SecurityElement.Escape(rollupSetting.ChildEntity),
                          SecurityElement.Escape(rollupSetting.ChildEntityAttribute),
                          rollupSetting.RollupType.ToString(),
                          SecurityElement.Escape(rollupSetting.LookupAttribute),
                          rollupSetting.ParentEntity.Id.ToString(),
                          SecurityElement.Escape(rollupSetting.ChildEntityIdColumn),
                          localContext.PluginExecutionContext.PrimaryEntityId.ToString()
                          );
            }
            else
            {
                fetchQuery = @"<fetch distinct='false' mapping='logical' aggregate='true'> 
                                                    <entity name='{0}'> 
                                                    <attribute name='{1}' alias='A' aggregate='{2}'/> 
                                                    <filter>
			                                            <condition attribute='{3}' operator='eq' value='{4}' />
		                                            </filter>
                                                    </entity> 
                                              </fetch> ";
                fetchQuery = string.Format(fetchQuery,
                                SecurityElement.Escape(rollupSetting.ChildEntity),
                                SecurityElement.Escape(rollupSetting.ChildEntityAttribute),
                                rollupSetting.RollupType.ToString(),
                                SecurityElement.Escape(rollupSetting.LookupAttribute),
                                rollupSetting.ParentEntity.Id.ToString()
                                );
            }

            // This query runs as SYSTEM, so it sees every child of the parent, and not only the
            // children that the user who runs the Update below can read.
            EntityCollection ec = localContext.SystemOrganizationService.RetrieveMultiple(new FetchExpression(fetchQuery));

            // update target enitity
            var updateEntity = new Entity(rollupSetting.ParentEntity.LogicalName);
            // The parent is identified by setting its primary id column, because updateEntity is
            // created with only a logical name.
            updateEntity[rollupSetting.ParentEntityIdColumn] = rollupSetting.ParentEntity.Id;

            foreach (var entity in ec.Entities)
            {
                object result = null;
                // When the aggregate row lacks alias A or its value is null, result stays null and
                // the parent field is cleared.
                if (entity.Contains("A") && entity["A"] != null)
                {
                    result = ((AliasedValue)entity["A"]).Value;
                }
                // An aggregate fetch returns a single row, so this assignment normally happens
                // once. If no rows come back, the Update still runs with only the id column set.
                updateEntity[rollupSetting.ParentEntityAttribute] = result;
            }
            localContext.OrganizationService.Update(updateEntity);
        }

        #region helper class

        /// <summary>
        /// Plugin development helper class
        /// </summary>
        protected class LocalPluginContext
        {
            #region properties

            internal IServiceProvider ServiceProvider { get; private set; }

            internal IOrganizationService OrganizationService { get; private set; }

            internal IOrganizationService SystemOrganizationService { get; private set; }

            internal IPluginExecutionContext PluginExecutionContext { get; private set; }

            internal ITracingService TracingService { get; private set; }

            #endregion

            /// <summary>
            /// Helper object that stores the services available in this plug-in.
            /// </summary>
            private LocalPluginContext() { }

            /// <summary>
            /// Method that creates the IServiceProvider object and captures any
            /// exceptions that occur.
            /// </summary>
            /// <param name="serviceProvider">Microsoft Dynamics CRM organization service provider</param>
            internal LocalPluginContext(IServiceProvider serviceProvider)
            {
                if (serviceProvider == null)
                {
                    throw new ArgumentNullException("serviceProvider");
                }

                // Obtain the execution context from the service provider.
                this.PluginExecutionContext = (IPluginExecutionContext)
                    serviceProvider.GetService(typeof(IPluginExecutionContext));

                // Obtain the tracing service from the service provider.
                this.TracingService = (ITracingService)
                    serviceProvider.GetService(typeof(ITracingService));

                // Obtain the Organization Service factory service from the service provider
                IOrganizationServiceFactory factory = (IOrganizationServiceFactory)
                    serviceProvider.GetService(typeof(IOrganizationServiceFactory));

                // Use the factory to generate the Organization Service.
                this.OrganizationService = factory.CreateOrganizationService(
                    this.PluginExecutionContext.UserId);

                // A null user id gives a service that runs as SYSTEM.
                this.SystemOrganizationService = factory.CreateOrganizationService(null);
            }

            /// <summary>
            /// Writes a trace message to the trace log.
            /// </summary>
            /// <param name="message">Message name to trace.</param>
            internal void Trace(string message)
            {
                // Empty messages are dropped, and tracing is skipped when no tracing service was
                // provided.
                if (string.IsNullOrWhiteSpace(message) || this.TracingService == null)
                {
                    return;
                }

                if (this.PluginExecutionContext == null)
                {
                    this.TracingService.Trace(message);
                }
                else
                {
                    // The correlation id and initiating user are added so that trace lines can be
                    // tied to one pipeline run.
                    this.TracingService.Trace(
                        "{0}, Correlation Id: {1}, Initiating User: {2}",
                        message,
                        this.PluginExecutionContext.CorrelationId,
                        this.PluginExecutionContext.InitiatingUserId);
                }
            }
        }

        /// <summary>
        /// Each instance is built from one config row and describes one child field rolled up into
        /// one parent field.
        /// </summary>
        protected class RollupSettings
        {
            /// <summary>
            /// Child Entity Logical Name
            /// </summary>
            public string ChildEntity { get; set; }
            /// <summary>
            /// Child Entity ID Column
            /// </summary>
            public string ChildEntityIdColumn { get; set; }
            /// <summary>
            /// Parent Entity Reference
            /// </summary>
            public EntityReference ParentEntity { get; set; }
            /// <summary>
            /// Parent Entity ID Column
            /// </summary>
            public string ParentEntityIdColumn { get; set; }
            /// <summary>
            /// A column on Child Entity which be to Rollup
            /// </summary>
            public string ChildEntityAttribute { get; set; }
            /// <summary>
            /// A column on Parent Entity which be the goal to receiving an aggregate value
            /// </summary>
            public string ParentEntityAttribute { get; set; }
            /// <summary>
            /// A lookup column on Child Entity pointing to Parent Entity
            /// </summary>
            public string LookupAttribute { get; set; }


            /// <summary>
            /// aggregate Type (may be an SUM, AVG,COUNT)
            /// </summary>
            public RollupTypeEnum RollupType { get; set; }

        }

        protected enum RollupTypeEnum
        {
            /// <summary>
            /// The lowercase member names are written into the fetch aggregate attribute through
            /// ToString(), so they must stay count, sum and avg. The numbers must match the values
            /// of the selroria_aggregationtype option set.
            /// </summary>
            count = 500000000,
            sum = 500000001,
            avg = 500000002,
        }

        protected enum DataTypeEnum
        {
            INT = 500000000,
            FLOAT = 500000001,
            DECIMAL = 500000002,
            CURRENCY = 500000003
        }

        #endregion
    }
}
