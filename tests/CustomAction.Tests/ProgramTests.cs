/*
 * Each test gives CustomAction.exe one argument and then inspects what it left on disk: the
 * firewall stub's rules.txt, the mono certificate stores, the exported PFX, a Firefox profile read
 * back through certutil, the log and the mono registry files. xUnit makes a new instance per test,
 * so every test gets its own temporary home and its own snapshot of the machine-wide mono
 * certificates. Dispose then removes the certificates added to that shared store and the home. The
 * tests need mono, NSS certutil in /usr/bin and a Debug net48 build of CustomAction.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace CustomAction.Tests {
    // Runs CustomAction.exe under mono as the installer does, in a fresh HOME for each test.
    public class ProgramTests : IDisposable {
        /// <summary>
        /// Resolved from the test binaries' folder up to the repository root, so CustomAction must
        /// be built in Debug for net48 before the tests run.
        /// </summary>
        private static readonly string exePath = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../src/Source_Code/CustomAction/bin/Debug/net48/CustomAction.exe"));
        /// <summary>
        /// The machine-wide mono store lies outside the temporary home, so it is shared between
        /// tests and with the machine itself.
        /// </summary>
        private const string machineCerts = "/usr/share/.mono/certs";
        private static readonly string[] storeFolders = { "Trust", "TrustedPeople", "TrustedPublisher", "My", "AuthRoot", "CA" };

        private readonly string home = Directory.CreateTempSubdirectory("customaction").FullName;
        /// <summary>
        /// Taken before the test runs, so that Dispose can tell the files this test added from ones
        /// that were already there.
        /// </summary>
        private readonly HashSet<string> machineCertsBefore = MachineCertFiles();
        /// <summary>
        /// Matches the XDG_CONFIG_HOME that Run gives the child, so the program's application data
        /// folder is expected to land here.
        /// </summary>
        private string AppData => Path.Combine(home, ".config");
        private string InstallationFolder => Path.Combine(home, "TELVALIA Software", "Silent Print");
        private string RulesPath => Path.Combine(AppData, "NetFwTypeLib", "rules.txt");
        private string LogsFolder => Path.Combine(AppData, "Silent Print", "Logs");

        public void Dispose() {
            // The set difference deletes only certificate files that appeared during this test.
            foreach (var file in MachineCertFiles().Except(machineCertsBefore)) {
                File.Delete(file);
            }
            Directory.Delete(home, true);
        }

        private static HashSet<string> MachineCertFiles() {
            return Directory.Exists(machineCerts) ? Directory.GetFiles(machineCerts, "*.cer", SearchOption.AllDirectories).ToHashSet() : new HashSet<string>();
        }

        private static string Run(string fileName, string workingDirectory, string home, params string[] args) {
            // Only stdout is returned, which is what the Unknown and No Argument tests compare;
            // stderr is read and discarded.
            var startInfo = new ProcessStartInfo(fileName, args) { WorkingDirectory = workingDirectory, RedirectStandardOutput = true, RedirectStandardError = true };
            startInfo.Environment["HOME"] = home;
            startInfo.Environment["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
            using (var process = Process.Start(startInfo)) {
                string output = process.StandardOutput.ReadToEnd();
                process.StandardError.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        private string RunCustomAction(params string[] args) {
            // mono is the process started, so the exe path goes first, and the temporary home
            // serves as both working directory and HOME.
            return Run("mono", home, home, new[] { exePath }.Concat(args).ToArray());
        }

        // The 127.0.0.1 certificates of each of the twelve stores.
        private List<X509Certificate2>[] LocalhostCertificates() {
            // The twelve lists come in pairs, the machine folder and then the user folder of each
            // store, so index 0 is machine Trust and index 1 is user Trust; a missing folder
            // yields an empty list.
            return storeFolders.SelectMany(store => new[] { Path.Combine(machineCerts, store), Path.Combine(AppData, ".mono", "certs", store) })
                .Select(folder => (Directory.Exists(folder) ? Directory.GetFiles(folder, "*.cer") : new string[0])
                    .Select(X509CertificateLoader.LoadCertificateFromFile).Where(d => d.Subject == "CN=127.0.0.1").ToList())
                .ToArray();
        }

        private X509Certificate2 SingleInstalledCertificate() {
            var stores = LocalhostCertificates();
            // Each of the twelve lists must hold exactly one certificate, and all twelve must
            // share one thumbprint.
            Assert.All(stores, store => Assert.Single(store));
            var cert = stores[0][0];
            Assert.All(stores, store => Assert.Equal(cert.Thumbprint, store[0].Thumbprint));
            Assert.Equal("CN=127.0.0.1", cert.Issuer);
            Assert.Equal(DateTime.Now.Date, cert.NotBefore.Date);
            // Twenty years of 365 days, 7300 days in all.
            Assert.Equal(TimeSpan.FromDays(365 * 20), cert.NotAfter - cert.NotBefore);
            Assert.Equal(2048, cert.GetRSAPublicKey().KeySize);
            Assert.Equal("sha512RSA", cert.SignatureAlgorithm.FriendlyName);
            return cert;
        }

        private string[] Rules() {
            return File.Exists(RulesPath) ? File.ReadAllLines(RulesPath) : new string[0];
        }

        [Fact]
        public void AddOpensBothPortsAndInstallsTheCertificateEverywhere() {
            // Gives Add a certutil at cert/certutil.exe and an empty legacy dbm Firefox profile
            // (cert8.db) to import into; the certutil -L check below reads the certificate back.
            Directory.CreateDirectory(Path.Combine(InstallationFolder, "cert"));
            File.CreateSymbolicLink(Path.Combine(InstallationFolder, "cert", "certutil.exe"), "/usr/bin/certutil");
            Directory.CreateDirectory(Path.Combine(AppData, "Silent Print", "Custom Action"));
            string profile = Directory.CreateDirectory(Path.Combine(AppData, "Mozilla", "Firefox", "Profiles", "test.default")).FullName;
            Run("certutil", home, home, "-N", "-d", "dbm:" + profile, "--empty-password");
            Assert.True(File.Exists(Path.Combine(profile, "cert8.db")));

            RunCustomAction("Add");

            var rules = Rules().Select(line => line.Split('\t')).ToList();
            // Columns follow the stub's save order: 0 is Name, 5 is Protocol and 6 is LocalPorts;
            // protocol 6 is TCP.
            Assert.Equal(new[] { "SilentPrintTCPPort", "SilentPrintTCPPortSecure" }, rules.Select(d => d[0]));
            Assert.Equal(new[] { "2763", "2764" }, rules.Select(d => d[6]));
            Assert.All(rules, d => Assert.Equal("6", d[5]));
            var cert = SingleInstalledCertificate();
            // The exported PFX must carry the same certificate as the stores, together with its
            // private key.
            var pfx = X509CertificateLoader.LoadPkcs12FromFile(Path.Combine(AppData, "Silent Print", "Custom Action", "cert.pfx"), "CHANGE_ME_PFX_PASSWORD");
            Assert.Equal(cert.Thumbprint, pfx.Thumbprint);
            Assert.True(pfx.HasPrivateKey);
            Assert.Contains("Silent Print Certificate", Run("certutil", home, home, "-L", "-d", profile));
            // The PEM file used for the Firefox import must not remain afterwards.
            Assert.False(File.Exists(Path.Combine(InstallationFolder, "firefoxCert.pem")));
            Assert.Contains("args[0]==Add", File.ReadAllText(Path.Combine(LogsFolder, "CustomAction.log")));

            // A second Add must leave exactly the same two rules while replacing the certificate
            // in every store with a newly made one.
            RunCustomAction("Add");

            Assert.Equal(new[] { "SilentPrintTCPPort", "SilentPrintTCPPortSecure" }, Rules().Select(line => line.Split('\t')[0]));
            Assert.NotEqual(cert.Thumbprint, SingleInstalledCertificate().Thumbprint);
        }

        [Fact]
        public void RemoveUndoesAddAndKeepsOtherRules() {
            RunCustomAction("Add");
            Directory.CreateDirectory(InstallationFolder);
            // A foreign rule in the stub's eight tab-separated columns, which Remove must keep.
            File.AppendAllText(RulesPath, "OtherRule\tOther\t1\tTrue\tAll\t6\t80\t2\n");
            File.WriteAllText(Path.Combine(LogsFolder, "earlier.log"), "earlier");

            RunCustomAction("Remove");

            Assert.Equal(new[] { "OtherRule" }, Rules().Select(line => line.Split('\t')[0]));
            Assert.All(LocalhostCertificates(), store => Assert.Empty(store));
            Assert.False(File.Exists(Path.Combine(LogsFolder, "earlier.log")));
            // The Add run's entry must be gone, so Remove is expected to clear the old logs before
            // it writes its own entry.
            Assert.DoesNotContain("args[0]==Add", File.ReadAllText(Path.Combine(LogsFolder, "CustomAction.log")));
            Assert.False(Directory.Exists(InstallationFolder));
        }

        [Fact]
        public void AddCertInstallsTheCertificateWithoutFirewallRules() {
            // AddCert must install the certificate as Add does while leaving no firewall rule.
            RunCustomAction("AddCert");

            SingleInstalledCertificate();
            Assert.Empty(Rules());
        }

        [Fact]
        public void StartUpDeletesOnlyTheSilentPrintRunValue() {
            // Mono keeps each registry key as a folder with a values.xml file under
            // ~/.mono/registry, so this plants the Run key with two values.
            string runKey = Directory.CreateDirectory(Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "run")).FullName;
            File.WriteAllText(Path.Combine(runKey, "values.xml"), "<values>\n<value name=\"Other\"\ntype=\"string\">other.exe</value>\n<value name=\"SilentPrint\"\ntype=\"string\">SilentPrint.exe</value>\n</values>\n");

            // Even an unknown argument must print Unknown, delete the SilentPrint Run value, leave
            // the other value and create no application data.
            Assert.Equal("Unknown\n", RunCustomAction("Unknown"));

            string values = File.ReadAllText(Path.Combine(runKey, "values.xml"));
            Assert.DoesNotContain("SilentPrint", values);
            Assert.Contains("other.exe", values);
            Assert.False(Directory.Exists(AppData));
        }

        [Fact]
        public void NoArgumentChangesNothing() {
            // Unlike Unknown, this output has no newline, and afterwards the only entry allowed in
            // home is .mono.
            Assert.Equal("No Argument", RunCustomAction());

            Assert.All(Directory.GetFileSystemEntries(home), d => Assert.Equal(".mono", Path.GetFileName(d)));
        }
    }
}
