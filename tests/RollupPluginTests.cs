/*
 * Drives RollupPlugin against the in-memory OrganizationService: each test seeds rollup
 * configurations, parents and payment children in one store, changes a child as the server would,
 * then fires the plug-in with a context built the way a registered step's would be. The plug-in's
 * result is read back from the parent rows. Most tests build a fresh plug-in and provider per call
 * through Fire, while the concurrency test reuses one instance and wraps the service in
 * Interrupted so that a second execution runs in the middle of the first.
 */
namespace CRM_Generic_Rollup_Solution.Tests
{
    using System;
    using System.Reflection;
    using System.Threading.Tasks;
    using CRM_Generic_Rollup_Solution.Plugins;
    using CRM_Generic_Rollup_Solution.Stubs;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;
    using Xunit;

    /// <summary>
    /// Fires RollupPlugin through the stand-in server as a registered step would and reads the
    /// parents back from the store.
    /// </summary>
    public class RollupPluginTests
    {
        /// <summary>
        /// A new store per test instance, because xUnit creates the class once for each fact, so no
        /// rows leak between tests.
        /// </summary>
        private readonly OrganizationService service = new OrganizationService();

        [Fact]
        public void Create_RollsSumOfChildrenIntoParent()
        {
            Configure(500000001, "selroria_totalamount");
            EntityReference parent = Parent("account");
            Child(parent, 10m);
            Guid five = Child(parent, 5m);

            // Both children are already stored when the step fires, so the rollup reads 10 and 5
            // from the store and writes 15.
            Fire("Create", five, Retrieve(five), null, Retrieve(five));

            Assert.Equal(15m, Total(parent));
        }

        [Fact]
        public void Update_OfRolledUpColumn_RecalculatesParent()
        {
            Configure(500000001, "selroria_totalamount");
            EntityReference parent = Parent("account");
            Child(parent, 10m);
            Guid five = Child(parent, 5m);

            // Change updates the store before the step fires, so the post image and the store hold
            // 7; the expected total is 10 + 7 = 17.
            Fire("Update", five, Change(five, "selroria_amount", 7m, out Entity preImage), preImage, Retrieve(five));

            Assert.Equal(17m, Total(parent));
        }

        [Fact]
        public void Update_OfLookup_RecalculatesOldAndNewParent()
        {
            Configure(500000001, "selroria_totalamount");
            EntityReference a = Parent("account");
            EntityReference b = Parent("account");
            Child(a, 10m);
            Guid five = Child(a, 5m);

            // The old parent is named only in the pre image and the new one only in the target and
            // post image, so A must drop to 10 and B rise to 5.
            Fire("Update", five, Change(five, "selroria_accountid", b, out Entity preImage), preImage, Retrieve(five));

            Assert.Equal(10m, Total(a));
            Assert.Equal(5m, Total(b));
        }

        [Fact]
        public void Update_OfLookup_KeepsItsImagesWhileTheSameInstanceRunsForAnotherRecord()
        {
            Configure(500000001, "selroria_totalamount");
            EntityReference a = Parent("account");
            EntityReference b = Parent("account");
            EntityReference c = Parent("account");
            Guid five = Child(a, 5m);
            Guid ten = Child(c, 10m);
            var plugin = new RollupPlugin();
            var meanwhile = new ServiceProvider(Context("Create", ten, Retrieve(ten), null, Retrieve(ten)), service);
            Entity target = Change(five, "selroria_accountid", b, out Entity preImage);
            // Before the update step's first Update reaches the store, a Create step for the child
            // under C runs on the same plug-in instance on another thread and finishes. That run
            // uses the plain store, so it cannot trigger the interruption again.
            IOrganizationService interrupted = Interrupted.Around(service, () => Task.Run(() => plugin.Execute(meanwhile)).Wait());

            plugin.Execute(new ServiceProvider(Context("Update", five, target, preImage, Retrieve(five)), interrupted));

            // A loses its only child; the stub's sum over no values is null and its Update removes
            // a null column, so the 99 is gone and Total reads null.
            Assert.Null(Total(a));
            Assert.Equal(5m, Total(b));
            Assert.Equal(10m, Total(c));
        }

        [Fact]
        public void Create_AlsoCountsChildrenTheUserCannotRead()
        {
            var everything = new OrganizationService();
            Configure(500000001, "selroria_totalamount");
            EntityReference parent = Parent("account");
            Guid five = Child(parent, 5m);
            // Create keeps the id when one is set, so this copy and the user-visible row are the
            // same child.
            everything.Create(Retrieve(five));
            var hidden = new Entity("selroria_payment");
            hidden["selroria_accountid"] = parent;
            hidden["selroria_amount"] = 10m;
            everything.Create(hidden);

            // Only the user store holds the configuration and the parent, and only the system
            // store holds the hidden 10. A result of 15 therefore needs the configuration read and
            // the parent written through the user service, and the sum taken through the system
            // one.
            new RollupPlugin().Execute(new ServiceProvider(Context("Create", five, Retrieve(five), null, Retrieve(five)), service, everything));

            Assert.Equal(15m, Total(parent));
        }

        [Fact]
        public void Delete_LeavesOutDeletedChildStillStored()
        {
            Configure(500000001, "selroria_totalamount");
            EntityReference parent = Parent("account");
            Child(parent, 10m);
            Guid five = Child(parent, 5m);

            // The step fires before the row is removed, so 10 comes out only if the deleted
            // child's id is left out of the aggregate.
            Fire("Delete", five, Retrieve(five).ToEntityReference(), Retrieve(five), null);

            Assert.Equal(10m, Total(parent));
        }

        [Fact]
        public void CountSumAndAvg_EachActiveRowOfTheEntityRuns()
        {
            Configure(500000000, "selroria_count");
            Configure(500000001, "selroria_totalamount");
            Configure(500000002, "selroria_average");
            EntityReference parent = Parent("account");
            Child(parent, 10m);
            Guid five = Child(parent, 5m);

            Fire("Create", five, Retrieve(five), null, Retrieve(five));

            Entity row = service.Retrieve("account", parent.Id, new ColumnSet(true));
            // The stub returns the count as an int, hence the int literal; 15 / 2 gives the
            // decimal 7.5 for the average.
            Assert.Equal(2, row["selroria_count"]);
            Assert.Equal(15m, row["selroria_totalamount"]);
            Assert.Equal(7.5m, row["selroria_average"]);
        }

        [Fact]
        public void NoActiveConfigurationOfTheEntity_LeavesParentUntouched()
        {
            // The configuration is set to statecode 1 and the second one names another child
            // entity, so neither applies to payments and the 99 set by Parent must stay.
            Guid inactive = Configure(500000001, "selroria_totalamount");
            var deactivate = new Entity("selroria_rollupconfiguration", inactive);
            deactivate["statecode"] = new OptionSetValue(1);
            service.Update(deactivate);
            var other = new Entity("selroria_rollupconfiguration", Configure(500000001, "selroria_totalamount"));
            other["selroria_name"] = "selroria_invoice";
            service.Update(other);
            EntityReference parent = Parent("account");
            Guid ten = Child(parent, 10m);

            Fire("Create", ten, Retrieve(ten), null, Retrieve(ten));

            Assert.Equal(99m, Total(parent));
        }

        [Fact]
        public void CreateUpdateAndDelete_SkipLookupToAnotherEntity()
        {
            Configure(500000001, "selroria_totalamount");
            // The parents are contacts while the configuration expects account, so every message
            // must leave both totals at 99.
            EntityReference a = Parent("contact");
            EntityReference b = Parent("contact");
            Guid ten = Child(a, 10m);

            Fire("Create", ten, Retrieve(ten), null, Retrieve(ten));
            Fire("Update", ten, Change(ten, "selroria_amount", 20m, out Entity amountImage), amountImage, Retrieve(ten));
            Fire("Update", ten, Change(ten, "selroria_accountid", b, out Entity preImage), preImage, Retrieve(ten));
            Fire("Delete", ten, Retrieve(ten).ToEntityReference(), Retrieve(ten), null);

            Assert.Equal(99m, Total(a));
            Assert.Equal(99m, Total(b));
        }

        [Fact]
        public void Create_WithoutPostImage_Skips()
        {
            Configure(500000001, "selroria_totalamount");
            EntityReference parent = Parent("account");
            Guid ten = Child(parent, 10m);

            Fire("Create", ten, Retrieve(ten), null, null);

            Assert.Equal(99m, Total(parent));
        }

        [Fact]
        public void Execute_WithoutServiceProvider_Throws()
        {
            // A null provider must raise ArgumentNullException rather than a
            // NullReferenceException.
            Assert.Throws<ArgumentNullException>(() => new RollupPlugin().Execute(null));
        }

        private Guid Configure(int aggregationType, string parentColumn)
        {
            var configuration = new Entity("selroria_rollupconfiguration");
            configuration["selroria_name"] = "selroria_payment";
            configuration["selroria_childentityidattribute"] = "selroria_paymentid";
            configuration["selroria_childentityattributename"] = "selroria_amount";
            configuration["selroria_lookupattributename"] = "selroria_accountid";
            configuration["selroria_parententityname"] = "account";
            configuration["selroria_parententityidattribute"] = "accountid";
            configuration["selroria_parententityattributename"] = parentColumn;
            configuration["selroria_aggregationtype"] = new OptionSetValue(aggregationType);
            configuration["statecode"] = new OptionSetValue(0);
            // Returns the id so that a test can later deactivate or retarget this configuration.
            return service.Create(configuration);
        }

        private EntityReference Parent(string logicalName)
        {
            var parent = new Entity(logicalName);
            // Seeds 99 so that tests expecting no rollup can tell an untouched parent from a
            // recalculated one.
            parent["selroria_totalamount"] = 99m;
            return new EntityReference(logicalName, service.Create(parent));
        }

        private Guid Child(EntityReference parent, decimal amount)
        {
            var child = new Entity("selroria_payment");
            child["selroria_accountid"] = parent;
            child["selroria_amount"] = amount;
            return service.Create(child);
        }

        private Entity Change(Guid id, string column, object value, out Entity preImage)
        {
            // The pre image is read before the store changes; the returned target holds only the
            // changed column, like the Target of an Update step.
            preImage = Retrieve(id);
            var target = new Entity("selroria_payment", id);
            target[column] = value;
            service.Update(target);
            return target;
        }

        private Entity Retrieve(Guid id)
        {
            return service.Retrieve("selroria_payment", id, new ColumnSet(true));
        }

        private void Fire(string message, Guid id, object target, Entity preImage, Entity postImage)
        {
            // With no system service given, the provider serves this same store to SYSTEM too.
            new RollupPlugin().Execute(new ServiceProvider(Context(message, id, target, preImage, postImage), service));
        }

        private static PluginExecutionContext Context(string message, Guid id, object target, Entity preImage, Entity postImage)
        {
            var context = new PluginExecutionContext { MessageName = message, PrimaryEntityName = "selroria_payment", PrimaryEntityId = id };
            context.InputParameters["Target"] = target;
            // Images are added only when given, so a test can fire a step whose pre or post image
            // is absent.
            if (preImage != null)
            {
                context.PreEntityImages["PreImage"] = preImage;
            }
            if (postImage != null)
            {
                context.PostEntityImages["PostImage"] = postImage;
            }
            return context;
        }

        private object Total(EntityReference parent)
        {
            // GetAttributeValue gives null for a missing column, which the concurrency test relies
            // on for an emptied parent.
            return service.Retrieve(parent.LogicalName, parent.Id, new ColumnSet(true)).GetAttributeValue<object>("selroria_totalamount");
        }
    }

    /// <summary>
    /// Organization service that runs an action once, before its first Update, and then passes
    /// every call on to the service it wraps.
    /// </summary>
    public class Interrupted : DispatchProxy
    {
        /// <summary>
        /// The wrapped store that receives every call after the interruption.
        /// </summary>
        private IOrganizationService service;
        /// <summary>
        /// The action to run once; it is set to null after its first use.
        /// </summary>
        private Action meanwhile;

        public static IOrganizationService Around(IOrganizationService service, Action meanwhile)
        {
            // DispatchProxy.Create builds a type that derives from Interrupted and implements the
            // interface, so the cast through object reaches these fields.
            IOrganizationService proxy = Create<IOrganizationService, Interrupted>();
            ((Interrupted)(object)proxy).service = service;
            ((Interrupted)(object)proxy).meanwhile = meanwhile;
            return proxy;
        }

        protected override object Invoke(MethodInfo method, object[] args)
        {
            // Only a method named Update triggers the action; Create, Retrieve and the query calls
            // pass straight through.
            Action run = method.Name == "Update" ? meanwhile : null;
            if (run != null)
            {
                // The field is cleared before the action runs, so any later Update, including one
                // made by the action itself, is forwarded without running it again.
                meanwhile = null;
                run();
            }
            // Forwards the call by reflection to the wrapped store and returns its result.
            return method.Invoke(service, args);
        }
    }
}
