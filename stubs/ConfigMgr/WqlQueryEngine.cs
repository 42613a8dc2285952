// Stand-in for the Configuration Manager SDK (not the real one): the members of its
// WqlQueryEngine namespace that BELBELIO calls, backed by the in-memory site in Site.cs.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine
{
    public class WqlConnectionManager
    {
        public WqlConnectionManager(SmsNamedValuesDictionary namedValues)
        {
        }

        public WqlQueryProcessor QueryProcessor { get; } = new WqlQueryProcessor();

        /// <summary>
        /// True only for the server name that the site's data file gives.
        /// </summary>
        public bool Connect(string server)
        {
            return !string.IsNullOrEmpty(server) && string.Equals(server, Site.Current.Server, StringComparison.OrdinalIgnoreCase);
        }

        public IResultObject CreateInstance(string className) => Site.Current.Create_Instance(className);

        public IResultObject ExecuteMethod(string className, string methodName, Dictionary<string, object> inParams) => Site.Current.Execute_Class_Method(className, methodName, inParams);

        /// <summary>
        /// Takes a path such as SMS_Collection.CollectionID='PS100010'.
        /// </summary>
        public IResultObject GetInstance(string path) => Site.Current.Get_Instance(path);
    }

    public class WqlQueryProcessor
    {
        public WqlQueryResultsObject ExecuteQuery(string query) => Site.Current.Execute_Query(query);
    }

    /// <summary>
    /// A copy of one stored instance, or a new one not yet saved. Put, Get, Delete and the methods
    /// act on the stored instance.
    /// </summary>
    public class WqlResultObject : IResultObject
    {
        internal readonly string Class_Name;
        internal readonly Dictionary<string, string> Values;
        internal Instance Stored;

        internal WqlResultObject(string class_Name, IDictionary<string, string> values, Instance stored)
        {
            Class_Name = class_Name;
            Values = new Dictionary<string, string>(values, StringComparer.OrdinalIgnoreCase);
            Stored = stored;
        }

        public ResultProperty this[string propertyName] => new ResultProperty(Values, propertyName);

        public IResultObject Properties => this;

        public Dictionary<string, string> PropertyList => new Dictionary<string, string>(Values, StringComparer.OrdinalIgnoreCase);

        public void Put() => Site.Current.Put(this);

        public void Get() => Site.Current.Get(this);

        public void Delete() => Site.Current.Delete(this);

        public IResultObject ExecuteMethod(string methodName, Dictionary<string, object> inParams) => Site.Current.Execute_Instance_Method(this, methodName, inParams);
    }

    public class WqlQueryResultsObject : IEnumerable
    {
        private readonly List<WqlResultObject> Rows;

        internal WqlQueryResultsObject(List<WqlResultObject> rows)
        {
            Rows = rows;
        }

        public IEnumerator GetEnumerator() => Rows.GetEnumerator();
    }
}
