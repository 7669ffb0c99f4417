/*
 * Keeps the application's named settings in a dictionary, each a Setting holding a value plus
 * flags for saving to file, server editing and user editing. DefaultSettings seeds the known names
 * and their types; LoadSettings then overlays values from an XML file whose data root holds one
 * element per setting, and SaveSettings writes the storable ones back in the same shape through
 * ToNode and FromNode. SetupServerIO, given a callback, probes the Servers list one URL at a time
 * with a config request, moving CurentServer on after each failure and clearing HasServer when
 * none answers. Stored text is parsed by the type of the value already present, so loading before
 * the defaults are added leaves every value a string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json;
using System.Text;
using Core.DataIO;
using Language;
using Core.ServerIO;
using Core.Common;
using System.Globalization;

namespace Core
{
    /// <summary>
    /// Конфигурационные данные
    /// </summary>
    public class Cfg
    {
        /// <summary>
        /// Index into the Servers list of the server being tried by SetupServerIO; it advances on
        /// each failed probe and is set to -1 once every entry has failed.
        /// </summary>
        public int CurentServer = 0;
        /// <summary>
        /// Set by the public SetupServerIO and called when the search ends, either on the first
        /// successful config response or after the list is exhausted.
        /// </summary>
        private Events.EmptyDelegate onServerFind;

        /// <summary>
        /// Настройки
        /// </summary>
        public Dictionary<String, Setting> Settings = new Dictionary<string, Setting>();

        /// <summary>
        /// Unknown names read as null, and writes to unknown names are dropped, so this indexer
        /// never creates a setting; only Add and LoadSettings do. Both accessors lock the
        /// dictionary.
        /// </summary>
        public object this[String name]
        {
            get
            {
                object res = null;
                lock (Settings)
                {
                    if (Settings.ContainsKey(name))
                        res = Settings[name].Value;
                }
                return res;
            }

            set
            {
                lock (Settings)
                {
                    if (Settings.ContainsKey(name))
                        Settings[name].Value = value;
                }
            }
        }

        /// <summary>
        /// The three flags after each value are, in order, storable, server-editable and
        /// user-editable; only storable entries reach the file. The default's runtime type also
        /// fixes how FromNode parses the stored text: DefaultTimeOut is an int, so a stored "45000"
        /// is read back as Int32 45000.
        /// </summary>
        public void DefaultSettings()
        {
            Add("DebugMode", false, false, false, false);
            Add("LogLevel", LogLevel.ERROR, true, true, false);
            Add("ConfigurationFile", "Config.xml", false, false, false);
            Add("HasServer", true, false, false, false);
            Add("LogDir", "Log", true, true, false);
            Add("LastLoginDate", DateTime.Now, true, false, false);
            Add("DefaultTimeOut", 45000, true, true, false);
            Add("LongTimeOut", 120000, true, true, false);
            Add("ShortTimeOut", 12000, true, true, false);
            Add("DBFile", "pdata.db3", false, false, false);
            Add("SyncLocalStore", true, false, true, false);
            Add("DemoID", -1000, true, true, true);
            Add("DefaultUser", "demo@org.ua", false, false, false);
            Add("Version", "", true, true, true);
            Add("BuildVersion", "", true, true, true);
            // A null default is saved as empty text and comes back from FromNode as string.Empty,
            // so these settings are strings after a round trip.
            Add("MyPhone", null, true, false, true);
            Add("ServiceRegion", null, true, false, true);
            Add("SavedMFO", "000000", true, false, true);
            Add("SavedCertificate", "", true, false, true);
            Add("ShowSetupOnStart", true, true, false, true);
            Add("DoNotShowOnStart", false, true, false, true);
            Add("PersonalProfileId", 0, true, false, true);
            // Servers is neither saved nor read from the file; SetupServerIO casts it to
            // List<string>, so any replacement value must keep that type.
            Add("Servers", new List<string>(), false, false, false);
            Add("ServerURL", "", false, false, false);
            Add("ServerURL1", "", false, false, false);
            Add("FiscalServerURL", "http://127.0.0.1:8609/fs", true, false, true);
        }

        /// <summary>
        /// Добаление настройки
        /// </summary>
        /// <param name="name">Название</param>
        /// <param name="value">Значение</param>
        public void Add(String name, object value, bool storebel, bool serverEditable, bool userEditable)
        {

            // An existing name is left untouched, so calling DefaultSettings again does not
            // overwrite values already loaded or changed.
            if (!Settings.ContainsKey(name))
            {
                Setting setting = new Setting
                {
                    ParamName = name,
                    Value = value,
                    Storebel = storebel,
                    ServerEditable = serverEditable,
                    UserEditable = userEditable
                };

                Settings.Add(name, setting);
            }
        }

        /// <summary>
        /// Сохранить настройки в файл
        /// </summary>
        /// <param name="fname"></param>
        public void SaveSettings(String fname)
        {
            // Any previous file is removed before the writer is created.
            if (Config.PlatformInfo.FileExists(fname))
                Config.PlatformInfo.FileDelete(fname);

            // Only settings with Storebel set are written, each as a child element of a single
            // data root built by ToNode.
            XDocument doc = new XDocument(
                 new XElement("data",
                 from v in Settings.Values.Where(v => { return v.Storebel; })
                 select (v.ToNode())));

            using (System.IO.StreamWriter fw = Config.PlatformInfo.CreateWriter(fname,Encoding.UTF8))
            {
                doc.Save(fw);
            }
        }

        /// <summary>
        /// Загрузить из файла
        /// </summary>
        /// <param name="fname"></param>
        public void LoadSettings(string fname)
        {
            try
            {
                XDocument doc;
                using (System.IO.Stream s = Config.PlatformInfo.FileOpen(fname))
                {
                    doc = XDocument.Load(s);
                }
                LoadSettings(doc);
            }
            catch (Exception e)
            {
                // A missing file or unreadable XML is only logged; the settings keep the values
                // they had, normally the defaults.
                Logger.LogException(nameof(LoadSettings), e);
            }
        }

        public void LoadSettings(XDocument doc)
        {
            // First throws when the document has no data element; the file-based overload catches
            // and logs that.
            var nodes = doc.Descendants("data").First().Descendants();
            if (nodes != null)
                foreach (var node in nodes)
                {
                    string name = node.Name.LocalName;
                    // These four names are never taken from the file, so their in-memory values
                    // win even where a stored copy exists.
                    if (name != "DebugMode" && name != "LogLevel" &&
                        name != "Servers" && name != "ServerURL")
                    {
                        // A known setting is updated only if it is storable; a name with no
                        // default is added as a new setting whose null Value makes FromNode keep
                        // the text as a string.
                        if (Settings.ContainsKey(name))
                        {
                            if (Settings[name].Storebel)
                                Settings[name].FromNode(node);
                        }
                        else
                        {
                            Setting setting = new Setting() { ParamName = name };
                            setting.FromNode(node);
                            Settings.Add(name, setting);
                        }
                    }
                }
        }

        /// <summary>
        /// The callback is stored before the private overload runs, because both ways out of the
        /// search call onServerFind.
        /// </summary>
        public void SetupServerIO(Events.EmptyDelegate callback)
        {
            onServerFind = callback;
            SetupServerIO();
        }

        private void SetupServerIO()
        {
            List<string> servers = (List<string>)Settings["Servers"].Value;
            // With Servers ["a","b"], a failing "a" moves CurentServer to 1 and "b" is tried; if
            // "b" also fails the index reaches 2, this test fails and HasServer becomes false. An
            // empty list goes straight to that branch.
            if (CurentServer < servers.Count)
            {
                // ServerURL is set to the candidate before the request; the failure log reads it
                // back to name the server.
                Settings["ServerURL"].Value = servers[CurentServer];

                // Делаем запрос настроек
                ServerExchange.DoCmd(ServerCmd.config,
                    EncryptRequestType.notcrypt, SetupServerIOCallback, (int)Settings["ShortTimeOut"].Value);
            }
            else
            {
                CurentServer = -1;
                Settings["HasServer"].Value = false;
                onServerFind();
            }
        }

        #region Auxilary

        /// <summary>
        /// A response without error ends the search on the current server; otherwise the index is
        /// advanced and SetupServerIO runs again, so probes run one after another through this
        /// callback.
        /// </summary>
        private void SetupServerIOCallback(Core.ServerIO.ServerResponce res)
        {
            if (res != null && !res.isError)
            {
                onServerFind();
            }
            else
            {
                Logger.Write(LogLevel.ERROR, "Сервер " + Settings["ServerURL"].Value + " не доступен");
                CurentServer += 1;
                SetupServerIO();
            }
        }

        #endregion

        #region Setting

        /// <summary>
        /// Настройка
        /// </summary>
        public class Setting
        {
            public string ParamName;
            public object Value;
            public bool Storebel;
            public bool ServerEditable;
            public bool UserEditable;

            /// <summary>
            /// The type of the current Value decides the parse: null keeps the text as a string,
            /// integer and floating types use Convert.ChangeType with the invariant culture,
            /// Boolean uses Boolean.Parse, and any other type is read as Base64 of UTF-8 JSON and
            /// deserialized into that type. Blank text sets Value to string.Empty whatever its
            /// former type.
            /// </summary>
            public void FromNode(XElement n)
            {
                string text = n.Value;
                if (!String.IsNullOrWhiteSpace(text))
                {
                    if (Value == null)
                        Value = text + ""; //так хотя бы не теряем типы строк
                    else if (Value is string)
                        Value = text;
                    else if (Value is Int32 || Value is Int16 || Value is Int64 || Value is Byte)
                        Value = Convert.ChangeType(text, Value.GetType(), CultureInfo.InvariantCulture);
                    else if (Value is float || Value is decimal || Value is decimal)
                        Value = Convert.ChangeType(text, Value.GetType(), CultureInfo.InvariantCulture);
                    else if (Value is Boolean)
                        Value = Boolean.Parse(text);
                    else
                    {
                        byte[] dt = Convert.FromBase64String(text);
                        Value = JsonConvert.DeserializeObject(Encoding.UTF8.GetString(dt, 0, dt.Length), Value.GetType());
                    }
                }
                else
                    Value = string.Empty;

                // A setting read from the file is marked storable, so it is written back on the
                // next save.
                Storebel = true;
                // Flags change only when the element has attributes; then a missing ServerEditable
                // means true and a missing UserEditable means false, while an element without
                // attributes keeps the flags it had.
                if (n.HasAttributes)
                {
                    //по умолчанию все серверные
                    XAttribute sed = n.Attribute("ServerEditable");
                    if (sed != null)
                        this.ServerEditable = Convert.ToBoolean(sed.Value);
                    else
                        this.ServerEditable = true;

                    XAttribute ued = n.Attribute("UserEditable");
                    if (ued != null)
                        this.UserEditable = Convert.ToBoolean(ued.Value);
                    else
                        this.UserEditable = false;
                }
            }

            /// <summary>
            /// Mirrors FromNode: numbers use the invariant culture so they parse back under any
            /// locale, Boolean gives "True" or "False", which Boolean.Parse accepts, and other
            /// types become Base64 of UTF-8 JSON. Both flags are always written as attributes, so
            /// files saved here take the attribute branch of FromNode.
            /// </summary>
            public XElement ToNode()
            {
                string text;
                if (Value == null || Value is string)
                    text = (string)Value ?? string.Empty;
                else if (Value is Int32 || Value is Int16 || Value is Int64 || Value is Byte)
                    text = Value + "";
                else if (Value is float)
                    text = ((float)Value).ToString(CultureInfo.InvariantCulture);
                else if (Value is decimal)
                    text = ((decimal)Value).ToString(CultureInfo.InvariantCulture);
                else if (Value is decimal)
                    text = ((decimal)Value).ToString(CultureInfo.InvariantCulture);
                else if (Value is Boolean)
                    text = ((Boolean)Value).ToString();
                else
                {
                    text = Convert.ToBase64String(Encoding.UTF8.GetBytes(Common.JSON.Serialize(Value)));
                }
                return new XElement(ParamName,
                    new XAttribute("ServerEditable", ServerEditable.ToString()),
                    new XAttribute("UserEditable", UserEditable.ToString()),
                    new XText(text)
                    );
            }
        }

        #endregion
    }
}
