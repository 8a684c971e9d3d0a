using System;
using System.IO;
using System.Linq;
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
using Syteto.Pat;

namespace SolteBex
{
    /// <summary>
    /// This computer's own certificate, which the proxy answers with for the names it bridges. The
    /// engine accepts it by the hash of its key, so it is self-signed and made once.
    /// </summary>
    internal static class LocalIdentity
    {
        public static X509Certificate2 Load(string folder)
        {
            string file = Path.Combine(folder, "local.pfx");
            if (!File.Exists(file))
            {
                Directory.CreateDirectory(folder);
                File.WriteAllBytes(file, Make());
            }
            return new X509Certificate2(File.ReadAllBytes(file), "", X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable);
        }

        /// <summary>An RSA key and a ten-year certificate naming every ending known now, as a PKCS#12 file.</summary>
        private static byte[] Make()
        {
            var random = new SecureRandom();
            var keyGenerator = new RsaKeyPairGenerator();
            keyGenerator.Init(new KeyGenerationParameters(random, 2048));
            AsymmetricCipherKeyPair pair = keyGenerator.GenerateKeyPair();

            var name = new X509Name("CN=SolteBex on this computer");
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(new BigInteger(64, random));
            generator.SetIssuerDN(name);
            generator.SetSubjectDN(name);
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(10));
            generator.SetPublicKey(pair.Public);
            generator.AddExtension(X509Extensions.SubjectAlternativeName, false,
                new GeneralNames(PatNames.Endings().Select(e => new GeneralName(GeneralName.DnsName, "*." + e)).ToArray()));
            var cert = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", pair.Private, random));

            var store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry("local", new AsymmetricKeyEntry(pair.Private), new[] { new X509CertificateEntry(cert) });
            using (var mem = new MemoryStream())
            {
                store.Save(mem, new char[0], random);
                return mem.ToArray();
            }
        }

        /// <summary>Base64 of the SHA-256 of the certificate's SubjectPublicKeyInfo.</summary>
        public static string KeyHash(X509Certificate2 cert)
        {
            byte[] spki = new X509CertificateParser().ReadCertificate(cert.RawData).CertificateStructure.SubjectPublicKeyInfo.GetDerEncoded();
            using (var sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(spki));
        }
    }
}
