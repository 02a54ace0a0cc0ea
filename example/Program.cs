namespace CRM_Generic_Rollup_Solution.Example
{
    using System;
    using CRM_Generic_Rollup_Solution.Plugins;
    using CRM_Generic_Rollup_Solution.Stubs;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;

    /// <summary>
    /// Does the host's part: changes the stored rows as the server would and fires the plug-in as
    /// its registered steps would, then prints what the plug-in rolled up into the parents.
    /// </summary>
    public static class Program
    {
        private static readonly OrganizationService service = new OrganizationService();

        /// <summary>
        /// Sums selroria_amount of the payments into selroria_totalamount of their account.
        /// </summary>
        public static void Main()
        {
            var configuration = new Entity("selroria_rollupconfiguration");
            configuration["selroria_name"] = "selroria_payment";
            configuration["selroria_childentityidattribute"] = "selroria_paymentid";
            configuration["selroria_childentityattributename"] = "selroria_amount";
            configuration["selroria_lookupattributename"] = "selroria_accountid";
            configuration["selroria_parententityname"] = "account";
            configuration["selroria_parententityidattribute"] = "accountid";
            configuration["selroria_parententityattributename"] = "selroria_totalamount";
            configuration["selroria_aggregationtype"] = new OptionSetValue(500000001);
            configuration["statecode"] = new OptionSetValue(0);
            service.Create(configuration);
            var a = new EntityReference("account", service.Create(new Entity("account")));
            var b = new EntityReference("account", service.Create(new Entity("account")));

            Guid ten = Create(a, 10m);
            Guid five = Create(a, 5m);
            Print("Create 10 and 5 under A", a, b);

            Update(five, "selroria_amount", 7m);
            Print("Update 5 to 7", a, b);

            Update(five, "selroria_accountid", b);
            Print("Move 7 to B", a, b);

            Entity preImage = Retrieve(ten);
            Fire("Delete", ten, preImage.ToEntityReference(), preImage, null);
            service.Delete("selroria_payment", ten);
            Print("Delete 10", a, b);
        }

        /// <summary>
        /// Creates a payment, then fires the post-operation Create step.
        /// </summary>
        private static Guid Create(EntityReference account, decimal amount)
        {
            var payment = new Entity("selroria_payment");
            payment["selroria_accountid"] = account;
            payment["selroria_amount"] = amount;
            Guid id = service.Create(payment);
            Fire("Create", id, payment, null, Retrieve(id));
            return id;
        }

        /// <summary>
        /// Updates one column of a payment, then fires the post-operation Update step.
        /// </summary>
        private static void Update(Guid id, string column, object value)
        {
            Entity preImage = Retrieve(id);
            var target = new Entity("selroria_payment", id);
            target[column] = value;
            service.Update(target);
            Fire("Update", id, target, preImage, Retrieve(id));
        }

        private static Entity Retrieve(Guid id)
        {
            return service.Retrieve("selroria_payment", id, new ColumnSet(true));
        }

        /// <summary>
        /// Calls the plug-in with the context a step registered as in the README gets.
        /// </summary>
        private static void Fire(string message, Guid id, object target, Entity preImage, Entity postImage)
        {
            var context = new PluginExecutionContext { MessageName = message, PrimaryEntityName = "selroria_payment", PrimaryEntityId = id };
            context.InputParameters["Target"] = target;
            if (preImage != null)
            {
                context.PreEntityImages["PreImage"] = preImage;
            }
            if (postImage != null)
            {
                context.PostEntityImages["PostImage"] = postImage;
            }
            new RollupPlugin().Execute(new ServiceProvider(context, service));
        }

        private static void Print(string step, EntityReference a, EntityReference b)
        {
            Console.WriteLine("{0}: A = {1}, B = {2}", step, Total(a), Total(b));
        }

        private static string Total(EntityReference account)
        {
            Entity row = service.Retrieve("account", account.Id, new ColumnSet(true));
            return row.Contains("selroria_totalamount") ? Convert.ToString(row["selroria_totalamount"]) : "no value";
        }
    }
}
