// Stand-in for WMI (System.Management): answers "select * from <class> [where p = 'v' and p like 'x%']"
// from the instances in an XML file ($STUBS_WMI_DATA, else wmi.xml beside this assembly).
namespace System.Management
{
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Xml;

    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex s_query = new Regex(@"^\s*select\s+\*\s+from\s+(\w+)(?:\s+where\s+(.+?))?\s*$", RegexOptions.IgnoreCase);
        private static readonly Regex s_condition = new Regex(@"^\s*(\w+)\s*(=|like)\s*'([^']*)'\s*$", RegexOptions.IgnoreCase);
        private readonly string m_query;

        public ManagementObjectSearcher(string queryString)
        {
            m_query = queryString;
        }

        /// <summary>Instances of the queried class, read from the data file, that meet the where clause.</summary>
        public ManagementObjectCollection Get()
        {
            // Only "select * from" with where conditions of "=" or "like", joined by "and", is
            // accepted here. Other WQL that WMI runs, such as column lists, "or" or other
            // operators, throws "Invalid query" in this stub.
            Match query = s_query.Match(m_query ?? string.Empty);
            if (!query.Success)
            {
                throw new ManagementException("Invalid query");
            }
            // Instances come from an XML file, not from the machine's WMI service as in
            // System.Management.
            string file = Environment.GetEnvironmentVariable("STUBS_WMI_DATA");
            if (string.IsNullOrEmpty(file))
            {
                file = Path.Combine(Path.GetDirectoryName(typeof(ManagementObjectSearcher).Assembly.Location), "wmi.xml");
            }
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            string className = query.Groups[1].Value;
            List<ManagementObject> all = doc.DocumentElement.ChildNodes.OfType<XmlElement>()
                .Where(e => string.Equals(e.Name, className, StringComparison.OrdinalIgnoreCase))
                .Select(e => new ManagementObject(e)).ToList();
            // Every instance of a class has the properties that any of its instances has.
            List<string> names = all.SelectMany(o => o.Properties.Names).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            all.ForEach(o => o.Properties.Complete(names));
            if (query.Groups[2].Success)
            {
                foreach (string part in Regex.Split(query.Groups[2].Value, @"\s+and\s+", RegexOptions.IgnoreCase))
                {
                    Match c = s_condition.Match(part);
                    if (!c.Success)
                    {
                        throw new ManagementException("Invalid query");
                    }
                    // Only % and _ become wildcards in this stub. The [ ] ranges that WQL LIKE
                    // also supports are matched literally.
                    string pattern = c.Groups[2].Value == "="
                        ? Regex.Escape(c.Groups[3].Value)
                        : string.Join(string.Empty, c.Groups[3].Value.Select(ch => ch == '%' ? ".*" : ch == '_' ? "." : Regex.Escape(ch.ToString())));
                    Regex match = new Regex("^" + pattern + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    all = all.Where(o => o[c.Groups[1].Value] is string v && match.IsMatch(v)).ToList();
                }
            }
            return new ManagementObjectCollection(all);
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> m_objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            m_objects = objects;
        }

        public int Count
        {
            get { return m_objects.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return m_objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementBaseObject
    {
        private readonly PropertyDataCollection m_properties = new PropertyDataCollection();

        /// <summary>Attributes of the element are string properties; child elements give string arrays.</summary>
        internal ManagementBaseObject(XmlElement element)
        {
            foreach (XmlAttribute a in element.Attributes)
            {
                m_properties.Add(a.Name, a.Value);
            }
            foreach (IGrouping<string, XmlElement> g in element.ChildNodes.OfType<XmlElement>().GroupBy(e => e.Name))
            {
                m_properties.Add(g.Key, g.Select(e => e.InnerText).ToArray());
            }
        }

        public PropertyDataCollection Properties
        {
            get { return m_properties; }
        }

        public object this[string propertyName]
        {
            get { return m_properties[propertyName].Value; }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(XmlElement element) : base(element)
        {
        }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public object Value { get; private set; }
    }

    public class PropertyDataCollection : IEnumerable
    {
        private readonly List<PropertyData> m_items = new List<PropertyData>();

        internal IEnumerable<string> Names
        {
            get { return m_items.Select(p => p.Name); }
        }

        /// <summary>A property that the class does not have throws, as WMI does ("Not found").</summary>
        public PropertyData this[string propertyName]
        {
            get
            {
                PropertyData p = m_items.FirstOrDefault(i => string.Equals(i.Name, propertyName, StringComparison.OrdinalIgnoreCase));
                if (p == null)
                {
                    throw new ManagementException("Not found");
                }
                return p;
            }
        }

        public int Count
        {
            get { return m_items.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return m_items.GetEnumerator();
        }

        internal void Add(string name, object value)
        {
            m_items.Add(new PropertyData(name, value));
        }

        internal void Complete(IEnumerable<string> names)
        {
            foreach (string name in names.Where(n => !Names.Contains(n, StringComparer.OrdinalIgnoreCase)).ToList())
            {
                Add(name, null);
            }
        }
    }
}
