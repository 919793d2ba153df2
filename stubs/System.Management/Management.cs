// Stand-in for the framework's System.Management: WMI is a Windows host, and Mono's assembly throws
// NotImplementedException. It answers only the two queries that GalneLor.Licensing makes, from this machine:
// each processor's identifying fields in /proc/cpuinfo, and the machine id for the serial number of drive c.
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementClass
    {
        private readonly string path;

        public ManagementClass(string path)
        {
            this.path = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            if (!path.Equals("win32_processor", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("This stand-in has no instances of " + path);
            List<ManagementObject> processors = new List<ManagementObject>();
            // Each block here is one logical processor, so a multi-core machine yields several
            // objects, where WMI gives one Win32_Processor per socket; the ID is these four fields
            // joined by dashes, not the framework's 16 hex digits.
            foreach (string block in File.ReadAllText("/proc/cpuinfo").Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                List<string> id = new List<string>();
                foreach (string line in block.Split('\n'))
                {
                    string[] field = line.Split(new[] { ':' }, 2);
                    if (field.Length == 2 && Array.IndexOf(new[] { "vendor_id", "cpu family", "model", "stepping" }, field[0].Trim()) >= 0)
                        id.Add(field[1].Trim());
                }
                ManagementObject processor = new ManagementObject(path);
                processor.Properties.Values["processorID"] = string.Join("-", id);
                processors.Add(processor);
            }
            return new ManagementObjectCollection(processors);
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }
    }

    public class ManagementObject
    {
        private readonly string path;
        private readonly PropertyDataCollection properties = new PropertyDataCollection();

        public ManagementObject(string path)
        {
            this.path = path;
        }

        public PropertyDataCollection Properties { get { return properties; } }

        public object this[string propertyName] { get { return properties[propertyName].Value; } }

        public void Get()
        {
            if (!path.Equals("win32_logicaldisk.deviceid=\"c:\"", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("This stand-in does not answer " + path);
            properties.Values["VolumeSerialNumber"] = File.ReadAllText("/etc/machine-id").Trim().Substring(0, 8).ToUpperInvariant();
        }
    }

    public class PropertyDataCollection
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A missing property throws KeyNotFoundException here, where the framework throws
        /// ManagementException.
        /// </summary>
        public PropertyData this[string propertyName] { get { return new PropertyData(Values[propertyName]); } }
    }

    public class PropertyData
    {
        internal PropertyData(object value)
        {
            Value = value;
        }

        public object Value { get; private set; }
    }
}
