using System.Collections.Generic;
using System.IO;
using Core;
using Core.Common;
using Core.DataIO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Core.Tests
{
    public class Doc : IStoreable
    {
        public long idData;
        public string Text;

        [JSON.Ignore]
        public StoreItem Item => new StoreItem { data = this, ID = idData, RTYPE = StoreType.POSTerminalMessagePostXMLBody };
    }

    public class CoreTests
    {
        private static string Init()
        {
            string dir = TestPlatform.NewFolder();
            bool done = false;
            Config.init(new TestPlatform(dir), null, () => done = true);
            Assert.True(done);
            return dir;
        }

        [Fact]
        public void ConfigInit_WritesSettingsAndReadsThemBack()
        {
            string dir = Init();
            Assert.True(Directory.Exists(Path.Combine(dir, "cert")));
            Config.Values["FiscalServerURL"] = "http://127.0.0.1:1/fs";
            Config.Values["DefaultTimeOut"] = 5000;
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
            doc.idData = ServerStore.addData(doc, StoreType.CHECK);
            doc.Text = "second";
            ServerStore.updData(doc.Item);

            StoreData found = ServerStore.getData(new List<StoreType> { StoreType.Check });
            Assert.Single(found);
            Assert.Equal("second", ((Doc)found[0][typeof(Doc)]).Text);

            LocalStore.db.Close();
            LocalStore.init(null);
            StoreData again = ServerStore.getData(doc.idData);
            Assert.Equal(StoreType.CHECK, again[0].RTYPE);
            Assert.Equal(doc.idData, again[0].idData);
            Assert.Equal("second", ((Doc)again[0][typeof(Doc)]).Text);
        }

        [Fact]
        public void Json_SkipsIgnoredMembers()
        {
            string json = JSON.Serialize(new Doc { idData = 7, Text = "t" });
            Assert.DoesNotContain("Item", json);
            Assert.Equal("t", ((Doc)JSON.Deserialize(json, typeof(Doc))).Text);
        }
    }
}
