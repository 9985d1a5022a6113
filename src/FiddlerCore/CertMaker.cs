namespace Fiddler{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using Org.BouncyCastle.Asn1.X509;
    using Org.BouncyCastle.Crypto;
    using Org.BouncyCastle.Crypto.Generators;
    using Org.BouncyCastle.Crypto.Operators;
    using Org.BouncyCastle.Math;
    using Org.BouncyCastle.Pkcs;
    using Org.BouncyCastle.Security;
    using Org.BouncyCastle.X509;

    /// <summary>
    /// Makes the root certificate that signs a certificate for each decrypted host. The root and its key are kept in a
    /// PKCS#12 file in the user's application data, under a random password that only this user can unprotect; trusted means
    /// in the CurrentUser Root store.
    /// </summary>
    public static class CertMaker
    {
        private const string sRootCN = "DO_NOT_TRUST_FiddlerRoot";
        private static readonly string sRootFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FiddlerCore", sRootCN + ".pfx");
        private static readonly string sPasswordFile = Path.ChangeExtension(sRootFile, ".key");
        private static string m_sPassword;
        private static readonly Dictionary<string, X509Certificate2> dictHostCerts = new Dictionary<string, X509Certificate2>(StringComparer.OrdinalIgnoreCase);

        public static bool rootCertExists()
        {
            return File.Exists(sRootFile);
        }

        public static bool createRootCert()
        {
            var oGenerator = new RsaKeyPairGenerator();
            // The key pair is made once here and kept only in the root's file.
            oGenerator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            AsymmetricCipherKeyPair oKeys = oGenerator.GenerateKeyPair();
            // Must come before ToPkcs12: reading sPassword the first time writes the key file into
            // this same folder.
            Directory.CreateDirectory(Path.GetDirectoryName(sRootFile));
            File.WriteAllBytes(sRootFile, ToPkcs12(MakeCert(sRootCN, oKeys), oKeys.Private));
            return true;
        }

        public static bool rootCertIsTrusted()
        {
            if (!rootCertExists()) return false;
            using (X509Store oStore = OpenRootStore(OpenFlags.ReadOnly))
            {
                // Matched by thumbprint, so a different certificate with the same name does not
                // count as trusted.
                return oStore.Certificates.Find(X509FindType.FindByThumbprint, GetRootCertificate().Thumbprint, false).Count > 0;
            }
        }

        public static bool trustRootCert()
        {
            using (X509Store oStore = OpenRootStore(OpenFlags.ReadWrite)) oStore.Add(GetRootCertificate());
            return true;
        }

        /// <summary>Takes the root out of the Root store, and deletes it and every host certificate made from it</summary>
        public static bool removeFiddlerGeneratedCerts()
        {
            // The key file is left in place, so a root made later uses the same password.
            if (rootCertExists())
            {
                using (X509Store oStore = OpenRootStore(OpenFlags.ReadWrite)) oStore.Remove(GetRootCertificate());
                File.Delete(sRootFile);
            }
            // Cleared even when there was no root, so no host certificate signed by an old root is
            // handed out again.
            lock (dictHostCerts) dictHostCerts.Clear();
            return true;
        }

        /// <summary>The password of the root's file: made once, kept in sPasswordFile protected for this user, read once a run</summary>
        private static string sPassword
        {
            get
            {
                if (null != m_sPassword) return m_sPassword;
                // 32 random bytes become a 44-character Base64 password; only the same Windows
                // user can unprotect the file.
                if (!File.Exists(sPasswordFile)) File.WriteAllBytes(sPasswordFile, ProtectedData.Protect(SecureRandom.GetNextBytes(new SecureRandom(), 32), null, DataProtectionScope.CurrentUser));
                return m_sPassword = Convert.ToBase64String(ProtectedData.Unprotect(File.ReadAllBytes(sPasswordFile), null, DataProtectionScope.CurrentUser));
            }
        }

        /// <summary>The CurrentUser Root store, opened</summary>
        private static X509Store OpenRootStore(OpenFlags oFlags)
        {
            var oStore = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            oStore.Open(oFlags);
            return oStore;
        }

        /// <summary>The root's certificate, without its private key</summary>
        private static X509Certificate2 GetRootCertificate()
        {
            // Rebuilt from the encoded certificate alone, so the private key never reaches the
            // Root store.
            return new X509Certificate2(LoadRoot().GetCertificate(sRootCN).Certificate.GetEncoded());
        }

        /// <summary>The certificate, with its private key, for a host: signed by the root, made once and reused</summary>
        public static X509Certificate2 FindCert(string sHostname)
        {
            // The lock is held while a certificate is made, so two threads asking for the same
            // host make it once. Host names are matched case-insensitively.
            lock (dictHostCerts)
            {
                X509Certificate2 oCert;
                if (!dictHostCerts.TryGetValue(sHostname, out oCert))
                {
                    Pkcs12Store oRoot = LoadRoot();
                    var oKeys = new AsymmetricCipherKeyPair(oRoot.GetCertificate(sRootCN).Certificate.GetPublicKey(), oRoot.GetKey(sRootCN).Key);
                    // Exportable lets the private key be exported from the returned certificate.
                    dictHostCerts[sHostname] = oCert = new X509Certificate2(ToPkcs12(MakeCert(sHostname, oKeys), oKeys.Private), sPassword, X509KeyStorageFlags.Exportable);
                }
                return oCert;
            }
        }

        private static Pkcs12Store LoadRoot()
        {
            Pkcs12Store oStore = new Pkcs12StoreBuilder().Build();
            // Reads the file on every call; it throws if the root has not been created.
            using (FileStream oFile = File.OpenRead(sRootFile)) oStore.Load(oFile, sPassword.ToCharArray());
            return oStore;
        }

        /// <summary>The root (named sRootCN) signs itself; a host's certificate carries the root's public key and names the host</summary>
        private static Org.BouncyCastle.X509.X509Certificate MakeCert(string sCN, AsymmetricCipherKeyPair oRootKeys)
        {
            bool bRoot = sCN == sRootCN;
            var oIssuer = new X509Name("CN=" + sRootCN + ", O=DO_NOT_TRUST, OU=Created by FiddlerCore");
            var oGenerator = new X509V3CertificateGenerator();
            // The serial comes from the current time in ticks.
            oGenerator.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            oGenerator.SetIssuerDN(oIssuer);
            oGenerator.SetSubjectDN(bRoot ? oIssuer : new X509Name("CN=" + sCN + ", O=DO_NOT_TRUST, OU=Created by FiddlerCore"));
            // Dated a day back so a client whose clock runs up to a day behind still accepts it.
            oGenerator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            oGenerator.SetNotAfter(DateTime.UtcNow.AddYears(bRoot ? 10 : 1));
            oGenerator.SetPublicKey(oRootKeys.Public);
            // Critical; only the root is marked as a certificate authority.
            oGenerator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(bRoot));
            // Clients match the host against this DNS name.
            if (!bRoot) oGenerator.AddExtension(X509Extensions.SubjectAlternativeName, false, new GeneralNames(new GeneralName(GeneralName.DnsName, sCN)));
            return oGenerator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", oRootKeys.Private));
        }

        private static byte[] ToPkcs12(Org.BouncyCastle.X509.X509Certificate oCert, AsymmetricKeyParameter oKey)
        {
            Pkcs12Store oStore = new Pkcs12StoreBuilder().Build();
            // Every file, root or host, keeps its entry under the alias sRootCN, which LoadRoot
            // and FindCert read back.
            oStore.SetKeyEntry(sRootCN, new AsymmetricKeyEntry(oKey), new[] { new X509CertificateEntry(oCert) });
            var oBytes = new MemoryStream();
            oStore.Save(oBytes, sPassword.ToCharArray(), new SecureRandom());
            return oBytes.ToArray();
        }
    }
}
