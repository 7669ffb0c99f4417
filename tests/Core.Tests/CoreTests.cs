/*
 * Runs Core against throwaway folders and a small loopback HTTP server. It covers config save and
 * reload, the local store across a reopen, chunked and multi-command server exchanges, Set-Cookie
 * parsing, geocoder address parsing through a proxy, and the JSON ignore attribute. Config,
 * LocalStore and the platform are static and shared, so parallel test runs are turned off and each
 * test that needs Config calls Init first. Online switches the shared TestPlatform to networked
 * mode and points ServerURL at a Serve address.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Core;
using Core.Common;
using Core.DataIO;
using Core.ServerIO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Core.Tests
{
    /// <summary>
    /// A minimal storeable document. Item wraps the object with its own id, and JSON.Ignore keeps
    /// that computed property out of the serialized text.
    /// </summary>
    public class Doc : IStoreable
    {
        public long idData;
        public string Text;

        [JSON.Ignore]
        public StoreItem Item => new StoreItem { data = this, ID = idData, RTYPE = StoreType.POSTerminalMessagePostXMLBody };
    }

    public class CoreTests
    {
        /// <summary>
        /// With MainThread null, TestPlatform runs main-thread work inline, so the completion
        /// callback has already set done by the time init returns.
        /// </summary>
        private static string Init()
        {
            string dir = TestPlatform.NewFolder();
            bool done = false;
            Config.init(new TestPlatform(dir), null, () => done = true);
            Assert.True(done);
            return dir;
        }

        /// <summary>
        /// An answer with errorCode 0 whose data.msgdata is 1; the chunked test reads that 1 back
        /// as a long.
        /// </summary>
        private const string Answer = "{\"errorCode\":\"0\",\"data\":{\"msgdata\":1,\"msg\":{\"errcode\":\"0\"}}}";

        /// <summary>
        /// Answers the given number of HTTP requests on 127.0.0.1 with the given head and body;
        /// returns the server's address.
        /// </summary>
        private static string Serve(int requests, string head, string body)
        {
            // Port 0 lets the system choose a free port, which is read back into the returned URL.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new Thread(() =>
            {
                // Exactly the given number of connections is served, one at a time, and then the
                // listener is stopped; an extra request would be refused.
                for (int i = 0; i < requests; i++)
                    using (TcpClient client = listener.AcceptTcpClient())
                    using (NetworkStream stream = client.GetStream())
                    {
                        var reader = new StreamReader(stream, Encoding.ASCII);
                        int length = 0;
                        // Header lines are read up to the blank line. Only Content-Length is kept,
                        // and the 15 skipped characters are "Content-Length:"; int.Parse accepts
                        // the leading space.
                        for (string line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine())
                            if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                                length = int.Parse(line.Substring(15));
                        // The request body is drained before replying so the client has finished
                        // sending when the answer arrives.
                        reader.ReadBlock(new char[length], 0, length);
                        // The head is placed between the status lines and the blank line, so it
                        // must not end with its own CRLF. "Connection: close" makes the client
                        // open a new connection for each request.
                        byte[] reply = Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nConnection: close\r\n" + head + "\r\n\r\n" + body);
                        stream.Write(reply, 0, reply.Length);
                    }
                listener.Stop();
            }) { IsBackground = true }.Start();
            return "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
        }

        private static TestPlatform Online(string url)
        {
            // Only valid after Init, which installs a TestPlatform.
            var platform = (TestPlatform)Config.PlatformInfo;
            platform.NetworkEnabled = true;
            Config.Values["HasServer"] = true;
            Config.Values["ServerURL"] = url;
            return platform;
        }

        [Fact]
        public void ConfigInit_WritesSettingsAndReadsThemBack()
        {
            string dir = Init();
            Assert.True(Directory.Exists(Path.Combine(dir, "cert")));
            Config.Values["FiscalServerURL"] = "http://127.0.0.1:1/fs";
            Config.Values["DefaultTimeOut"] = 5000;
            // Save writes Config.xml into the app folder. A fresh Cfg loaded with defaults and
            // then the file proves the values came from disk, and 5000 comes back as a number
            // rather than text.
            Config.Save();

            var cfg = new Cfg();
            cfg.DefaultSettings();
            cfg.LoadSettings(Path.Combine(dir, "Config.xml"));
            Assert.Equal("http://127.0.0.1:1/fs", cfg["FiscalServerURL"]);
            Assert.Equal(5000, cfg["DefaultTimeOut"]);
        }

        [Fact]
        public void ServerStore_UpdatedRecordIsFoundAfterReopen()
        {
            Init();
            var doc = new Doc { Text = "first" };
            // addData returns the new record's id, which is kept in the document so updData finds
            // the same record.
            doc.idData = ServerStore.addData(doc, StoreType.CHECK);
            doc.Text = "second";
            ServerStore.updData(doc.Item);

            StoreData found = ServerStore.getData(new List<StoreType> { StoreType.Check });
            Assert.Single(found);
            Assert.Equal("second", ((Doc)found[0][typeof(Doc)]).Text);

            // Closing the database and initialising it again forces the lookup by id to read from
            // disk rather than from an open connection.
            LocalStore.db.Close();
            LocalStore.init(null);
            StoreData again = ServerStore.getData(doc.idData);
            Assert.Equal(StoreType.CHECK, again[0].RTYPE);
            Assert.Equal(doc.idData, again[0].idData);
            Assert.Equal("second", ((Doc)again[0][typeof(Doc)]).Text);
        }

        [Fact]
        public void Server_ChunkedAnswerIsRead()
        {
            Init();
            // A chunked body is the chunk length in hex, CRLF, the data, CRLF, and then a
            // zero-length chunk. The 60-character Answer gives the size line "3c".
            Online(Serve(1, "Transfer-Encoding: chunked", Answer.Length.ToString("x") + "\r\n" + Answer + "\r\n0\r\n\r\n"));
            var done = new ManualResetEventSlim();
            ServerResponce res = null;
            // The callback runs on the client's thread, so the test waits on the event for up to
            // ten seconds.
            ServerExchange.DoCmd(ServerCmd.test, EncryptRequestType.none, r => { res = r; done.Set(); });
            Assert.True(done.Wait(10000));
            Assert.False(res.isError, res.errorMsg);
            Assert.Equal(1L, res.Result<long>());
        }

        [Fact]
        public void Server_MultiCommandGetsEveryResult()
        {
            Init();
            // Two commands mean two HTTP requests, each answered with the same Answer.
            TestPlatform platform = Online(Serve(2, "Content-Length: " + Answer.Length, Answer));
            // With a queue set, InvokeOnMainThread stores callbacks instead of running them, so
            // the test can run them itself on its own thread.
            platform.MainThread = new ConcurrentQueue<Action>();
            try
            {
                int count = -1;
                // The two empty parameter dictionaries send the command twice, and the success
                // callback gets one result per command, so count becomes 2.
                ServerExchange.DoCmd(ServerCmd.test, EncryptRequestType.none, r => count = r.Count,
                    new List<Dictionary<string, object>> { new Dictionary<string, object>(), new Dictionary<string, object>() });
                // the test thread is the main thread: it runs what was queued there once the two
                // results and the success are queued, or success came without it
                for (int i = 0; i < 10000 && count == -1 && platform.MainThread.Count < 3; i++)
                    Thread.Sleep(1);
                // The queued callbacks are run in arrival order, which delivers the results before
                // the final success that sets count.
                while (platform.MainThread.TryDequeue(out Action proc))
                    proc();
                Assert.Equal(2, count);
            }
            finally
            {
                // Resetting the queue keeps later tests running main-thread work inline.
                platform.MainThread = null;
            }
        }

        [Fact]
        public void CookieParser_ReadsSpacedExpiresAndValueWithEquals()
        {
            var headers = new WebHeaderCollection();
            // The value contains '=' characters and expires contains a comma and spaces, so the
            // parser must split the value only at the first '=' and must not treat the comma as a
            // cookie separator.
            headers.Add("Set-Cookie", "sid=YWJjZA==; expires=Wed, 09 Jun 2027 10:18:14 GMT; path=/");
            headers.Add("Set-Cookie", "b=2");
            CookieCollection cookies = CookieParser.FindDomainCookies(headers);
            Assert.Equal(2, cookies.Count);
            Assert.Equal("YWJjZA==", cookies["sid"].Value);
            // Expires is compared in UTC so the result does not depend on the machine's time zone.
            Assert.Equal(new DateTime(2027, 6, 9, 10, 18, 14, DateTimeKind.Utc), cookies["sid"].Expires.ToUniversalTime());
            Assert.Equal("2", cookies["b"].Value);
        }

        [Fact]
        public void Yandex_CityIsTheLocalityOfTheRegion()
        {
            Init();
            string details = "{\"Country\":{\"CountryName\":\"Україна\",\"AdministrativeArea\":{\"AdministrativeAreaName\":\"Київська область\"," +
                "\"SubAdministrativeArea\":{\"Locality\":{\"LocalityName\":\"Бровари\",\"Thoroughfare\":{\"ThoroughfareName\":\"вулиця Героїв\",\"Premise\":{\"PremiseNumber\":\"1\"}}}}}}}";
            string body = "{\"response\":{\"GeoObjectCollection\":{\"featureMember\":[{\"GeoObject\":{\"name\":\"вулиця Героїв, 1\"," +
                "\"metaDataProperty\":{\"GeocoderMetaData\":{\"AddressDetails\":" + details + "}}}}]}}}";
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            // The geocoder request goes through the default proxy, so the local server answers it
            // whatever host it names. Content-Length counts UTF-8 bytes because Cyrillic letters
            // take two bytes each.
            WebRequest.DefaultWebProxy = new WebProxy(Serve(1, "Content-Type: application/json; charset=utf-8\r\nContent-Length: " + Encoding.UTF8.GetByteCount(body), body));
            try
            {
                var done = new ManualResetEventSlim();
                GeoResponse res = null;
                FuckingRushaYandexService.GetAddress(50.51m, 30.79m, r => { res = (GeoResponse)r; done.Set(); });
                Assert.True(done.Wait(10000));
                // The city is taken from the LocalityName under SubAdministrativeArea, not from
                // the region's AdministrativeAreaName.
                Assert.Equal("Бровари", res.City);
            }
            finally
            {
                // The proxy is restored even on failure so later web requests in the process are
                // not sent to a stopped server.
                WebRequest.DefaultWebProxy = proxy;
            }
        }

        [Fact]
        public void Json_SkipsIgnoredMembers()
        {
            string json = JSON.Serialize(new Doc { idData = 7, Text = "t" });
            // Item is a computed property that wraps the object, so it has to be left out of the
            // text; Text alone survives the round trip.
            Assert.DoesNotContain("Item", json);
            Assert.Equal("t", ((Doc)JSON.Deserialize(json, typeof(Doc))).Text);
        }
    }
}
