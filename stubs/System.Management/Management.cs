// A plain stand-in for Windows Management Instrumentation (WMI), which only Windows has and Mono's
// System.Management does not answer. It holds only the members that Licensing calls, and answers
// "SELECT ... FROM <class> ..." from the text file that the WMI_STANDIN environment variable names,
// one "<class>.<property>=<value>" a line: one object for a class that has lines, none otherwise.
using System.Collections;
using System.IO;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private Hashtable properties;

        internal ManagementBaseObject(Hashtable properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private ArrayList items;

        internal ManagementObjectCollection(ArrayList items)
        {
            this.items = items;
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }

    public class ManagementObjectSearcher
    {
        private string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        public ManagementObjectCollection Get()
        {
            string[] words = queryString.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string className = null;
            for (int i = 0; i + 1 < words.Length; i++)
            {
                if (string.Equals(words[i], "FROM", StringComparison.OrdinalIgnoreCase))
                {
                    className = words[i + 1];
                }
            }
            Hashtable properties = new Hashtable(StringComparer.OrdinalIgnoreCase);
            string path = Environment.GetEnvironmentVariable("WMI_STANDIN");
            if (className != null && path != null && File.Exists(path))
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    int equals = line.IndexOf('=');
                    int dot = equals < 0 ? -1 : line.LastIndexOf('.', equals);
                    if (dot > 0 && string.Equals(line.Substring(0, dot), className, StringComparison.OrdinalIgnoreCase))
                    {
                        properties[line.Substring(dot + 1, equals - dot - 1)] = line.Substring(equals + 1);
                    }
                }
            }
            ArrayList items = new ArrayList();
            if (properties.Count > 0)
            {
                items.Add(new ManagementBaseObject(properties));
            }
            return new ManagementObjectCollection(items);
        }
    }
}
