// Stand-in for WMI (System.Management), which only Windows has: it answers the one query
// CustomAction makes, the Caption of Win32_OperatingSystem, with the name of the running system.
using System;
using System.Collections;
using System.Collections.Generic;

namespace System.Management {
    public class ManagementObjectSearcher {
        private readonly string queryString;

        public ManagementObjectSearcher(string queryString) {
            this.queryString = queryString;
        }

        public ManagementObjectCollection Get() {
            var objects = new List<ManagementObject>();
            // Any other query, including one with a WHERE clause after this FROM, gives an empty
            // collection here, whereas WMI would run it.
            if (queryString.EndsWith("FROM Win32_OperatingSystem", StringComparison.OrdinalIgnoreCase)) {
                objects.Add(new ManagementObject(new Dictionary<string, object> { { "Caption", Environment.OSVersion.VersionString } }));
            }
            return new ManagementObjectCollection(objects);
        }
    }

    public class ManagementObjectCollection : IEnumerable {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects) {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator() {
            return objects.GetEnumerator();
        }
    }

    public class ManagementObject {
        private readonly Dictionary<string, object> properties;

        internal ManagementObject(Dictionary<string, object> properties) {
            this.properties = properties;
        }

        public object GetPropertyValue(string propertyName) {
            return properties[propertyName];
        }
    }
}
