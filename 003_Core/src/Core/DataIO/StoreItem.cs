using System;
using System.Collections.Generic;
using Core.Common;

namespace Core.DataIO
{
    /// <summary>
    /// Типы записей хранилища. Второе написание - тот же тип (Item документа пишет его обратно).
    /// </summary>
    public enum StoreType
    {
        settings,
        CHECK,
        Check = CHECK,
        POSTerminalMessagePostXMLBody = CHECK,
        ZREP,
        ZRep = ZREP,
        POSZRepHead = ZREP,
        OFLSSESSION,
        POSOfflineSessionData = OFLSSESSION,
        POSTickedBody,
        // чеки покупателя (архив), отдельно от чеков кассы
        MYCHECK
    }

    public delegate void StoreDataDelegate(bool isError, StoreData data);

    /// <summary>
    /// Запись хранилища; data - объект или его JSON, как прочитан из базы
    /// </summary>
    public class StoreItem
    {
        public long ID;
        public StoreType RTYPE;
        public DateTime RDT;
        public object data;

        public long idData => ID;

        public object this[Type t] => JSON.Deserialize(data, t);
    }

    public class StoreData : List<StoreItem>
    {
        public bool isEmpty => Count == 0;
    }

    public interface IStoreable
    {
        StoreItem Item { get; }
    }

    public enum StoreDocumentType
    {
        pdf
    }

    public class StoreDocument
    {
        public StoreDocumentType type;
        public byte[] doc;
    }
}
