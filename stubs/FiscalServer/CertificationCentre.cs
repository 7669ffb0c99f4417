// Stand-in of the certification centre (ЦСК) that issues the cashiers' keys and certificates and
// the fiscal server's own key. Keys and signatures are ECDSA P-256 (see stubs/CSPLibNET).
//
// Usage:
//   CertificationCentre.IssueCashier(caFolder, certFolder, password, port, edrpou, orgName, "Петренко Олена Іванівна", drfo)
//     writes <drfo>_<key id>.cer (DER certificate) and <drfo>_<key id>.dat (PKCS#12 key container protected by
//     password, the kind Crypto.Init / Crypto.KeyCheck read) into certFolder and returns the .cer path.
//     The certificate names http://127.0.0.1:<port>/tsp as its time-stamping service.
//   CertificationCentre.IssueServer(caFolder, password, out key, out cert): the server's key container (PKCS#8,
//     protected by password) and certificate; sign tickets with CSP.SignData(data, key, pass, cert) and time stamps
//     with CSP.DecryptKey(key, pass) + the certificate (it carries the critical time-stamping usage RFC 3161 asks for).
// The centre's own key and certificate are made on first use in caFolder (ca-key.p8, ca-cert.der).
using System;
using System.IO;
using System.Linq;
using System.Text;
using CSPLibNET;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace FiscalServer
{
    public static class CertificationCentre
    {
        const string CaPass = "ca";
        const int SignUsage = KeyUsage.DigitalSignature | KeyUsage.NonRepudiation;
        static readonly object Lock = new object();
        static readonly SecureRandom Random = new SecureRandom();

        /// <summary>Сертифікат касира платника (ЄДРПОУ або ДРФО) і його контейнер ключа (.dat, PKCS#12 з паролем).</summary>
        public static string IssueCashier(string caFolder, string certFolder, string password, int port,
            string edrpou, string orgName, string fullName, string drfo)
        {
            var names = fullName.Split(' ', 2);
            var info = new UARequestInfo { keyUsage = SignUsage };
            info.subject.commonName = fullName;
            info.subject.surname = names[0];
            info.subject.givenName = names.Length > 1 ? names[1] : "";
            info.subject.title = "Касир";
            info.subject.organizationName = string.IsNullOrEmpty(orgName) ? fullName : orgName;
            info.subject.serialNumber = "TINUA-" + drfo;
            info.subject.DRFO = drfo;
            info.subject.EDRPOU = edrpou ?? "";
            var pass = Encoding.UTF8.GetBytes(password);
            var block = CSP.CreateSimpleCertRequest(info, 0, pass);
            var cert = Issue(caFolder, new Pkcs10CertificationRequest(block.request), $"http://127.0.0.1:{port}/tsp", false);

            Directory.CreateDirectory(certFolder);
            var store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry(Codec.toHexString(CSP.KeyId(cert.GetPublicKey())), new AsymmetricKeyEntry(CSP.DecryptKey(block.cont, pass)),
                new[] { new X509CertificateEntry(cert), new X509CertificateEntry(Ca(caFolder, out _)) });
            var ms = new MemoryStream();
            store.Save(ms, password.ToCharArray(), Random);
            var name = Path.Combine(certFolder, drfo + "_" + CSP.GetCertificateInfo(cert.GetEncoded()).subjectKeyIdentifier[..8]);
            File.WriteAllBytes(name + ".dat", ms.ToArray());
            File.WriteAllBytes(name + ".cer", cert.GetEncoded());
            return name + ".cer";
        }

        /// <summary>Ключ сервера (контейнер PKCS#8 з паролем) і сертифікат для підпису квитанцій і міток часу.</summary>
        public static void IssueServer(string caFolder, string password, out byte[] key, out byte[] cert)
        {
            var info = new UARequestInfo { keyUsage = SignUsage };
            info.subject.commonName = info.subject.organizationName = "Фіскальний сервер";
            var pass = Encoding.UTF8.GetBytes(password);
            var block = CSP.CreateSimpleCertRequest(info, 0, pass);
            key = block.cont;
            cert = Issue(caFolder, new Pkcs10CertificationRequest(block.request), null, true).GetEncoded();
        }

        /// <summary>Сертифікат за запитом PKCS#10: ім'я і розширення із запиту, підпис ЦСК.</summary>
        static X509Certificate Issue(string caFolder, Pkcs10CertificationRequest req, string tspUrl, bool timeStamping)
        {
            if (!req.Verify())
                throw new CryptoLibException(8, "Request signature is invalid");
            var ca = Ca(caFolder, out var caKey);
            var gen = Generator(ca.SubjectDN, req.GetCertificationRequestInfo().Subject, req.GetPublicKey());
            var asked = req.GetRequestedExtensions();
            foreach (var oid in asked.ExtensionOids)
                gen.AddExtension(oid, asked.GetExtension(oid).IsCritical, asked.GetExtension(oid).GetParsedValue());
            gen.AddExtension(X509Extensions.AuthorityKeyIdentifier, false, new AuthorityKeyIdentifier(CSP.KeyId(ca.GetPublicKey())));
            gen.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(false));
            if (tspUrl != null)
                gen.AddExtension(X509Extensions.SubjectInfoAccess, false, new DerSequence(
                    new AccessDescription(new DerObjectIdentifier("1.3.6.1.5.5.7.48.3"), new GeneralName(GeneralName.UniformResourceIdentifier, tspUrl))));
            if (timeStamping)
                gen.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeID.id_kp_timeStamping));
            return gen.Generate(new Asn1SignatureFactory("SHA256WITHECDSA", caKey, Random));
        }

        /// <summary>Сертифікат і ключ ЦСК; створюються при першому зверненні в caFolder.</summary>
        static X509Certificate Ca(string caFolder, out AsymmetricKeyParameter key)
        {
            lock (Lock)
            {
                string cer = Path.Combine(caFolder, "ca-cert.der"), dat = Path.Combine(caFolder, "ca-key.p8");
                var pass = Encoding.UTF8.GetBytes(CaPass);
                if (!File.Exists(cer))
                {
                    var info = new UARequestInfo { keyUsage = KeyUsage.KeyCertSign | KeyUsage.CrlSign };
                    info.subject.organizationName = info.subject.commonName = "Центр сертифікації ключів (стенд)";
                    info.subject.serialNumber = "UA-00000000-0001";
                    var block = CSP.CreateSimpleCertRequest(info, 0, pass);
                    var req = new Pkcs10CertificationRequest(block.request);
                    var self = CSP.SubjectName(info.subject);
                    var gen = Generator(self, self, req.GetPublicKey());
                    gen.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true));
                    gen.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(info.keyUsage));
                    gen.AddExtension(X509Extensions.SubjectKeyIdentifier, false, new SubjectKeyIdentifier(CSP.KeyId(req.GetPublicKey())));
                    Directory.CreateDirectory(caFolder);
                    File.WriteAllBytes(dat, block.cont);
                    File.WriteAllBytes(cer, gen.Generate(new Asn1SignatureFactory("SHA256WITHECDSA", CSP.DecryptKey(block.cont, pass), Random)).GetEncoded());
                }
                key = CSP.DecryptKey(File.ReadAllBytes(dat), pass);
                return new X509CertificateParser().ReadCertificate(File.ReadAllBytes(cer));
            }
        }

        static X509V3CertificateGenerator Generator(X509Name issuer, X509Name subject, AsymmetricKeyParameter pub)
        {
            var gen = new X509V3CertificateGenerator();
            gen.SetSerialNumber(new BigInteger(64, Random).Add(BigInteger.One));
            gen.SetIssuerDN(issuer);
            gen.SetSubjectDN(subject);
            gen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            gen.SetNotAfter(DateTime.UtcNow.AddYears(2));
            gen.SetPublicKey(pub);
            return gen;
        }
    }
}
