using System;
using System.Management;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CERTENROLLLib;

namespace CustomAction {
    class Program {
        /// <summary>
        /// The first argument selects the mode and is matched case-sensitively: "Add", "Remove" or
        /// "AddCert". Any other value is echoed and does nothing else.
        /// </summary>
        static void Main(string[] args) {
            try {
                // Runs on every invocation, even with no arguments, so the per-user startup entry
                // is always dropped. A failure here is logged and does not stop the mode handling
                // below.
                Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
                if (rk != null && rk.GetValue("SilentPrint") != null) {
                    rk.DeleteValue("SilentPrint");
                }
            } catch (Exception ex) {
                Logger.Log(ex);
            }
            try {
                if (args != null && args.Count() > 0) {
                    // Start - Set the firewall TCP port
                    Console.WriteLine(args[0]);

                    if (args[0] == "Add") {
                        NetFwTypeLib.INetFwPolicy2 firewallPolicy = new NetFwTypeLib.NetFwPolicy2();

                        // Protocol 6 is TCP. Looking up by name and protocol first means running
                        // "Add" again does not create duplicate rules.
                        var firewallRule = firewallPolicy.Rules.Cast<NetFwTypeLib.INetFwRule>().FirstOrDefault(d => d.Name == "SilentPrintTCPPort" && d.Protocol == 6);

                        if (firewallRule == null) {
                            NetFwTypeLib.INetFwRule inboundRule = new NetFwTypeLib.NetFwRule();
                            inboundRule.Action = NetFwTypeLib.NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
                            inboundRule.Description = $"Silent Print TCP Port for normal connection";
                            inboundRule.Enabled = true;
                            inboundRule.InterfaceTypes = "All";
                            inboundRule.Name = $"SilentPrintTCPPort";
                            inboundRule.Protocol = 6;
                            inboundRule.LocalPorts = $"2763";
                            // Only the firewall profiles active at install time get the rule. A
                            // profile that becomes active later is not covered.
                            inboundRule.Profiles = firewallPolicy.CurrentProfileTypes;
                            firewallPolicy.Rules.Add(inboundRule);
                        }


                        firewallRule = firewallPolicy.Rules.Cast<NetFwTypeLib.INetFwRule>().FirstOrDefault(d => d.Name == "SilentPrintTCPPortSecure" && d.Protocol == 6);
                        if (firewallRule == null) {
                            NetFwTypeLib.INetFwRule inboundRule = new NetFwTypeLib.NetFwRule();
                            inboundRule.Action = NetFwTypeLib.NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
                            inboundRule.Description = $"Silent Print TCP Port for Secure connection";
                            inboundRule.Enabled = true;
                            inboundRule.InterfaceTypes = "All";
                            inboundRule.Name = $"SilentPrintTCPPortSecure";
                            inboundRule.Protocol = 6;
                            // Port 2764 carries the secure connection and 2763 the plain one. Both
                            // rules must stay named with the "SilentPrint" prefix so that "Remove"
                            // finds them.
                            inboundRule.LocalPorts = $"2764";
                            inboundRule.Profiles = firewallPolicy.CurrentProfileTypes;
                            firewallPolicy.Rules.Add(inboundRule);
                        }

                        // End - Set the firewall TCP port

                        addCert();
                        Logger.Log($"Sam : args[0]==Add - Add certificate method call");

                    } else if (args[0] == "Remove") {
                        // Start - Remove firewall entry
                        NetFwTypeLib.INetFwPolicy2 firewallPolicy = new NetFwTypeLib.NetFwPolicy2();

                        // Substring match, so this catches both rules above and any other TCP rule
                        // whose name contains "SilentPrint".
                        var firewallRules = firewallPolicy.Rules.Cast<NetFwTypeLib.INetFwRule>().Where(d => d.Name.Contains("SilentPrint") && d.Protocol == 6);

                        if (firewallRules != null && firewallRules.Count() > 0) {
                            foreach (var item in firewallRules) {
                                firewallPolicy.Rules.Remove(item.Name);
                            }
                        }
                        // End - Remove firewall entry

                        removeInstalationDirectory();
                        // Certificates are removed after the firewall rules and directory. A
                        // failure in any step is logged inside that step, so the later steps still
                        // run.
                        RemoveOldCert();
                        ClearLogs();
                        Logger.Log($"Sam : args[0]==Remove - Remove certificate method call");
                    } else if (args[0] == "AddCert") {
                        addCert();

                        Logger.Log($"Sam : args[0]==AddCert - AddCert certificate method call");
                    }
                } else {
                    Console.Write("No Argument");
                }
            } catch (Exception ex) {
                Logger.Log(ex);
            }
        }

        /// <summary>
        /// The delete is not recursive. It only succeeds on an empty directory; otherwise the
        /// exception is logged and the directory stays.
        /// </summary>
        private static void removeInstalationDirectory() {
            try {
                // ProgramFiles(x86) directory
                string installationDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "TELVALIA Software", "Silent Print");

                if (Directory.Exists(installationDirectory)) {
                    Directory.Delete(installationDirectory);
                }
            } catch (Exception ex) {
                Logger.Log(ex);
            }
        }

        /// <summary>
        /// Order matters here. Old certificates are purged, a new one is created only if none
        /// remains, and then the one found in the machine Root store is pushed to browser profiles.
        /// </summary>
        private static void addCert() {
            try {
                // The certificate is self-signed, so its issuer is CN=127.0.0.1. The purge
                // therefore also removes earlier copies, and the lookup below normally finds
                // nothing, so a fresh certificate is issued on each call.
                RemoveOldCert();

                var existingCertificate = GetCertificate();
                if (existingCertificate == null) {
                    X509Certificate2 cert;
                    if (GetOSName().Contains("Windows 7")) {
                        // 365 * 20 = 7300 days, counted from midnight today. Leap days are not
                        // added, so expiry falls a few days before the same calendar date 20 years
                        // on.
                        cert = CreateSelfSignedCertificateWin7("127.0.0.1", new TimeSpan(365 * 20, 0, 0, 0));
                    } else {
                        cert = CreateSelfSignedCertificate("127.0.0.1", new TimeSpan(365 * 20, 0, 0, 0));
                    }
                    AddCertToStore(cert);

                    // Expoer and store the certificate
                    try {
                        var pfx = cert.Export(X509ContentType.Pfx, "CHANGE_ME_PFX_PASSWORD");
                        // Any failure here is swallowed, including a missing "Custom Action"
                        // folder, because WriteAllBytes does not create directories.
                        string certFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Silent Print/Custom Action", "cert.pfx");
                        File.WriteAllBytes(certFilePath, pfx);
                    } catch {
                    }
                }
                fireFoxAdd();
            } catch (Exception ex) {
                Logger.Log(ex);
            }
        }

        private static void fireFoxAdd() {
            try {
                // Reads the certificate back from the machine Root store instead of taking it as a
                // parameter. This lets it also serve the case where an existing certificate was
                // kept.
                var existingCertificate = GetCertificate();
                if (existingCertificate != null) {
                    ExportToPEM(existingCertificate);
                    AddCertToFirefox();
                } else {
                    Logger.Log($"Sam : sslCertificate firefoxCert.pem certificate not found :");
                }
            } catch (Exception ex) {
                Logger.Log(ex);
            }
        }

        private static void ExportToPEM(X509Certificate cert) {
            try {
                StringBuilder builder = new StringBuilder();
                builder.AppendLine("-----BEGIN CERTIFICATE-----");
                // Exports only the public DER certificate, with no private key. The Base64 is
                // wrapped into lines as PEM expects.
                builder.AppendLine(Convert.ToBase64String(cert.Export(X509ContentType.Cert), Base64FormattingOptions.InsertLineBreaks));
                builder.AppendLine("-----END CERTIFICATE-----");

                string installationPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "TELVALIA Software", "Silent Print");
                // The PEM is written only when the install directory exists. The success log line
                // below is written either way.
                if (Directory.Exists(installationPath)) {
                    string pemPath = Path.Combine(installationPath, "firefoxCert.pem");
                    File.WriteAllText(pemPath, builder.ToString());
                }
                Logger.Log($"Sam : Created firefoxCert.pem certificate to path :{installationPath}");
            } catch (Exception ex) {
                Logger.Log($"Sam : error to create firefoxCert.pem certificate :" + ex.Message);
            }
        }

        private static void AddCertToFirefox() {
            try {
                string installationPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "TELVALIA Software", "Silent Print");
                string certUtilPath = Path.Combine(installationPath, "cert", "certutil.exe");
                string firefoxCertPath = Path.Combine(installationPath, "firefoxCert.pem");
                string FIREFOX_PROFILES_DIR = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Mozilla", "Firefox", "Profiles");
                // All four paths must exist. Otherwise nothing is done and the PEM file is left in
                // place.
                if (Directory.Exists(installationPath) && File.Exists(firefoxCertPath) && Directory.Exists(FIREFOX_PROFILES_DIR) && File.Exists(certUtilPath)) {
                    string[] profiles = Directory.GetDirectories(FIREFOX_PROFILES_DIR);
                    foreach (var profile in profiles) {
                        // Only profiles holding a cert8.db are updated. Profiles with other
                        // database files are skipped.
                        if (File.Exists(Path.Combine(profile, "cert8.db"))) {
                            Process cmd1 = new Process();
                            cmd1.StartInfo.FileName = certUtilPath;
                            // Deleting by nickname first keeps the add below from clashing with a
                            // certificate left by a previous install. A non-zero exit code is not
                            // checked.
                            cmd1.StartInfo.Arguments = string.Format("-D -n \"Silent Print Certificate\" -d \"{0}\"", profile);
                            cmd1.StartInfo.Verb = "runas";
                            cmd1.StartInfo.UseShellExecute = false;
                            cmd1.StartInfo.CreateNoWindow = true;
                            cmd1.Start();
                            cmd1.WaitForExit();

                            Process cmd2 = new Process();
                            cmd2.StartInfo.FileName = certUtilPath;
                            // The trust string "TCu,," marks it as a trusted CA for SSL and client
                            // auth, with no email or code-signing trust.
                            cmd2.StartInfo.Arguments = string.Format("-A -n \"Silent Print Certificate\" -t TCu,, -a -i \"{0}\" -d \"{1}\"", firefoxCertPath, profile);
                            cmd2.StartInfo.Verb = "runas";
                            cmd2.StartInfo.UseShellExecute = false;
                            cmd2.StartInfo.CreateNoWindow = true;
                            cmd2.Start();
                            cmd2.WaitForExit();
                        }
                    }

                    Thread.Sleep(1000);
                    // The PEM is deleted only after every profile has been processed, because each
                    // certutil -A call reads it.
                    System.IO.File.Delete(firefoxCertPath);
                }
            } catch (Exception ex) {
                Logger.Log(ex);
            }
        }

        private static X509Certificate2 GetCertificate() {
            //Create X509Store object from Root certificates of the local machine.
            X509Store x509Store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);

            x509Store.Open(OpenFlags.ReadOnly);

            //Select only those certificates which Subject name is 127.0.0.1
            X509Certificate2Collection x509Certificate2Collection = x509Store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, "CN=" + "127.0.0.1", false);

            X509Certificate2 x509Certificate2 = null;

            //Select only first certificate
            if (x509Certificate2Collection.Count > 0)
                x509Certificate2 = x509Certificate2Collection[0];

            x509Store.Close();
            return x509Certificate2;
        }

        /// <summary>
        /// Removes certificates issued by either name from the same twelve stores that
        /// AddCertToStore fills. Both lists must be kept in step, or a copy survives uninstall.
        /// </summary>
        private static void RemoveOldCert() {
            try {

                Action<X509Store> RemoveCertAction = (x509Store) => {
                    x509Store.Open(OpenFlags.ReadWrite);

                    X509Certificate2Collection certCollection = x509Store.Certificates.Find(X509FindType.FindByIssuerDistinguishedName, "CN=Alex-TelvaliaSoftware Root CA", false);
                    // Matching is on issuer, not subject, so any certificate signed by these names
                    // is removed too.
                    X509Certificate2Collection certCollection1 = x509Store.Certificates.Find(X509FindType.FindByIssuerDistinguishedName, "CN=" + "127.0.0.1", false);
                    certCollection.AddRange(certCollection1);
                    var enumerator = certCollection.GetEnumerator();
                    while (enumerator.MoveNext()) {
                        x509Store.Remove(enumerator.Current);
                    }

                    x509Store.Close();

                };
                X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                if (store != null) {
                    RemoveCertAction(store);
                }
                store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                if (store != null) {
                    RemoveCertAction(store);
                }
                store = new X509Store(StoreName.TrustedPeople, StoreLocation.LocalMachine);
                if (store != null) {
                    RemoveCertAction(store);
                }
                store = new X509Store(StoreName.TrustedPublisher, StoreLocation.LocalMachine);
                if (store != null) {
                    RemoveCertAction(store);
                }
                store = new X509Store(StoreName.AuthRoot, StoreLocation.LocalMachine);
                if (store != null) {
                    RemoveCertAction(store);
                }
                store = new X509Store(StoreName.CertificateAuthority, StoreLocation.LocalMachine);
                if (store != null) {
                    RemoveCertAction(store);
                }

                // Remove from CurrentUser
                store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
                if (store != null) {
                    RemoveCertAction(store);
                }
                store = new X509Store(StoreName.TrustedPeople, StoreLocation.CurrentUser);
                if (store != null) {
                    RemoveCertAction(store);
                }
                store = new X509Store(StoreName.TrustedPublisher, StoreLocation.CurrentUser);
                if (store != null) {
                    RemoveCertAction(store);
                }
                store = new X509Store(StoreName.AuthRoot, StoreLocation.CurrentUser);
                if (store != null) {
                    RemoveCertAction(store);
                }
                store = new X509Store(StoreName.CertificateAuthority, StoreLocation.CurrentUser);
                if (store != null) {
                    RemoveCertAction(store);
                }
                store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                if (store != null) {
                    RemoveCertAction(store);
                }
            } catch (Exception ex) {
                Logger.Log(ex);
            }
        }

        /// <summary>
        /// Recursive delete of the per-user log folder. It is called only on "Remove".
        /// </summary>
        private static void ClearLogs() {
            try {
                if (Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), $"Silent Print/Logs"))) {
                    Directory.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), $"Silent Print/Logs"), true);
                }
            } catch (Exception ex) {
                Logger.Log(ex);
            }
        }

        private static void AddCertToStore(X509Certificate2 cert) {
            X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);

            X509Certificate2Collection certCollection = store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, "CN=" + "127.0.0.1", false);
            if (certCollection.Count <= 0)
                store.Add(cert);

            store.Close();


            X509Store store1 = new X509Store(StoreName.TrustedPeople, StoreLocation.LocalMachine);
            store1.Open(OpenFlags.ReadWrite);

            X509Certificate2Collection certCollection1 = store1.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, "CN=" + "127.0.0.1", false);
            if (certCollection1.Count <= 0)
                store1.Add(cert);

            store1.Close();

            X509Store store2 = new X509Store(StoreName.TrustedPublisher, StoreLocation.LocalMachine);
            store2.Open(OpenFlags.ReadWrite);

            X509Certificate2Collection certCollection2 = store2.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, "CN=" + "127.0.0.1", false);
            if (certCollection2.Count <= 0)
                store2.Add(cert);

            store2.Close();

            // Add to CurrentUser
            X509Store store3 = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            // Windows asks the user to confirm an addition to the current user's Root store, so
            // this step can block on a dialog.
            store3.Open(OpenFlags.ReadWrite);

            X509Certificate2Collection certCollection3 = store3.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, "CN=" + "127.0.0.1", false);
            if (certCollection3.Count <= 0)
                store3.Add(cert);

            store3.Close();

            X509Store store4 = new X509Store(StoreName.TrustedPeople, StoreLocation.CurrentUser);
            store4.Open(OpenFlags.ReadWrite);

            X509Certificate2Collection certCollection4 = store4.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, "CN=" + "127.0.0.1", false);
            if (certCollection4.Count <= 0)
                store4.Add(cert);

            store4.Close();

            X509Store store5 = new X509Store(StoreName.TrustedPublisher, StoreLocation.CurrentUser);
            store5.Open(OpenFlags.ReadWrite);

            X509Certificate2Collection certCollection5 = store5.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, "CN=" + "127.0.0.1", false);
            if (certCollection5.Count <= 0)
                store5.Add(cert);

            store5.Close();
            X509Store store6 = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store6.Open(OpenFlags.ReadWrite);

            X509Certificate2Collection certCollection6 = store6.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, "CN=" + "127.0.0.1", false);
            if (certCollection6.Count <= 0)
                store6.Add(cert);

            store6.Close();

            X509Store store7 = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store7.Open(OpenFlags.ReadWrite);

            X509Certificate2Collection certCollection7 = store7.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, "CN=" + "127.0.0.1", false);
            if (certCollection7.Count <= 0)
                store7.Add(cert);

            store7.Close();



            X509Store store8 = new X509Store(StoreName.AuthRoot, StoreLocation.LocalMachine);
            store8.Open(OpenFlags.ReadWrite);

            X509Certificate2Collection certCollection8 = store8.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, "CN=" + "127.0.0.1", false);
            if (certCollection8.Count <= 0)
                store8.Add(cert);

            store8.Close();

            X509Store store9 = new X509Store(StoreName.AuthRoot, StoreLocation.CurrentUser);
            store9.Open(OpenFlags.ReadWrite);

            X509Certificate2Collection certCollection9 = store9.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, "CN=" + "127.0.0.1", false);
            if (certCollection9.Count <= 0)
                store9.Add(cert);

            store9.Close();

            X509Store store10 = new X509Store(StoreName.CertificateAuthority, StoreLocation.LocalMachine);
            store10.Open(OpenFlags.ReadWrite);

            X509Certificate2Collection certCollection10 = store10.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, "CN=" + "127.0.0.1", false);
            if (certCollection10.Count <= 0)
                store10.Add(cert);

            store10.Close();

            X509Store store11 = new X509Store(StoreName.CertificateAuthority, StoreLocation.CurrentUser);
            store11.Open(OpenFlags.ReadWrite);

            X509Certificate2Collection certCollection11 = store11.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, "CN=" + "127.0.0.1", false);
            if (certCollection11.Count <= 0)
                store11.Add(cert);

            store11.Close();
        }

        /// <summary>
        /// Builds a 2048-bit RSA key in the machine key store and a certificate signed with SHA-512
        /// whose subject and issuer are both CN=subjectName. It returns the certificate with its
        /// private key.
        /// </summary>
        public static X509Certificate2 CreateSelfSignedCertificate(string subjectName, TimeSpan expirationLength)    {
            var dn = new CX500DistinguishedName();
            dn.Encode("CN=" + subjectName, X500NameFlags.XCN_CERT_NAME_STR_NONE);

            var key = new CX509PrivateKey();
            key.ProviderName = "Microsoft Strong Cryptographic Provider";
            key.Length = 2048;
            key.KeySpec = X509KeySpec.XCN_AT_KEYEXCHANGE;
            key.KeyUsage = X509PrivateKeyUsageFlags.XCN_NCRYPT_ALLOW_DECRYPT_FLAG | X509PrivateKeyUsageFlags.XCN_NCRYPT_ALLOW_KEY_AGREEMENT_FLAG;
            key.MachineContext = true;
            // Plaintext export must be allowed, or CreatePFX below and the later Pfx export in
            // addCert fail.
            key.ExportPolicy = X509PrivateKeyExportFlags.XCN_NCRYPT_ALLOW_PLAINTEXT_EXPORT_FLAG;
            key.Create();

            var hashobj = new CObjectId();
            hashobj.InitializeFromAlgorithmName(ObjectIdGroupId.XCN_CRYPT_HASH_ALG_OID_GROUP_ID,ObjectIdPublicKeyFlags. XCN_CRYPT_OID_INFO_PUBKEY_ANY, AlgorithmFlags.AlgorithmFlagsNone, "SHA512");

            var cert = new CX509CertificateRequestCertificate();
            cert.InitializeFromPrivateKey(X509CertificateEnrollmentContext.ContextMachine, key, "");
            cert.Subject = dn;
            cert.Issuer = dn;
            cert.NotBefore = DateTime.Now.Date;
            cert.NotAfter = cert.NotBefore + expirationLength;
            cert.HashAlgorithm = hashobj;
            cert.Encode();

            var enrollment = new CX509Enrollment();
            enrollment.InitializeFromRequest(cert);
            enrollment.CertificateFriendlyName = subjectName;
            string csr = enrollment.CreateRequest(EncodingType.XCN_CRYPT_STRING_BASE64);
            // AllowUntrustedCertificate is required because a self-signed certificate has no
            // trusted chain. Installing it also places it in the machine personal store.
            enrollment.InstallResponse(InstallResponseRestrictionFlags.AllowUntrustedCertificate, csr, EncodingType.XCN_CRYPT_STRING_BASE64, "");
            string pfx = enrollment.CreatePFX("", PFXExportOptions.PFXExportChainWithRoot, EncodingType.XCN_CRYPT_STRING_BASE64);
            // The PFX password is empty, matching CreatePFX above. MachineKeySet with
            // PersistKeySet keeps the private key in the machine container after this object is
            // released.
            return new X509Certificate2(Convert.FromBase64String(pfx), "", X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
        }

        /// <summary>
        /// Same certificate as CreateSelfSignedCertificate. Only the key and the request object are
        /// created through their COM ProgIDs.
        /// </summary>
        public static X509Certificate2 CreateSelfSignedCertificateWin7(string subjectName, TimeSpan expirationLength) {
            var dn = new CX500DistinguishedName();
            dn.Encode("CN=" + subjectName, X500NameFlags.XCN_CERT_NAME_STR_NONE);


            var key = Activator.CreateInstance(Type.GetTypeFromProgID("X509Enrollment.CX509PrivateKey")) as IX509PrivateKey;
            key.ProviderName = "Microsoft Strong Cryptographic Provider";
            key.Length = 2048;
            key.KeySpec = X509KeySpec.XCN_AT_KEYEXCHANGE;
            key.KeyUsage = X509PrivateKeyUsageFlags.XCN_NCRYPT_ALLOW_DECRYPT_FLAG | X509PrivateKeyUsageFlags.XCN_NCRYPT_ALLOW_KEY_AGREEMENT_FLAG;
            key.MachineContext = true;
            key.ExportPolicy = X509PrivateKeyExportFlags.XCN_NCRYPT_ALLOW_PLAINTEXT_EXPORT_FLAG;
            key.Create();

            var hashobj = new CObjectId();
            hashobj.InitializeFromAlgorithmName(ObjectIdGroupId.XCN_CRYPT_HASH_ALG_OID_GROUP_ID,
            ObjectIdPublicKeyFlags.XCN_CRYPT_OID_INFO_PUBKEY_ANY, AlgorithmFlags.AlgorithmFlagsNone, "SHA512");

            var cert = Activator.CreateInstance(Type.GetTypeFromProgID("X509Enrollment.CX509CertificateRequestCertificate")) as IX509CertificateRequestCertificate;
            cert.InitializeFromPrivateKey(X509CertificateEnrollmentContext.ContextMachine, key, "");
            cert.Subject = dn;
            cert.Issuer = dn;
            cert.NotBefore = DateTime.Now.Date;
            cert.NotAfter = cert.NotBefore + expirationLength;
            cert.HashAlgorithm = hashobj;
            cert.Encode();

            var enrollment = new CX509Enrollment();
            enrollment.InitializeFromRequest(cert);
            enrollment.CertificateFriendlyName = subjectName;
            string csr = enrollment.CreateRequest(EncodingType.XCN_CRYPT_STRING_BASE64);
            enrollment.InstallResponse(InstallResponseRestrictionFlags.AllowUntrustedCertificate, csr, EncodingType.XCN_CRYPT_STRING_BASE64, "");
            string pfx = enrollment.CreatePFX("", PFXExportOptions.PFXExportChainWithRoot, EncodingType.XCN_CRYPT_STRING_BASE64);
            return new X509Certificate2(Convert.FromBase64String(pfx), "", X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
        }

        internal static string GetOSName() {
            ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem");
            object obj = (from x in managementObjectSearcher.Get().Cast<ManagementObject>()
                          select x.GetPropertyValue("Caption")).FirstOrDefault();
            // Returns "Unknown" when WMI yields no caption, which sends addCert down the
            // non-Windows 7 path.
            return obj != null ? obj.ToString() : "Unknown";
        }

    }
}
