using System;
using Core;
using Core.Common;
using Core.DataIO;
using System.Xml.Serialization;

namespace Logic.POSTerminal
{
    /// <summary>
    /// Файл обміну з ПТ містить інформацію про офлайн сесію
    /// </summary>
    public class OfflineSessionData
    {
        /// <summary>
        /// Уникальный идентификатор сессии, в рамках которой операция была выполнена.
        /// </summary>
        public long DocNumToCheck { get; set; }

        /// <summary>
        /// true - сесія переведена в стан online комндою SetOfflineAsOnline 
        /// оффлайн документи відправляються після прибуття ZREP, яка має PrevDocHash
        /// рівний ZREP, яка була створена після комнди SetOfflineAsOnline
        /// false - сесія offline
        /// </summary>
        public bool StartSend { get; set; }

        /// <summary>
        /// Файл обміну з ПТ може бути виірваний з єдиного ланцюжка оффлайн документів
        /// в цьому випадку файли обміну з ПТ складають різні ланцюжки
        /// Тому в бектенді OfflineSender повинен формувати ланцюжки оффлайн документів
        /// А фронт Регистрации заповняти це поле
        /// Таке поле заповнюється першій транзації, яка відноситься до даної офлайн сесії
        /// В даному файлу обміну
        /// Окрм того при заполненні цього поля файл обміну з ПТ відноситься до групи !!!
        /// </summary>
        public long? BeginOfflineDocID { get; set; }

        /// <summary>
        /// The storage identifier used by Item; it is a public field, not a property.
        /// </summary>
        public long idData;

        /// <summary>
        /// Статус взаимодействия с РРО
        /// </summary>
        public RequestStatusRRO RROState { get; set; }

        /// <summary>
        /// Информация о РРО
        /// </summary>
        public TransactionsRegistrarItem RRO { get; set; }

        /// <summary>
        /// Информация об объекте налогообложения
        /// </summary>
        public TaxObjectItem TaxObject { get; set; }

     
        /// <summary>
        /// Excluded from both XML and JSON. Each access builds a new wrapper with a minimum date.
        /// </summary>
        [XmlIgnore()]
        [JSON.Ignore()]
        public StoreItem Item { get { return new StoreItem { data = this, ID = this.idData, RDT = DateTime.MinValue, RTYPE = StoreType.POSOfflineSessionData }; } }
    }
}
