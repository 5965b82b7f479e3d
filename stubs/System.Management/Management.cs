// Stand-in for WMI off Windows. Answers "SELECT * FROM <class> [where A = 'x' AND B = 'y']" from
// the device list file named by the environment variable WMI_DEVICES: one device a line,
// "Name=value;Name=value". No variable or no file lists nothing. Names and values compare without
// regard to case, as WQL does.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string mQuery;

        public ManagementObjectSearcher(string queryString)
        {
            mQuery = queryString;
        }

        public ManagementObjectCollection Get()
        {
            // Only SELECT * with equality terms joined by AND is understood; other WQL, such as
            // column lists, OR or LIKE, throws ArgumentException here, where System.Management
            // reports a bad query with ManagementException.
            Match query = Regex.Match(mQuery, @"^\s*SELECT\s+\*\s+FROM\s+\w+\s*(?:where\s+(?<cond>.*))?$",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!query.Success)
                throw new ArgumentException("Invalid query: " + mQuery);
            var conditions = new List<KeyValuePair<string, string>>();
            if (query.Groups["cond"].Success)
            {
                foreach (string term in Regex.Split(query.Groups["cond"].Value, @"\s+AND\s+", RegexOptions.IgnoreCase))
                {
                    Match m = Regex.Match(term, @"^\s*(\w+)\s*=\s*'([^']*)'\s*$");
                    if (!m.Success)
                        throw new ArgumentException("Invalid query: " + mQuery);
                    conditions.Add(new KeyValuePair<string, string>(m.Groups[1].Value, m.Groups[2].Value));
                }
            }

            var found = new List<ManagementObject>();
            string file = Environment.GetEnvironmentVariable("WMI_DEVICES");
            if (!string.IsNullOrEmpty(file) && File.Exists(file))
            {
                foreach (string line in File.ReadAllLines(file))
                {
                    if (line.Trim().Length == 0)
                        continue;
                    var device = new ManagementObject(line);
                    if (conditions.All(c => string.Equals(device.Get(c.Key), c.Value, StringComparison.OrdinalIgnoreCase)))
                        found.Add(device);
                }
            }
            return new ManagementObjectCollection(found);
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> mObjects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            mObjects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return mObjects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject : IDisposable
    {
        private readonly Dictionary<string, string> mValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal ManagementObject(string line)
        {
            foreach (string pair in line.Split(';'))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0)
                    mValues[pair.Substring(0, eq).Trim()] = pair.Substring(eq + 1);
            }
            Properties = new PropertyDataCollection(mValues);
        }

        internal string Get(string name)
        {
            string value;
            return mValues.TryGetValue(name, out value) ? value : null;
        }

        public PropertyDataCollection Properties { get; private set; }

        public void Dispose()
        {
        }
    }

    public class PropertyDataCollection
    {
        private readonly Dictionary<string, string> mValues;

        internal PropertyDataCollection(Dictionary<string, string> values)
        {
            mValues = values;
        }

        /// <summary>Throws, as WMI does, for a name the device does not have.</summary>
        public PropertyData this[string propertyName]
        {
            get
            {
                if (!mValues.ContainsKey(propertyName))
                    throw new ManagementException("Not found");
                // Every value comes back as a string, unlike WMI, which gives each property in its
                // CIM type, such as a number, a boolean or an array.
                return new PropertyData(mValues[propertyName]);
            }
        }
    }

    public class PropertyData
    {
        internal PropertyData(object value)
        {
            Value = value;
        }

        public object Value { get; private set; }
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message)
        {
        }
    }
}
