/*
 * Keeps typed records in one SQLite table through sqlite-net, storing each record's payload as a
 * JSON string next to its type code and timestamp. init must run before any other member, since
 * all of them use the static db connection. Reads rebuild StoreItem objects whose data is the
 * stored JSON text, and callers convert it. Writes serialize through Core.Common.JSON, so members
 * marked JSON.Ignore never reach the database.
 */
using System;
using System.Linq;
using Core.Common;
using SQLite;

namespace Core.DataIO
{
    /// <summary>
    /// Локальное хранилище записей (SQLite): одна таблица, данные записи в JSON
    /// </summary>
    public static class LocalStore
    {
        [Table("StoreItem")]
        private class Row
        {
            /// <summary>
            /// AutoIncrement lets sqlite-net assign the key on Insert and write it back into ID,
            /// which Insert then returns.
            /// </summary>
            [PrimaryKey, AutoIncrement]
            public long ID { get; set; }
            /// <summary>
            /// Indexed because every typed read and delete filters on RTYPE.
            /// </summary>
            [Indexed]
            public int RTYPE { get; set; }
            public DateTime RDT { get; set; }
            public string data { get; set; }
        }

        public static SQLiteConnection db;

        /// <summary>
        /// Без переданного соединения открывается файл настройки "DBFile" в папке приложения
        /// </summary>
        public static void init(SQLiteConnection con)
        {
            db = con ?? new SQLiteConnection(Config.PlatformInfo.PathCombine(Config.PlatformInfo.AppFolder, (string)Config.Values["DBFile"]));
            // CreateTable creates the table only when it is missing, so init can open an existing
            // file without losing rows.
            db.CreateTable<Row>();
        }

        /// <summary>
        /// Вход без сервера возможен, когда хранилище открыто
        /// </summary>
        public static bool CanLogin => db != null;

        public static long NewId()
        {
            // Returns the highest ID plus one, or 1 on an empty table. The number is computed, not
            // reserved.
            return db.ExecuteScalar<long>("select ifnull(max(ID), 0) + 1 from StoreItem");
        }

        /// <summary>
        /// ID = 0 - новый номер; иначе запись с этим ID заменяется
        /// </summary>
        public static long Insert(StoreItem item)
        {
            var row = new Row { ID = item.ID, RTYPE = (int)item.RTYPE, RDT = item.RDT, data = JSON.Serialize(item.data) };
            // An ID of 0 takes the autoincrement path and returns the new key. Any other ID
            // overwrites the row with that key or creates one with exactly that key.
            if (row.ID == 0)
                db.Insert(row);
            else
                db.InsertOrReplace(row);
            return row.ID;
        }

        public static void Update(long id, object data)
        {
            // Rewrites only the payload; type and timestamp stay. An unknown id updates nothing.
            db.Execute("update StoreItem set data = ? where ID = ?", JSON.Serialize(data), id);
        }

        public static void Delete(StoreType t)
        {
            db.Execute("delete from StoreItem where RTYPE = ?", (int)t);
        }

        public static void Delete(long id)
        {
            db.Delete<Row>(id);
        }

        public static void Get(StoreType t, StoreDataDelegate callback)
        {
            // The callback runs synchronously, with the error flag always false.
            callback(false, Get(new[] { t }));
        }

        public static StoreData Get(params StoreType[] types)
        {
            var res = new StoreData();
            // Distinct avoids reading a type twice. Rows of all types are merged and then sorted
            // by ID, so results come in ID order whatever order the types were given in.
            foreach (int t in types.Distinct())
                res.AddRange(db.Table<Row>().Where(r => r.RTYPE == t).ToList().Select(ToItem));
            res.Sort((a, b) => a.ID.CompareTo(b.ID));
            return res;
        }

        public static StoreData Get(long id)
        {
            var res = new StoreData();
            res.AddRange(db.Table<Row>().Where(r => r.ID == id).ToList().Select(ToItem));
            return res;
        }

        private static StoreItem ToItem(Row r)
        {
            return new StoreItem { ID = r.ID, RTYPE = (StoreType)r.RTYPE, RDT = r.RDT, data = r.data };
        }
    }
}
