// Stand-in for the Windows Firewall's COM interop (NetFwTypeLib), which only Windows has.
// The rules last from one run to the next in a plain text file, one rule a line:
// NetFwTypeLib/rules.txt under the application data folder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NetFwTypeLib {
    public enum NET_FW_ACTION_ {
        /// <summary>
        /// Only ALLOW is defined here; the real enum also has NET_FW_ACTION_BLOCK with value 0.
        /// </summary>
        NET_FW_ACTION_ALLOW = 1
    }

    /// <summary>
    /// Only these eight properties exist here, whereas the real INetFwRule also has others, such as
    /// Direction and ApplicationName.
    /// </summary>
    public interface INetFwRule {
        string Name { get; set; }
        string Description { get; set; }
        NET_FW_ACTION_ Action { get; set; }
        bool Enabled { get; set; }
        string InterfaceTypes { get; set; }
        int Protocol { get; set; }
        string LocalPorts { get; set; }
        int Profiles { get; set; }
    }

    public interface INetFwRules : IEnumerable {
        void Add(INetFwRule rule);
        void Remove(string name);
    }

    public interface INetFwPolicy2 {
        INetFwRules Rules { get; }
        int CurrentProfileTypes { get; }
    }

    public class NetFwRule : INetFwRule {
        public string Name { get; set; }
        public string Description { get; set; }
        public NET_FW_ACTION_ Action { get; set; }
        public bool Enabled { get; set; }
        public string InterfaceTypes { get; set; }
        public int Protocol { get; set; }
        public string LocalPorts { get; set; }
        public int Profiles { get; set; }
    }

    public class NetFwPolicy2 : INetFwPolicy2 {
        public INetFwRules Rules { get; } = new NetFwRules();

        // The private profile.
        public int CurrentProfileTypes => 2;
    }

    class NetFwRules : INetFwRules {
        private static readonly string rulesPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NetFwTypeLib", "rules.txt");
        private readonly List<INetFwRule> rules = new List<INetFwRule>();

        public NetFwRules() {
            if (File.Exists(rulesPath)) {
                foreach (var line in File.ReadAllLines(rulesPath)) {
                    var fields = line.Split('\t');
                    rules.Add(new NetFwRule {
                        Name = fields[0], Description = fields[1], Action = (NET_FW_ACTION_)int.Parse(fields[2]), Enabled = bool.Parse(fields[3]),
                        InterfaceTypes = fields[4], Protocol = int.Parse(fields[5]), LocalPorts = fields[6], Profiles = int.Parse(fields[7])
                    });
                }
            }
        }

        public void Add(INetFwRule rule) {
            rules.Add(rule);
            Save();
        }

        public void Remove(string name) {
            rules.RemoveAll(d => d.Name == name);
            Save();
        }

        // Enumerates a copy, so that rules may be removed while enumerating.
        public IEnumerator GetEnumerator() {
            return rules.ToList().GetEnumerator();
        }

        private void Save() {
            Directory.CreateDirectory(Path.GetDirectoryName(rulesPath));
            File.WriteAllLines(rulesPath, rules.Select(d => string.Join("\t", d.Name, d.Description, (int)d.Action, d.Enabled, d.InterfaceTypes, d.Protocol, d.LocalPorts, d.Profiles)));
        }
    }
}
