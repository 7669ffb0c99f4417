using System;
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CSPLibNET;
using FiscalServer;
using Xunit;

namespace FiscalServer.Tests
{
    public class FiscalServerTests : IDisposable
    {
        const string Pass = "1234";
        readonly string dir = Directory.CreateTempSubdirectory().FullName;
        readonly Server.Running server;
        readonly HttpClient http;
        readonly byte[] key, cert;

        public FiscalServerTests()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            var data = Path.Combine(dir, "fs.json");
            server = Server.Start(port, data);
            var cer = new Fiscal(data).IssueCashier(dir, Pass, port);
            cert = File.ReadAllBytes(cer);
            key = CSP.PfxGetFile(File.ReadAllBytes(Path.ChangeExtension(cer, ".dat")), Encoding.UTF8.GetBytes(Pass), 2, 0);
            http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/fs/") };
        }

        public void Dispose()
        {
            http.Dispose();
            server.Dispose();
            Directory.Delete(dir, true);
        }

        byte[] Sign(byte[] data) => CSP.SignData(data, key, Encoding.UTF8.GetBytes(Pass), cert);

        HttpResponseMessage Post(string path, byte[] body) => http.PostAsync(path, new ByteArrayContent(body)).Result;

        static string Head(long num) =>
            $"<UID>{Guid.NewGuid()}</UID><TIN>34554362</TIN><ORDERNUM>{num}</ORDERNUM><CASHDESKNUM>1</CASHDESKNUM><CASHREGISTERNUM>4000000001</CASHREGISTERNUM>";

        /// <summary>Підписаний чек у windows-1251, як його пише застосунок; sum - для продажу (оплата готівкою) і службових документів.</summary>
        byte[] Doc(long num, int type, int sub = 0, decimal sum = 0, string head = "")
        {
            var s = sum.ToString("F2", CultureInfo.InvariantCulture);
            var xml = $"<?xml version=\"1.0\" encoding=\"windows-1251\"?><CHECK><CHECKHEAD><DOCTYPE>{type}</DOCTYPE><DOCSUBTYPE>{sub}</DOCSUBTYPE>{Head(num)}{head}</CHECKHEAD>" +
                (type != 0 ? "" : $"<CHECKTOTAL><SUM>{s}</SUM></CHECKTOTAL><CHECKPAY><ROW ROWNUM=\"1\"><PAYFORMCD>0</PAYFORMCD><PAYFORMNM>ГОТІВКА</PAYFORMNM><SUM>{s}</SUM></ROW></CHECKPAY>" +
                $"<CHECKTAX><ROW ROWNUM=\"1\"><TYPE>0</TYPE><NAME>ПДВ</NAME><LETTER>А</LETTER><PRC>20.00</PRC><TURNOVER>{s}</TURNOVER><SUM>{sum / 6:F2}</SUM></ROW></CHECKTAX>") + "</CHECK>";
            return Sign(Encoding.GetEncoding(1251).GetBytes(xml));
        }

        HttpResponseMessage Check(long num, int type, int sub = 0, decimal sum = 0) => Post("doc", Doc(num, type, sub, sum));

        JsonElement Cmd(string command) => JsonDocument.Parse(Post("cmd", Sign(Encoding.UTF8.GetBytes(
            $"{{\"Command\":\"{command}\",\"NumFiscal\":\"4000000001\"}}"))).Content.ReadAsStringAsync().Result).RootElement;

        HttpResponseMessage ZRep(long num) => Post("doc", Sign(Encoding.GetEncoding(1251).GetBytes(
            $"<?xml version=\"1.0\" encoding=\"windows-1251\"?><ZREP><ZREPHEAD>{Head(num)}</ZREPHEAD><ZREPBODY><SERVICEINPUT>0.00</SERVICEINPUT><SERVICEOUTPUT>0.00</SERVICEOUTPUT></ZREPBODY></ZREP>")));

        static string Code(HttpResponseMessage r) => r.Headers.TryGetValues("X-ErrorCode", out var v) ? v.First() : null;

        [Fact]
        public void OpenShiftTwiceIsRefused()
        {
            var first = Check(1, 100);
            Assert.Equal(HttpStatusCode.OK, first.StatusCode);
            var ticket = Encoding.GetEncoding(1251).GetString(CSP.GetSignedDataContent(first.Content.ReadAsByteArrayAsync().Result));
            Assert.Contains("<ORDERNUM>1</ORDERNUM>", ticket);
            var second = Check(2, 100);
            Assert.Equal(HttpStatusCode.BadRequest, second.StatusCode);
            Assert.Equal("4", Code(second));
        }

        [Fact]
        public void WrongLocalNumberIsRefused()
        {
            Assert.Equal(HttpStatusCode.OK, Check(1, 100).StatusCode);
            Assert.Equal("7", Code(Check(3, 0, 0, 10)));
        }

        [Fact]
        public void SecondZRepIsRefused()
        {
            Assert.Equal(HttpStatusCode.OK, Check(1, 100).StatusCode);
            Assert.Equal(HttpStatusCode.OK, ZRep(2).StatusCode);
            Assert.Equal("8", Code(ZRep(3)));
        }

        [Fact]
        public void LastShiftTotalsSumTheShiftByKind()
        {
            Check(1, 100);
            Check(2, 0, 0, 10);
            Check(3, 0, 0, 5.5m);
            Check(4, 0, 1, 4);
            Check(5, 0, 2, 100);
            Check(6, 0, 4, 30);
            var t = Cmd("LastShiftTotals").GetProperty("totals");
            Assert.Equal(15.5m, t.GetProperty("real").GetProperty("sum").GetDecimal());
            Assert.Equal(2, t.GetProperty("real").GetProperty("orderscount").GetInt32());
            Assert.Equal(15.5m, t.GetProperty("real").GetProperty("payform")[0].GetProperty("sum").GetDecimal());
            Assert.Equal(4m, t.GetProperty("ret").GetProperty("sum").GetDecimal());
            Assert.Equal(100m, t.GetProperty("serviceinput").GetDecimal());
            Assert.Equal(30m, t.GetProperty("serviceoutput").GetDecimal());
        }

        /// <summary>Пакет офлайн-сеансу 102, продаж, 103 після відкриття зміни; badHash / badNum псують PREVDOCHASH / номер у сеансі документа з цим номером.</summary>
        byte[] Package(long badHash = 0, long badNum = 0)
        {
            var state = Cmd("TransactionsRegistrarState");
            long sid = state.GetProperty("offlinesessionid").GetInt64(), seed = state.GetProperty("offlineseed").GetInt64();
            var pkg = new MemoryStream();
            string prev = "";
            foreach (var (num, type) in new[] { (2L, 102), (3L, 0), (4L, 103) })
            {
                prev = num == badHash ? "00" : prev;
                var ctl = BinaryPrimitives.ReadUInt32LittleEndian(SHA256.HashData(Encoding.UTF8.GetBytes($"{seed},,,{num},4000000001,{prev}"))) % 9999 + 1;
                var doc = Doc(num, type, 0, 7, $"<ORDERTAXNUM>{sid}.{(num == badNum ? num : num - 1)}.{ctl}</ORDERTAXNUM><OFFLINE>true</OFFLINE><PREVDOCHASH>{prev}</PREVDOCHASH>");
                pkg.Write(BitConverter.GetBytes(doc.Length));
                pkg.Write(doc);
                prev = Convert.ToHexString(SHA256.HashData(doc)).ToLowerInvariant();
            }
            return pkg.ToArray();
        }

        [Fact]
        public void OfflinePackageIsRegisteredInChainAndOpensNewSession()
        {
            Check(1, 100);
            var state = Cmd("TransactionsRegistrarState");
            long sid = state.GetProperty("offlinesessionid").GetInt64();
            var r = Post("pck", Package());
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
            Assert.NotEqual(sid, Cmd("TransactionsRegistrarState").GetProperty("offlinesessionid").GetInt64());
            Assert.Equal(7m, Cmd("LastShiftTotals").GetProperty("totals").GetProperty("real").GetProperty("sum").GetDecimal());
        }

        [Fact]
        public void OfflinePackageWithBrokenChainIsRefusedWhole()
        {
            Check(1, 100);
            Assert.Equal("10", Code(Post("pck", Package(badHash: 4))));
            Assert.Equal("10", Code(Post("pck", Package(badNum: 3))));
            Assert.Equal(2, Cmd("TransactionsRegistrarState").GetProperty("nextlocalnum").GetInt64());
        }
    }
}
