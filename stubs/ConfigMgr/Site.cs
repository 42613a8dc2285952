// Stand-in for the Configuration Manager site server (not the real one): one site in memory,
// shared by every connection and loaded once from Site.xml beside this assembly. Each element of
// the file is one instance, its name the class and its attributes the properties; the rules of a
// collection are elements inside it. One lock makes every call safe from many threads at once.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine
{
    internal sealed class Instance
    {
        public readonly string Class_Name;
        public readonly Dictionary<string, string> Properties;
        /// <summary>The membership rules of a collection.</summary>
        public readonly List<Instance> Rules = new List<Instance>();
        /// <summary>The ResourceIDs of a collection's members, as its last refresh left them.</summary>
        public HashSet<int> Members = new HashSet<int>();

        public Instance(string class_Name, IDictionary<string, string> properties)
        {
            Class_Name = class_Name;
            Properties = new Dictionary<string, string>(properties, StringComparer.OrdinalIgnoreCase);
        }

        public bool Is(string class_Name) => string.Equals(Class_Name, class_Name, StringComparison.OrdinalIgnoreCase);

        public string this[string property] => Properties.TryGetValue(property, out string value) ? value : null;
    }

    internal sealed class Site
    {
        private const string Collection = "SMS_Collection", Direct_Rule = "SMS_CollectionRuleDirect", Query_Rule = "SMS_CollectionRuleQuery";

        public static readonly Site Current = new Site(Path.Combine(AppContext.BaseDirectory, "Site.xml"));

        public readonly string Server;
        private readonly string Site_Code;
        private readonly object Lock = new object();
        private readonly List<Instance> Instances = new List<Instance>();
        /// <summary>
        /// A class counts as known only if Site.xml holds an element of it, so in this stub a query
        /// or Create_Instance on a class with no such element throws, unlike a real site, where a
        /// query on a class with no instances gives no rows.
        /// </summary>
        private readonly HashSet<string> Classes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private Site(string file)
        {
            XElement root = XDocument.Load(file).Root;
            Server = (string)root.Attribute("Server");
            Site_Code = (string)root.Attribute("SiteCode");
            foreach (XElement element in root.Elements())
            {
                Instance instance = From_Element(element);
                instance.Rules.AddRange(element.Elements().Select(From_Element));
                Instances.Add(instance);
            }
            // Collections with no limit first, so the others find their limit's members.
            foreach (Instance collection in Collections().OrderBy(c => !string.IsNullOrEmpty(c["LimitToCollectionID"])).ToList())
            {
                Refresh(collection);
            }
        }

        private Instance From_Element(XElement element)
        {
            Classes.Add(element.Name.LocalName);
            return new Instance(element.Name.LocalName, element.Attributes().ToDictionary(a => a.Name.LocalName, a => a.Value));
        }

        private IEnumerable<Instance> Collections() => Instances.Where(i => i.Is(Collection));

        public WqlQueryResultsObject Execute_Query(string text)
        {
            lock (Lock)
            {
                Wql_Query query = Wql_Parser.Parse(text);
                List<WqlResultObject> rows = new List<WqlResultObject>();
                foreach (Instance instance in Select(query))
                {
                    IDictionary<string, string> values = query.Selected == null
                        ? instance.Properties
                        : query.Selected.Where(instance.Properties.ContainsKey).Distinct(StringComparer.OrdinalIgnoreCase).ToDictionary(p => p, p => instance[p]);
                    rows.Add(new WqlResultObject(instance.Class_Name, values, instance));
                }
                return new WqlQueryResultsObject(rows);
            }
        }

        private List<Instance> Select(Wql_Query query)
        {
            if (!Classes.Contains(query.Class_Name)) throw new SmsException($"Invalid class {query.Class_Name}.");
            IEnumerable<Instance> found = Instances.Where(i => i.Is(query.Class_Name) && (query.Where == null || query.Where(i.Properties)));
            if (query.Order_By != null)
            {
                found = found.OrderBy(i => i[query.Order_By] ?? "", StringComparer.OrdinalIgnoreCase);
            }
            return found.ToList();
        }

        public IResultObject Create_Instance(string class_Name)
        {
            lock (Lock)
            {
                if (!Classes.Contains(class_Name)) throw new SmsException($"Invalid class {class_Name}.");
                return new WqlResultObject(class_Name, new Dictionary<string, string>(), null);
            }
        }

        public IResultObject Get_Instance(string path)
        {
            lock (Lock)
            {
                (string class_Name, string property, string value) = Wql_Parser.Parse_Path(path);
                Instance instance = Instances.FirstOrDefault(i => i.Is(class_Name) && Wql_Parser.Same(i[property], value))
                    ?? throw new SmsException($"Not found: {path}");
                return new WqlResultObject(instance.Class_Name, instance.Properties, instance);
            }
        }

        /// <summary>
        /// Saves the object's values. A new collection gets a fresh CollectionID and MemberCount 0.
        /// </summary>
        public void Put(WqlResultObject item)
        {
            lock (Lock)
            {
                bool is_New = item.Stored == null;
                if (is_New)
                {
                    item.Stored = new Instance(item.Class_Name, new Dictionary<string, string>());
                    Instances.Add(item.Stored);
                }
                foreach (KeyValuePair<string, string> value in item.Values)
                {
                    item.Stored.Properties[value.Key] = value.Value;
                }
                if (is_New && item.Stored.Is(Collection))
                {
                    int last = Collections()
                        .Select(c => c["CollectionID"] ?? "")
                        .Where(id => id.StartsWith(Site_Code, StringComparison.OrdinalIgnoreCase))
                        .Select(id => int.TryParse(id.Substring(Site_Code.Length), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int n) ? n : 0)
                        .DefaultIfEmpty(0)
                        .Max();
                    item.Stored.Properties["CollectionID"] = Site_Code + (last + 1).ToString("X5", CultureInfo.InvariantCulture);
                    item.Stored.Properties["MemberCount"] = "0";
                }
            }
        }

        public void Get(WqlResultObject item)
        {
            lock (Lock)
            {
                Instance stored = Saved(item);
                item.Values.Clear();
                foreach (KeyValuePair<string, string> value in stored.Properties)
                {
                    item.Values[value.Key] = value.Value;
                }
            }
        }

        /// <summary>
        /// Removes the instance. A deleted system or user also leaves every collection.
        /// </summary>
        public void Delete(WqlResultObject item)
        {
            lock (Lock)
            {
                Instance stored = Saved(item);
                Instances.Remove(stored);
                if ((stored.Is("SMS_R_System") || stored.Is("SMS_R_User")) && int.TryParse(stored["ResourceID"], out int resource_ID))
                {
                    foreach (Instance collection in Collections().Where(c => c.Members.Remove(resource_ID)))
                    {
                        collection.Properties["MemberCount"] = collection.Members.Count.ToString(CultureInfo.InvariantCulture);
                    }
                }
            }
        }

        private Instance Saved(WqlResultObject item)
        {
            if (item.Stored == null || !Instances.Contains(item.Stored)) throw new SmsException("The instance is not on the site.");
            return item.Stored;
        }

        public IResultObject Execute_Class_Method(string class_Name, string method_Name, Dictionary<string, object> parameters)
        {
            lock (Lock)
            {
                if (Named(class_Name, Query_Rule) && Named(method_Name, "ValidateQuery"))
                {
                    bool valid;
                    try
                    {
                        valid = Classes.Contains(Wql_Parser.Parse(parameters["WQLQuery"] as string).Class_Name);
                    }
                    catch (SmsException)
                    {
                        valid = false;
                    }
                    return Return_Value(valid.ToString());
                }
                if (Named(class_Name, "SMS_ObjectContainerItem") && Named(method_Name, "MoveMembers"))
                {
                    // The ContainerNodeID parameter is never read in this stub, so items move from
                    // whatever folder holds them; a real site's MoveMembers takes it as the folder
                    // they come from.
                    string folder_ID = Convert.ToString(parameters["TargetContainerNodeID"], CultureInfo.InvariantCulture);
                    string object_Type = Convert.ToString(parameters["ObjectType"], CultureInfo.InvariantCulture);
                    if (!Instances.Any(i => i.Is("SMS_ObjectContainerNode") && Wql_Parser.Same(i["ContainerNodeID"], folder_ID) && Wql_Parser.Same(i["ObjectType"], object_Type)))
                    {
                        throw new SmsException($"No folder {folder_ID} for object type {object_Type}.");
                    }
                    foreach (string key in (string[])parameters["InstanceKeys"])
                    {
                        Instance item = Instances.FirstOrDefault(i => i.Is("SMS_ObjectContainerItem") && Wql_Parser.Same(i["InstanceKey"], key) && Wql_Parser.Same(i["ObjectType"], object_Type));
                        if (item == null)
                        {
                            item = new Instance("SMS_ObjectContainerItem", new Dictionary<string, string> { { "InstanceKey", key }, { "ObjectType", object_Type } });
                            Instances.Add(item);
                        }
                        item.Properties["ContainerNodeID"] = folder_ID;
                    }
                    return Return_Value("0");
                }
                throw new SmsException($"Invalid method {class_Name}.{method_Name}.");
            }
        }

        /// <summary>
        /// The methods of a collection: AddMembershipRule, DeleteMembershipRule and RequestRefresh.
        /// </summary>
        public IResultObject Execute_Instance_Method(WqlResultObject item, string method_Name, Dictionary<string, object> parameters)
        {
            lock (Lock)
            {
                Instance collection = Saved(item);
                if (!collection.Is(Collection)) throw new SmsException($"Invalid method {item.Class_Name}.{method_Name}.");
                if (Named(method_Name, "RequestRefresh"))
                {
                    // In this stub the members are worked out before the call returns, unlike a
                    // real site, where RequestRefresh only asks for an evaluation that ends later,
                    // so MemberCount there can lag.
                    Refresh(collection);
                    return Return_Value("0");
                }
                WqlResultObject rule = parameters["collectionRule"] as WqlResultObject
                    ?? throw new SmsException("No collectionRule given.");
                Instance existing = collection.Rules.FirstOrDefault(r => r.Is(Direct_Rule) && Named(rule.Class_Name, Direct_Rule)
                    && Wql_Parser.Same(r["ResourceClassName"], rule["ResourceClassName"].StringValue)
                    && Wql_Parser.Same(r["ResourceID"], rule["ResourceID"].StringValue));
                if (Named(method_Name, "AddMembershipRule"))
                {
                    if (!Named(rule.Class_Name, Direct_Rule) && !Named(rule.Class_Name, Query_Rule)) throw new SmsException($"Invalid rule class {rule.Class_Name}.");
                    if (existing == null)
                    {
                        collection.Rules.Add(new Instance(rule.Class_Name, rule.Values));
                    }
                    return Return_Value("0");
                }
                if (Named(method_Name, "DeleteMembershipRule"))
                {
                    // Only direct rules are ever matched, so in this stub deleting a query rule
                    // always throws, unlike a real site, whose DeleteMembershipRule takes any kind
                    // of rule.
                    if (existing == null) throw new SmsException("The collection has no such direct rule.");
                    collection.Rules.Remove(existing);
                    return Return_Value("0");
                }
                throw new SmsException($"Invalid method {item.Class_Name}.{method_Name}.");
            }
        }

        /// <summary>
        /// Works the members out from the rules, keeps those of the limiting collection and sets
        /// MemberCount.
        /// </summary>
        private void Refresh(Instance collection)
        {
            HashSet<int> members = new HashSet<int>();
            foreach (Instance rule in collection.Rules)
            {
                IEnumerable<Instance> resources = rule.Is(Direct_Rule)
                    ? Instances.Where(i => i.Is(rule["ResourceClassName"]) && Wql_Parser.Same(i["ResourceID"], rule["ResourceID"]))
                    : Select(Wql_Parser.Parse(rule["QueryExpression"]));
                foreach (Instance resource in resources)
                {
                    if (int.TryParse(resource["ResourceID"], out int resource_ID)) members.Add(resource_ID);
                }
            }
            string limit = collection["LimitToCollectionID"];
            if (!string.IsNullOrEmpty(limit))
            {
                members.IntersectWith(Collections().FirstOrDefault(c => Wql_Parser.Same(c["CollectionID"], limit))?.Members ?? new HashSet<int>());
            }
            collection.Members = members;
            collection.Properties["MemberCount"] = members.Count.ToString(CultureInfo.InvariantCulture);
        }

        private static bool Named(string name, string expected) => string.Equals(name, expected, StringComparison.OrdinalIgnoreCase);

        private static WqlResultObject Return_Value(string value)
        {
            return new WqlResultObject("__PARAMETERS", new Dictionary<string, string> { { "ReturnValue", value } }, null);
        }
    }
}
