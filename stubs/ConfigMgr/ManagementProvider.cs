// Stand-in for the Configuration Manager SDK (not the real one): the members of its
// ManagementProvider namespace that BELBELIO calls, backed by the in-memory site in Site.cs.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Microsoft.ConfigurationManagement.ManagementProvider
{
    /// <summary>
    /// One instance of a site class, or the out-parameters of a method.
    /// </summary>
    public interface IResultObject
    {
        ResultProperty this[string propertyName] { get; }
        IResultObject Properties { get; }
        Dictionary<string, string> PropertyList { get; }
        void Put();
        void Get();
        void Delete();
        IResultObject ExecuteMethod(string methodName, Dictionary<string, object> inParams);
    }

    /// <summary>
    /// One property of an instance; setting a value changes the instance's local copy until Put.
    /// </summary>
    public sealed class ResultProperty
    {
        private readonly Dictionary<string, string> Values;
        private readonly string Name;

        internal ResultProperty(Dictionary<string, string> values, string name)
        {
            Values = values;
            Name = name;
        }

        public string StringValue
        {
            get { return Values.TryGetValue(Name, out string value) ? value : null; }
            set { Values[Name] = value; }
        }

        public int IntegerValue
        {
            get { return int.Parse(StringValue, CultureInfo.InvariantCulture); }
            set { StringValue = value.ToString(CultureInfo.InvariantCulture); }
        }

        public bool BooleanValue
        {
            get { return bool.Parse(StringValue); }
            set { StringValue = value.ToString(); }
        }

        public object ObjectValue => StringValue;
    }

    public class SmsException : Exception
    {
        public SmsException(string message) : base(message)
        {
        }
    }

    public class SmsNamedValuesDictionary
    {
    }
}
