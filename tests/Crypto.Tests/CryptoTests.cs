/*
 * Tests signing and envelope parsing with a real cashier key. The CashierKey fixture is built once
 * for the class: it sets up a temporary platform folder, starts a local fiscal server on a free
 * port to answer time-stamp requests, issues a cashier certificate and key container into the cert
 * folder, and loads the keys with Crypto.Init. Core.Crypto is static and shared, so each test
 * begins by opening the key with the right password, and the password-change test restores it
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Core;
using Core.Tests;
using CryptoIO;
using CSPLibNET;
using FiscalServer;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Cms;
using Xunit;

namespace Crypto.Tests
{
    /// <summary>
    /// A cert folder with a cashier certificate and key container from the certification centre,
    /// and the fiscal server stand-in answering time-stamp requests.
    /// </summary>
    public sealed class CashierKey : IDisposable
    {
        public readonly IDisposable Server;
        public readonly string Tsp;

        public CashierKey()
        {
            // Registers the code-page provider so that windows-1251 text can be encoded and
            // decoded on .NET Core.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            string dir = TestPlatform.NewFolder();
            Config.PlatformInfo = new TestPlatform(dir);
            // The listener only finds a free port; it is stopped again so the fiscal server can
            // bind that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Server = FiscalServer.Server.Start(port, Path.Combine(dir, "fiscalserver.json"));
            Tsp = $"http://127.0.0.1:{port}/tsp";
            // The port is written into the certificate, which is why its time-stamp address
            // matches Tsp.
            CertificationCentre.IssueCashier(dir, Config.PlatformInfo.CertFolder, "Секрет1", port, "34554362", "ТОВ \"Світанок\"", "Петренко Олена Іванівна", "3012345678");
            // Keys are read only after the certificate files exist in the cert folder.
            Core.Crypto.Init(null);
        }

        /// <summary>
        /// Stops the server once, after every test in the class has run.
        /// </summary>
        public void Dispose() => Server.Dispose();
    }

    public class CryptoTests : IClassFixture<CashierKey>
    {
        private readonly CashierKey key;

        public CryptoTests(CashierKey key) { this.key = key; }

        [Fact]
        public void KeyCheck_WrongPasswordThenRightOne()
        {
            // The password check is case-sensitive, and a failed check leaves Cert null.
            Assert.Equal(KeyItem.CheckResult.ERR_TUACERTIFICATECHECK_INCORRECTPASS, Core.Crypto.KeyCheck("секрет1"));
            Assert.Null(Core.Crypto.Cert);

            Assert.Equal(KeyItem.CheckResult.OK, Core.Crypto.KeyCheck("Секрет1"));
            Assert.Equal("3012345678", Core.Crypto.Cert.DRFO);
            Assert.Equal("34554362", Core.Crypto.Cert.EDRPOU);
            Assert.Equal(key.Tsp, Core.Crypto.Cert.AccessTimeStamping);
        }

        [Fact]
        public void SignP7S_1251_ParsesBackWithSignerAndTimeStamp()
        {
            Assert.Equal(KeyItem.CheckResult.OK, Core.Crypto.KeyCheck("Секрет1"));
            string xml = "<?xml version=\"1.0\" encoding=\"windows-1251\"?><CHECK><NAME>Хліб житній</NAME></CHECK>";

            // The result is base64 text. Passing true asks for a time stamp from the certificate's
            // server, and the token is looked for below.
            byte[] signed = Convert.FromBase64String(Core.Crypto.SignP7S_1251(xml, true));
            // ParseP7S returns the embedded certificates and the signed content.
            Core.Crypto.ParseP7S(signed, out List<byte[]> certs, out byte[] data);

            // The content is kept as 1251 bytes, so the Cyrillic text decodes back unchanged.
            Assert.Equal(xml, Encoding.GetEncoding(1251).GetString(data));
            Assert.Equal(Core.Crypto.Cert.CertBuf, Assert.Single(certs));
            var signer = new CmsSignedData(signed).GetSignerInfos().GetSigners().Single();
            // The time stamp travels as an unsigned attribute of the single signer.
            Assert.NotNull(signer.UnsignedAttributes?[PkcsObjectIdentifiers.IdAASignatureTimeStampToken]);
        }

        [Fact]
        public void ParseP7S_TamperedContentFails()
        {
            Assert.Equal(KeyItem.CheckResult.OK, Core.Crypto.KeyCheck("Секрет1"));
            byte[] signed = Convert.FromBase64String(Core.Crypto.SignP7S_1251("<CHECK><SUM>10.00</SUM></CHECK>", false));
            byte[] sum = Encoding.ASCII.GetBytes("10.00");
            // Finds the first place where the bytes "10.00" occur, that is the signed content
            // inside the DER data; turning its '1' into '9' makes the content "90.00", which no
            // longer matches the signature.
            int at = Enumerable.Range(0, signed.Length).First(i => signed.AsSpan(i).StartsWith(sum));
            signed[at] = (byte)'9';

            Assert.Throws<CryptoLibException>(() => Core.Crypto.ParseP7S(signed, out _, out _));
        }

        [Fact]
        public void SignP7S_1251_CopyOfKeyStampsAtItsOwnServer()
        {
            Assert.Equal(KeyItem.CheckResult.OK, Core.Crypto.KeyCheck("Секрет1"));
            // A copy of the key item that carries the password must still sign and reach the
            // time-stamp address from its certificate.
            Core.Crypto.Cert = new KeyItem(Core.Crypto.Cert) { Pass = "Секрет1" };

            byte[] signed = Convert.FromBase64String(Core.Crypto.SignP7S_1251("<CHECK/>", true));

            var signer = new CmsSignedData(signed).GetSignerInfos().GetSigners().Single();
            Assert.NotNull(signer.UnsignedAttributes?[PkcsObjectIdentifiers.IdAASignatureTimeStampToken]);
        }

        [Fact]
        public void SignUA1_NoSigningKeyOpensWithThePassword_GivesEmpty()
        {
            Assert.Equal(KeyItem.CheckResult.OK, Core.Crypto.KeyCheck("Секрет1"));
            Core.Crypto.Init(null); // keys read again, none linked to its container yet

            // With no key linked, SignUA1 returns an empty string instead of throwing.
            Assert.Equal(string.Empty, Core.Crypto.SignUA1("<CHECK/>"));
        }

        [Fact]
        public void ChangePass_SigningGoesOnWithTheNewPassword()
        {
            Assert.Equal(KeyItem.CheckResult.OK, Core.Crypto.KeyCheck("Секрет1"));
            Assert.True(Core.Crypto.ChangePass("Секрет1", "Секрет2"));
            try
            {
                Assert.NotEmpty(Core.Crypto.SignP7S_1251("<CHECK/>", false));
            }
            finally
            {
                // Restoring the old password in finally keeps the other tests, which open the key
                // with it, working even if signing fails.
                Core.Crypto.ChangePass("Секрет2", "Секрет1");
            }
        }

        [Fact]
        public void Parse_KeptTimeStampBlockParsesAgain()
        {
            // cert and ts are arbitrary bytes; only their lengths matter to the layout.
            byte[] data = Encoding.UTF8.GetBytes("<CHECK/>"), hash = CSP.HashBlockData(data, null), cert = { 1, 2 }, ts = { 3, 4, 5 };
            var ms = new MemoryStream();
            using (var w = new EnvelopeOutputStream(ms))
            {
                w.Write(Envelope.QLB_STAMP);
                // The total length counts the zero int (4), the library version (1), the hash size
                // byte (1), the hash, and a 4-byte size before each of cert, ts and data. With 2,
                // 3 and 8 bytes that comes to 31 plus the hash length.
                w.WriteIntValue(4 + 1 + 1 + hash.Length + 4 + cert.Length + 4 + ts.Length + 4 + data.Length);
                w.WriteIntValue(0);
                w.Write(Envelope.CSP_LIB_VER);
                w.WriteBufByteSize(hash);
                w.WriteBufIntSize(cert);
                w.WriteBufIntSize(ts);
                w.WriteBufIntSize(data);
            }

            // With the third flag set the parser returns bytes that, parsed again with every flag
            // off, yield the original data.
            byte[] kept = new EnvelopeParser(null, null).Parse(ms.ToArray(), false, true, false, false, null);

            Assert.Equal(data, new EnvelopeParser(null, null).Parse(kept, false, false, false, false, null));
        }

        [Fact]
        public void Parse_TransportableBlockKeptAsItCame()
        {
            byte[] block = new TransportableBlock(Encoding.ASCII.GetBytes("FILENAME=check.xml\r\n\0"), Encoding.UTF8.GetBytes("<CHECK/>")).Encode();

            // With the fourth flag set a transportable block is returned byte for byte as it was
            // given.
            Assert.Equal(block, new EnvelopeParser(null, null).Parse(block, false, false, true, false, null));
        }
    }
}
