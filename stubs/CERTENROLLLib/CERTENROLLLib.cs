// Replacement for CertEnroll (CERTENROLLLib), Windows' certificate-enrolment COM library:
// it makes the self-signed certificate and its PKCS#12 with BouncyCastle.
using System;
using System.IO;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace CERTENROLLLib {
    public enum X500NameFlags { XCN_CERT_NAME_STR_NONE }
    public enum X509KeySpec { XCN_AT_KEYEXCHANGE }
    [Flags]
    public enum X509PrivateKeyUsageFlags { XCN_NCRYPT_ALLOW_DECRYPT_FLAG = 1, XCN_NCRYPT_ALLOW_KEY_AGREEMENT_FLAG = 2 }
    public enum X509PrivateKeyExportFlags { XCN_NCRYPT_ALLOW_PLAINTEXT_EXPORT_FLAG }
    public enum ObjectIdGroupId { XCN_CRYPT_HASH_ALG_OID_GROUP_ID }
    public enum ObjectIdPublicKeyFlags { XCN_CRYPT_OID_INFO_PUBKEY_ANY }
    public enum AlgorithmFlags { AlgorithmFlagsNone }
    public enum X509CertificateEnrollmentContext { ContextMachine }
    public enum EncodingType { XCN_CRYPT_STRING_BASE64 }
    public enum InstallResponseRestrictionFlags { AllowUntrustedCertificate }
    public enum PFXExportOptions { PFXExportChainWithRoot }

    public class CX500DistinguishedName {
        internal string Name;

        public void Encode(string strName, X500NameFlags flags) {
            Name = strName;
        }
    }

    public interface IX509PrivateKey {
        string ProviderName { get; set; }
        int Length { get; set; }
        X509KeySpec KeySpec { get; set; }
        X509PrivateKeyUsageFlags KeyUsage { get; set; }
        bool MachineContext { get; set; }
        X509PrivateKeyExportFlags ExportPolicy { get; set; }
        void Create();
    }

    public class CX509PrivateKey : IX509PrivateKey {
        public string ProviderName { get; set; }
        public int Length { get; set; }
        public X509KeySpec KeySpec { get; set; }
        public X509PrivateKeyUsageFlags KeyUsage { get; set; }
        public bool MachineContext { get; set; }
        public X509PrivateKeyExportFlags ExportPolicy { get; set; }
        internal AsymmetricCipherKeyPair KeyPair;

        public void Create() {
            var generator = new RsaKeyPairGenerator();
            // Only Length is used here, and the key pair stays in memory; the real CertEnroll
            // Create makes the key through the named provider and stores it there, honouring
            // KeySpec, KeyUsage, MachineContext and ExportPolicy.
            generator.Init(new KeyGenerationParameters(new SecureRandom(), Length));
            KeyPair = generator.GenerateKeyPair();
        }
    }

    public class CObjectId {
        internal string AlgorithmName;

        public void InitializeFromAlgorithmName(ObjectIdGroupId groupId, ObjectIdPublicKeyFlags keyFlags, AlgorithmFlags algFlags, string strAlgorithmName) {
            AlgorithmName = strAlgorithmName;
        }
    }

    public interface IX509CertificateRequestCertificate {
        CX500DistinguishedName Subject { get; set; }
        CX500DistinguishedName Issuer { get; set; }
        DateTime NotBefore { get; set; }
        DateTime NotAfter { get; set; }
        CObjectId HashAlgorithm { get; set; }
        void InitializeFromPrivateKey(X509CertificateEnrollmentContext context, IX509PrivateKey pPrivateKey, string strTemplateName);
        void Encode();
    }

    public class CX509CertificateRequestCertificate : IX509CertificateRequestCertificate {
        public CX500DistinguishedName Subject { get; set; }
        public CX500DistinguishedName Issuer { get; set; }
        public DateTime NotBefore { get; set; }
        public DateTime NotAfter { get; set; }
        public CObjectId HashAlgorithm { get; set; }
        internal CX509PrivateKey PrivateKey;
        internal X509Certificate Certificate;

        public void InitializeFromPrivateKey(X509CertificateEnrollmentContext context, IX509PrivateKey pPrivateKey, string strTemplateName) {
            PrivateKey = (CX509PrivateKey)pPrivateKey;
        }

        public void Encode() {
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(new BigInteger(128, new SecureRandom()).Add(BigInteger.One));
            generator.SetSubjectDN(new X509Name(Subject.Name));
            generator.SetIssuerDN(new X509Name(Issuer.Name));
            generator.SetNotBefore(NotBefore);
            generator.SetNotAfter(NotAfter);
            generator.SetPublicKey(PrivateKey.KeyPair.Public);
            Certificate = generator.Generate(new Asn1SignatureFactory(HashAlgorithm.AlgorithmName + "WITHRSA", PrivateKey.KeyPair.Private));
        }
    }

    public class CX509Enrollment {
        private CX509CertificateRequestCertificate request;
        private X509Certificate certificate;

        public string CertificateFriendlyName { get; set; }

        public void InitializeFromRequest(IX509CertificateRequestCertificate pRequest) {
            request = (CX509CertificateRequestCertificate)pRequest;
        }

        public string CreateRequest(EncodingType encoding) {
            return Convert.ToBase64String(request.Certificate.GetEncoded());
        }

        public void InstallResponse(InstallResponseRestrictionFlags restrictions, string strResponse, EncodingType encoding, string strPassword) {
            // This only parses and keeps the Base64 certificate, ignoring restrictions and
            // password; the real InstallResponse installs the certificate into the Windows
            // certificate store and links it to its private key.
            certificate = new X509CertificateParser().ReadCertificate(Convert.FromBase64String(strResponse));
        }

        public string CreatePFX(string strPassword, PFXExportOptions exportOptions, EncodingType encoding) {
            var store = new Pkcs12StoreBuilder().Build();
            // Ignores exportOptions and encoding and always returns Base64; the PFX holds just
            // this certificate and its key.
            store.SetKeyEntry(CertificateFriendlyName, new AsymmetricKeyEntry(request.PrivateKey.KeyPair.Private), new[] { new X509CertificateEntry(certificate) });
            using (var stream = new MemoryStream()) {
                store.Save(stream, strPassword.ToCharArray(), new SecureRandom());
                return Convert.ToBase64String(stream.ToArray());
            }
        }
    }
}
