using System;
using System.IO;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace jalrobex.signing.tests
{
    /// <summary>
    /// Readers and cards of the a.sign client stand-in, in a fresh folder for each test, and the
    /// client's settings file.
    /// </summary>
    public class Cards : IDisposable
    {
        public const string ConfigFile = "/etc/atrust/asignclient/config";
        private readonly string folder = Path.Combine(Path.GetTempPath(), "asignp11-" + Guid.NewGuid().ToString("N"));

        public Cards()
        {
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("ASIGNP11_READERS", folder);
            File.Delete(ConfigFile);
        }

        public void Reader(string name)
        {
            Directory.CreateDirectory(Path.Combine(folder, name));
        }

        /// <summary>
        /// Puts a new card with its own P-256 key and a certificate with this serial number into
        /// the reader, replacing any card there.
        /// </summary>
        public X509Certificate PutCard(string reader, long serial)
        {
            Reader(reader);
            var generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
            var pair = generator.GenerateKeyPair();
            var certificate = new X509V3CertificateGenerator();
            var name = new X509Name("CN=card " + serial);
            certificate.SetSerialNumber(BigInteger.ValueOf(serial));
            certificate.SetIssuerDN(name);
            certificate.SetSubjectDN(name);
            certificate.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            certificate.SetNotAfter(DateTime.UtcNow.AddYears(1));
            certificate.SetPublicKey(pair.Public);
            var cert = certificate.Generate(new Asn1SignatureFactory("SHA256WITHECDSA", pair.Private));
            using (var writer = new StreamWriter(Path.Combine(folder, reader, "key.pem")))
            {
                new PemWriter(writer).WriteObject(pair.Private);
            }
            File.WriteAllBytes(Path.Combine(folder, reader, "cert.der"), cert.GetEncoded());
            return cert;
        }

        /// <summary>
        /// Spoils the key of the card in the reader, so the card still shows its certificate but
        /// cannot sign.
        /// </summary>
        public void BreakKey(string reader)
        {
            File.WriteAllText(Path.Combine(folder, reader, "key.pem"), "no key");
        }

        public void FixReaderInClientSettings(string reader)
        {
            File.WriteAllText(ConfigFile, "<asignclient><a_sign_Client><Reader0><ReaderName>" + reader + "</ReaderName></Reader0></a_sign_Client></asignclient>");
        }

        /// <summary>
        /// Checks a raw r‖s signature against the certificate's key, outside the unit.
        /// </summary>
        public static bool SignedBy(X509Certificate cert, byte[] data, byte[] signature)
        {
            if (signature == null || signature.Length != 64)
            {
                return false;
            }
            var digest = new Sha256Digest();
            var hash = new byte[32];
            digest.BlockUpdate(data, 0, data.Length);
            digest.DoFinal(hash, 0);
            var verifier = new ECDsaSigner();
            verifier.Init(false, (ECPublicKeyParameters)cert.GetPublicKey());
            return verifier.VerifySignature(hash, new BigInteger(1, signature, 0, 32), new BigInteger(1, signature, 32, 32));
        }

        public static byte[] Der(byte[] signature)
        {
            return new DerSequence(new DerInteger(new BigInteger(1, signature, 0, 32)), new DerInteger(new BigInteger(1, signature, 32, 32))).GetDerEncoded();
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
            File.Delete(ConfigFile);
        }
    }
}
