// Stand-in for the Dynamics CRM / Dataverse server, which is a host program that isn't here:
// an in-memory organization service doing the work of the calls the plug-in and the example make.
namespace CRM_Generic_Rollup_Solution.Stubs
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Xml.Linq;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;

    /// <summary>
    /// Organization service that keeps its rows in memory.
    /// </summary>
    public class OrganizationService : IOrganizationService
    {
        private readonly List<Entity> rows = new List<Entity>();

        /// <summary>
        /// Stores a copy, gives it an id where none is set and sets its primary id column.
        /// </summary>
        public Guid Create(Entity entity)
        {
            Entity row = Copy(entity);
            row.Id = entity.Id == Guid.Empty ? Guid.NewGuid() : entity.Id;
            row[entity.LogicalName + "id"] = row.Id;
            rows.Add(row);
            return row.Id;
        }

        /// <summary>
        /// Gives a copy of the row.
        /// </summary>
        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            return Copy(Find(entityName, id));
        }

        /// <summary>
        /// Finds the row by Entity.Id, or else by its primary id column, and merges the attributes;
        /// a null value clears the column.
        /// </summary>
        public void Update(Entity entity)
        {
            Guid id = entity.Id != Guid.Empty ? entity.Id : entity.GetAttributeValue<Guid>(entity.LogicalName + "id");
            Entity row = Find(entity.LogicalName, id);
            foreach (var attribute in entity.Attributes)
            {
                if (attribute.Value == null)
                {
                    row.Attributes.Remove(attribute.Key);
                }
                else
                {
                    row[attribute.Key] = attribute.Value;
                }
            }
        }

        /// <summary>
        /// Removes the row.
        /// </summary>
        public void Delete(string entityName, Guid id)
        {
            rows.Remove(Find(entityName, id));
        }

        /// <summary>
        /// Answers a QueryByAttribute, or an aggregate FetchExpression with one attribute.
        /// </summary>
        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            if (query is QueryByAttribute byAttribute)
            {
                var found = rows.Where(row => row.LogicalName == byAttribute.EntityName
                    && byAttribute.Attributes.Select((name, i) => Same(row, name, byAttribute.Values[i])).All(same => same));
                return new EntityCollection(found.Select(Copy).ToList());
            }
            if (query is FetchExpression fetch)
            {
                return Aggregate(XElement.Parse(fetch.Query).Element("entity"));
            }
            throw new NotSupportedException(query.GetType().Name);
        }

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw new NotSupportedException();
        }

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw new NotSupportedException();
        }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// One row holding under the alias the count of the matching rows, or the sum or avg of
        /// the column in its own type; null when there is nothing to add up.
        /// </summary>
        private EntityCollection Aggregate(XElement entity)
        {
            string entityName = (string)entity.Attribute("name");
            XElement attribute = entity.Element("attribute");
            string column = (string)attribute.Attribute("name");
            string aggregate = (string)attribute.Attribute("aggregate");
            var matching = rows.Where(row => row.LogicalName == entityName
                && entity.Descendants("condition").All(condition => Same(row, (string)condition.Attribute("attribute"), (string)condition.Attribute("value"))
                    == ((string)condition.Attribute("operator") == "eq"))).ToList();
            var values = matching.Where(row => row.Contains(column) && row[column] != null).Select(row => row[column]).ToList();
            object result = null;
            if (aggregate == "count")
            {
                result = matching.Count;
            }
            else if (values.Count > 0)
            {
                decimal total = values.Sum(value => value is Money money ? money.Value : Convert.ToDecimal(value, CultureInfo.InvariantCulture));
                if (aggregate == "avg")
                {
                    total /= values.Count;
                }
                result = values[0] is Money ? new Money(total) : Convert.ChangeType(total, values[0].GetType(), CultureInfo.InvariantCulture);
            }
            var answer = new Entity(entityName);
            answer[(string)attribute.Attribute("alias")] = new AliasedValue(entityName, column, result);
            return new EntityCollection(new List<Entity> { answer });
        }

        /// <summary>
        /// Whether the row's column equals the value, a lookup by its id and an option set by its integer.
        /// </summary>
        private static bool Same(Entity row, string column, object value)
        {
            return row.Contains(column) && string.Equals(Text(row[column]), Text(value), StringComparison.OrdinalIgnoreCase);
        }

        private static string Text(object value)
        {
            if (value is EntityReference reference)
            {
                return reference.Id.ToString();
            }
            return value is OptionSetValue option ? option.Value.ToString(CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private Entity Find(string entityName, Guid id)
        {
            Entity row = rows.FirstOrDefault(r => r.LogicalName == entityName && r.Id == id);
            if (row == null)
            {
                throw new InvalidOperationException(entityName + " with id " + id + " does not exist");
            }
            return row;
        }

        private static Entity Copy(Entity entity)
        {
            var copy = new Entity(entity.LogicalName, entity.Id);
            foreach (var attribute in entity.Attributes)
            {
                copy[attribute.Key] = attribute.Value;
            }
            return copy;
        }
    }
}
