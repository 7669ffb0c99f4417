using System;
using System.Collections.Generic;

namespace Core.DataIO
{
    /// <summary>
    /// Хранилище документов; записи лежат в локальном хранилище
    /// </summary>
    public static class ServerStore
    {
        public static long addData(object data, StoreType t)
        {
            return LocalStore.Insert(new StoreItem { RTYPE = t, RDT = SyncDate.SyncNow(), data = data });
        }

        /// <summary>
        /// Меняются только данные: тип и дата записи остаются те, с которыми она добавлена
        /// </summary>
        public static void updData(StoreItem item)
        {
            LocalStore.Update(item.ID, item.data);
        }

        public static void delData(StoreDataDelegate callback, long id)
        {
            LocalStore.Delete(id);
            callback?.Invoke(false, null);
        }

        public static StoreData getData(long id)
        {
            return LocalStore.Get(id);
        }

        public static StoreData getData(List<StoreType> types)
        {
            return LocalStore.Get(types.ToArray());
        }
    }
}
