using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Core;
using Core.DataIO;
using static Core.Events;

namespace Logic.POSTerminal
{
    /// <summary>
    /// web-клиент для offline-->online
    /// </summary>
    public class CWebClient : WebClient
    {
        /// <summary>
        /// настройки веб запроса
        /// </summary>
        /// <param name="address">адрес</param>
        /// <returns>настройки веб запроса</returns>
        protected override WebRequest GetWebRequest(Uri address)
        {
            // The cast result is used without a null check, so this client is only for HTTP(S)
            // addresses.
            HttpWebRequest request = base.GetWebRequest(address) as HttpWebRequest;
            // Responses may come compressed with gzip or deflate and are unpacked automatically.
            // The cache is bypassed so every request reaches the server.
            request.AutomaticDecompression = DecompressionMethods.Deflate | DecompressionMethods.GZip;
            request.CachePolicy = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.BypassCache);
            return request;
        }
    }

    /// <summary>
    /// процедура возврата из офлайна
    /// </summary>
    public class ReturnToOnline
    {
        /// <summary>
        /// количество пакетов в пачке для отправки
        /// </summary>
        private const int ChunkSize = 100;
        /// <summary>
        /// макс. размер пачки для отправки
        /// </summary>
        private const int MaxLength = 102400;
        /// <summary>
        /// список офлайн документов
        /// </summary>
        private static List<StoredDoc> offlineChecks = null;
        /// <summary>
        /// список для каналов
        /// </summary>
        private List<StoredDoc> _docsToPack;
        /// <summary>
        /// Z UID
        /// </summary>
        private long? _ZRepUid;
        /// <summary>
        /// Z локальный номер
        /// </summary>
        private long _ZRepLocalNum;
        /// <summary>
        /// чек для закрытия офлайн сессии
        /// </summary>
        private CHECK check = null;
        /// <summary>
        /// сервис для работы с терминалом
        /// </summary>
        private POSTerminalService _terminalService = null;

        /// <summary>
        /// делегат для запросов о подтверждении статуса документов
        /// </summary>
        private static OfflineRequestDelegate _offlineDelegate = null;

        /// <summary>
        /// запуск возврата из офлайна
        /// </summary>
        /// <param name="offline">делегат для запросов о подтверждении статуса документов</param>
        public void Run(OfflineRequestDelegate offline)
        {
            _offlineDelegate = offline;
            offlineChecks = null;

            if(this._terminalService == null)
                this._terminalService = POSTerminalService.Instance();

            // получить документы для отправки начиная с локального номера и проверить наличие для возврата
            if(!Store.NeedSendOfflineData(this._terminalService.OfflineData.RROState.NextLocalNumForSend, this._terminalService.OfflineData.RRO.NumFiscal, this._terminalService.OfflineData.RROState.OfflineSessionId))
            {
                // если офлайн-сессия не начиналась, или не возвращалась из офлайна - выход!
                POSTerminalService.SetNextOfflineCheckNum(1L);
                // удаление старых данных об офлайн сессии
                Store.DeleteOfflineSessionData(POSTerminalService.CashRegisterItem.NumLocal, POSTerminalService.CashRegisterItem.NumFiscal, POSTerminalService.RROState.OfflineSessionId);
                this._terminalService.OfflineMode = false;
                this._terminalService.OfflineData.StartSend = false;
                this._terminalService.OfflineData.BeginOfflineDocID = null;
                Store.SaveOfflineData(this._terminalService.OfflineData);
                return;
            }

            if(this._terminalService.OfflineData.RROState.OfflineNextLocalNum != null)
                POSTerminalService.SetNextOfflineCheckNum(this._terminalService.OfflineData.RROState.OfflineNextLocalNum.Value);

            try
            {
                // финализировать данные о начале offline
                this.MakeXMLForBeginOffline();

                // если был сохранён чек об окончании offline сессии, то удаляем его и восстанавливаем глобальный и локальный номера следующего чека/ордера
                var num = DeleteEndOfflineCheckAndReturnNum(this._terminalService.OfflineData.RROState.OfflineSessionId);
                if(num != null)
                {
                    POSTerminalService.SetNextCheckNum(num.Item1);

                    var offlineNum = POSTerminalService.ParseLocalOfflineNum(num.Item2);

                    if(offlineNum > 0)
                        POSTerminalService.SetNextOfflineCheckNum(offlineNum);
                }

                // ждём, пока в список не попадёт последний чек/ордер
                while(true)
                {
                    this._docsToPack = GetDocsToPack(this._terminalService.OfflineData.RROState.NextLocalNumForSend, out this._ZRepUid, out this._ZRepLocalNum);
                    // проверим, что среди сохранённых документов сессии (и неподписанного Z, на котором пачка останавливается) есть последний ордер
                    if(offlineChecks.Last().OrderNum >= (POSTerminalService.GetNextCheckNum() - 1))
                        break;

                    // ChunkSize (100) is reused here as the sleep interval, so the list is polled
                    // every 100 ms.
                    Thread.Sleep(ReturnToOnline.ChunkSize);
                }

                // сформировать и подписать данные об окончании offline
                this.check = MakeDocForEndOffline();

                // отправка пачек
                while(true)
                {
                    // получить список
                    this._docsToPack = GetDocsToPack(this._terminalService.OfflineData.RROState.NextLocalNumForSend, out this._ZRepUid, out this._ZRepLocalNum);

                    // This case is a batch holding only the offline-begin document, directly
                    // followed by an unsigned Z report. The Z is signed and the list is read
                    // again, so it now passes into the batch instead of ending it.
                    if(this._docsToPack.Count == 1 && this._ZRepUid != null && this._docsToPack.First().CheckDocType == POSCheckDocumentType.OfflineBegin)
                    {
                        // финализировать z
                        this.ProcessZRep();
                        continue;
                    }

                    // отрпавить документы
                    this.Send();

                    // сформировать и подписать данные z-отчета, и изменить чек
                    if(!this.ProcessZRep())
                        break;

                    // The next pass starts at the Z report's own order number, so the now-signed Z
                    // heads the next batch.
                    this._terminalService.OfflineData.RROState.NextLocalNumForSend = this._ZRepLocalNum;
                }
            }
            catch(ServerDataError e)
            {
                // если была отправка и чека с информацией окончания офлайн-сесии, и она неуспешна, то нужно откатиться по номерам и удалить данные для отправки
                if(this.check != null)
                {
                    var curGlobalNum = this.check.CHECKHEAD.ORDERNUM;
                    var curOfflineNum = POSTerminalService.ParseLocalOfflineNum(this.check.CHECKHEAD.ORDERTAXNUM);

                    Store.DeleteCheck(this.check.idData);

                    POSTerminalService.SetNextCheckNum(curGlobalNum);
                    POSTerminalService.SetNextOfflineCheckNum(curOfflineNum);
                }
                // The exception is rethrown as a new ServerDataError with the same code and
                // message, so the original stack trace is not kept.
                throw new ServerDataError(e.Code, e.Message);
            }
        }

        /// <summary>
        /// мантулим XML для начала офлайна
        /// </summary>
        private void MakeXMLForBeginOffline()
        {
            var revoke = true;
            var id = this._terminalService.OfflineData.BeginOfflineDocID;
            List<StoredDoc> lst;
            long? stopOnZRepUid;
            long stopOnZRepLocalNum;
            lst = GetDocsToPack(this._terminalService.OfflineData.RROState.NextLocalNumForSend + 1, out stopOnZRepUid, out stopOnZRepLocalNum);

            // The previous online document is kept, not revoked, when the first offline document
            // is a shift open or close, or a storno check of unknown type.
            if(lst?.Count > 0 && lst[0].DocClass == StoreType.Check)
                if(lst[0].CheckDocType == POSCheckDocumentType.OpenShift || lst[0].CheckDocType == POSCheckDocumentType.CloseShift ||
                    (lst[0].CheckDocType == POSCheckDocumentType.Unknown && lst[0].CheckDocSubType == POSCheckDocumentSubType.CheckStorno))
                    revoke = false;

            if(id != null)
            {
                var beginCheck = Store.GetCheck(id.Value);
                if(beginCheck != null)
                {
                    // Revocation is also requested only when DocNumToCheck is the local number
                    // just before the one to send next.
                    beginCheck.RevokeLastOnlineDoc = revoke && this._terminalService.OfflineData.DocNumToCheck == (POSTerminalService.RROState.NextLocalNumForSend - 1);
                    beginCheck.CHECKHEAD.OFFLINE = true;
                    var buf = beginCheck.WriteByteArray();
                    // The binary check is decoded as windows-1251 text, parsed as XML and
                    // normalized before signing. The signature function is told the same encoding.
                    var xml = POSTerminalService.GetXmlFromXdocument(XDocument.Parse(Encoding.GetEncoding("windows-1251").GetString(buf, 0, buf.Length)));
                    beginCheck.XML = Convert.FromBase64String(Crypto.SignP7S_1251(xml, true));
                    Store.UpdateCheck(beginCheck);
                }
            }
            else
                throw new ClientDataError(POSClientErrorCode.DataAbsent, "");
        }

        /// <summary>
        /// удалить чек об окончании оффлайн-сессии и получить его глобальный номер и текущий локальный номер ордера
        /// </summary>
        /// <param name="sessionId">идентификатор сессии</param>
        /// <returns>глобальный номер и локальный номер ордера или null</returns>
        public static Tuple<long, string> DeleteEndOfflineCheckAndReturnNum(long? sessionId)
        {
            // A null session ID looks up session 0.
            var endCheck = Store.GetCheck(POSCheckDocumentType.OfflineEnd, sessionId.GetValueOrDefault());
            if(endCheck != null)
            {
                // The order numbers are read from the in-memory object after its stored data is
                // deleted. The caller uses them to restore numbering.
                ServerStore.delData(null, endCheck.idData);
                return new Tuple<long, string>(endCheck.CHECKHEAD.ORDERNUM, endCheck.CHECKHEAD.ORDERTAXNUM);
            }
            return null;
        }

        /// <summary>
        /// формирование данных об окончании offline
        /// </summary>
        /// <param name="lastDateTime">время создания последнего документа</param>
        /// <param name="ordNum">последний номер ордера</param>
        /// <returns>чек окончания offline</returns>
        private static CHECK MakeDocForEndOffline(DateTime? lastDateTime = null, long? ordNum = null)
        {
            // если время и номер не указаны - берём их из последнего документа офлайн-сессии
            var dt = lastDateTime;
            var offnum = ordNum;
            // Both values must be missing to take them from storage and to save the check. When
            // called from SendDocForEndOffline, the check is built from the given values and is
            // not saved.
            if(!lastDateTime.HasValue && !ordNum.HasValue)
            {
                var res = Store.GetLastDocDateNum(POSTerminalService.RROState.NextLocalNumForSend, POSTerminalService.CashRegisterItem.NumFiscal, POSTerminalService.RROState.OfflineSessionId);
                // если в офлайн-сессии есть документы
                if(res != null)
                {
                    // The end check takes the number after the last offline document. For example,
                    // if the last is 57, the end check is 58 and the next check number becomes 59.
                    offnum = res.Item1 + 1;
                    dt = res.Item2;
                }
            }

            var check = POSTerminalService.MakeOfflineSessionCheck(POSCheckDocumentType.OfflineEnd, dt, offnum);

            if(!lastDateTime.HasValue && !ordNum.HasValue)
                POSTerminalService._SaveCheck(check, (bool a, object d) => { });

            // With no documents in the session and no number given, offnum stays null and the next
            // check number is left unchanged.
            if(offnum != null)
                POSTerminalService.SetNextCheckNum(offnum.Value + 1);

            return check;
        }

        /// <summary>
        /// получение списка документов для формирования пачки
        /// </summary>
        /// <param name="localNum">локальный номер первого документа</param>
        /// <param name="stopOnZRepUid">UID последнего Z-отчета в пачке или null, если Z-отчета в пачке нет</param>
        /// <param name="stopOnZRepLocalNum">локальный номер Z-отчета</param>
        /// <returns>список данных пакетов в пачку</returns>
        public List<StoredDoc> GetDocsToPack(long localNum, out long? stopOnZRepUid, out long stopOnZRepLocalNum)
        {
            var rroNum = POSTerminalService.CashRegisterItem.NumFiscal;
            stopOnZRepUid = null;
            stopOnZRepLocalNum = 0;

            var docs = new List<StoredDoc>();

            offlineChecks = Store.GetOfflineChecks(localNum, rroNum, this._terminalService.OfflineData.RROState.OfflineSessionId);
            // для всех найденных - выбираем Z и получаем все чеки до Z
            foreach(var iter in offlineChecks)
            {
                // Entries below localNum are filtered again here as well as in the store query, so
                // the list starts at localNum.
                if(iter.OrderNum >= localNum)
                {
                    // если дошли до Z без XML - это последний чек перед пачкой !!!
                    if(iter.DocClass == StoreType.ZRep && (iter.XML == null || iter.XML.Length == 0))
                    {
                        stopOnZRepUid = iter.ID;
                        stopOnZRepLocalNum = iter.OrderNum;
                        break;
                    }
                    var doc = new StoredDoc() { ID = iter.ID, DocClass = iter.DocClass, CheckDocType = iter.CheckDocType, CheckDocSubType = iter.CheckDocSubType, OrderNum = iter.OrderNum, OrderDate = iter.OrderDate, XML = iter.XML };
                    docs.Add(doc);
                }
            }
            // Returns an empty list when no documents qualify. It also stops at the first unsigned
            // Z even if that Z is the very first entry.
            return docs;
        }

        /// <summary>
        /// отправка последнего чека про окончания офлайн
        /// </summary>
        /// <param name="lastDocDate">время создания последнего документа</param>
        /// <param name="orderNum">последний номер ордера</param>
        /// <param name="success">делегат успеха</param>
        /// <param name="error">делегат ошибки</param>
        public static void SendDocForEndOffline(DateTime lastDocDate, long orderNum, EmptyDelegate success, EmptyDelegate error)
        {
            var check = MakeDocForEndOffline(lastDocDate, orderNum);
            // The same length-prefixed format as the batches in Send is used, with a one-document
            // package.
            var tick = POSTerminalService.SendChunk(new POSPackage(new List<byte[]> { BitConverter.GetBytes(check.XML.Length), check.XML }.SelectMany(a => a).ToArray()), _offlineDelegate);

            if(tick.PackResp != null)
            {
                ReturnToOnline.FinalizeProc(tick);
                success?.Invoke();
            }
            else
                error?.Invoke();
        }

        /// <summary>
        /// обработка Z
        /// </summary>
        /// <returns>успешно или нет обработаны данные</returns>
        private bool ProcessZRep()
        {
            // если нет идентификатора для Z - останавливаемся
            if(this._ZRepUid == null)
                return false;

            var zRep = Store.GetZReport(this._ZRepUid.Value);
            var xml = this.MakeZRepXML(zRep);
            zRep.XML = Convert.FromBase64String(Crypto.SignP7S_1251(xml, true));
            Store.UpdateZRep(zRep);

            // The checks after the Z (up to the next Z) must chain to the Z's new signature. Each
            // one's previous-document hash and offline number are rebuilt and it is signed again,
            // or the first would point at the unsigned Z and the next at the old signatures.
            var prevXml = zRep.XML;
            var nextCheckForZ = Store.GetCheckByOrderNum(zRep.ZREPHEAD.ORDERNUM + 1);
            while(nextCheckForZ != null)
            {
                nextCheckForZ.CHECKHEAD.PREVDOCHASH = POSTerminalService.GetHash(prevXml);
                nextCheckForZ.CHECKHEAD.ORDERTAXNUM = POSTerminalService.MakeOfflineNum<CHECK>(nextCheckForZ);
                nextCheckForZ.CHECKHEAD.OFFLINE = true;
                var buf = nextCheckForZ.WriteByteArray();
                var chXml = POSTerminalService.GetXmlFromXdocument(XDocument.Parse(Encoding.GetEncoding("windows-1251").GetString(buf, 0, buf.Length)));
                nextCheckForZ.XML = Convert.FromBase64String(Crypto.SignP7S_1251(chXml, true));
                Store.UpdateCheck(nextCheckForZ);
                prevXml = nextCheckForZ.XML;
                nextCheckForZ = Store.GetCheckByOrderNum(nextCheckForZ.CHECKHEAD.ORDERNUM + 1);
            }

            return true;
        }

        /// <summary>
        /// создание XML для Z при закрытии офлайна
        /// </summary>
        /// <param name="zRep">Z</param>
        /// <returns>созданные данные</returns>
        private string MakeZRepXML(ZREP zRep)
        {
            // получаем данные по последней не закрытой сессии
            var res = this._terminalService.GetLastShiftTotals(_offlineDelegate);
            // Shift totals from the terminal service replace the stored totals when available.
            // Otherwise the Z keeps its own values.
            if(res?.Totals != null)
                zRep = this._terminalService.FillFromTotals(zRep, res.Totals);

            // The hash chains the Z to the stored document just before it.
            zRep.ZREPHEAD.PREVDOCHASH = POSTerminalService.GetHash(Store.GetCheckXML(zRep.ZREPHEAD.ORDERNUM - 1));
            // номер у сесії - той, що Z отримав офлайн; документи після нього нумеруються далі
            POSTerminalService.SetNextOfflineCheckNum(POSTerminalService.ParseLocalOfflineNum(zRep.ZREPHEAD.ORDERTAXNUM));
            zRep.ZREPHEAD.ORDERTAXNUM = POSTerminalService.MakeOfflineNum<ZREP>(zRep);
            zRep.ZREPHEAD.OFFLINE = true;
            var buf = zRep.WriteByteArray();
            return POSTerminalService.GetXmlFromXdocument(XDocument.Parse(Encoding.GetEncoding("windows-1251").GetString(buf, 0, buf.Length)));
        }

        /// <summary>
        /// отправка пачки данных на сервер
        /// </summary>
        private void Send()
        {
            // StartSend is saved before the first batch so the stored state shows that sending
            // began. FinalizeProc clears it after a server answer.
            this._terminalService.OfflineData.StartSend = true;
            Store.SaveOfflineData(this._terminalService.OfflineData);

            var currentIndex = 0;
            while(true)
            {
                var curChankSize = Math.Min(this._docsToPack.Count - currentIndex, ReturnToOnline.ChunkSize);
                if(curChankSize <= 0)
                    break;

                // формируем пачку
                var chank = new List<byte[]>();
                var curSize = 0;
                var curIndex = currentIndex;
                for(curIndex = currentIndex; curIndex < currentIndex + curChankSize; curIndex++)
                {
                    var iter = this._docsToPack[curIndex];
                    if(iter.XML == null)
                        continue;

                    chank.Add(BitConverter.GetBytes(iter.XML.Length));
                    chank.Add(iter.XML);
                    // Each document goes out as a 4-byte length prefix from BitConverter (host
                    // byte order) followed by the signed XML bytes, so a 1000-byte document adds
                    // 1004 to the batch size.
                    curSize += 4 + iter.XML.Length;

                    // если пачка получилась слишком большой - выходим и отправляем её
                    if(curSize >= ReturnToOnline.MaxLength)
                    {
                        // The loop increment is skipped by break, so the index is advanced here.
                        // Without this, the document just added would be sent again in the next
                        // batch.
                        ++curIndex;
                        break;
                    }
                }
                // Every batch is sent whatever its size, including an empty one when every
                // document in the range had null XML.
                var tick = POSTerminalService.SendChunk(new POSPackage(chank.SelectMany(a => a).ToArray()), _offlineDelegate);

                // A ticket without PackResp is not treated as an error here. FinalizeProc (the
                // server's next session) runs only after the last package of the run: until then the
                // documents are still looked up by the current session id.
                if(tick.PackResp != null && this._ZRepUid == null && curIndex >= this._docsToPack.Count)
                    ReturnToOnline.FinalizeProc(tick);

                // The next batch starts right after the last document taken. Documents with null
                // XML are skipped but still counted toward the 100-document limit.
                currentIndex = curIndex;
            }
        }

        /// <summary>
        /// обработчик успешного окончания процедуры
        /// </summary>
        /// <param name="ticket">квитанция сервера</param>
        private static void FinalizeProc(TICKET ticket)
        {
            // сохраняем полученные параметры сессии
            POSTerminalService.RROState.OfflineSessionId = ticket.PackResp.OfflineSessionId;
            POSTerminalService.RROState.OfflineSeed = ticket.PackResp.OfflineSeed;
            POSTerminalService.OfflineSessionData.StartSend = false;
            POSTerminalService.OfflineSessionData.DocNumToCheck = 0;
            POSTerminalService.OfflineSessionData.BeginOfflineDocID = null;
            POSTerminalService.OfflineSessionData.RROState.OfflineNextLocalNum = 1;
            Store.SaveOfflineData(POSTerminalService.OfflineSessionData);
        }
    }

    /// <summary>
    /// класс описывающий данные чека
    /// </summary>
    public class StoredDoc
    {
        /// <summary>глобальный номер чека в БД</summary>
        public long ID { get; set; }
        /// <summary>номер ордера</summary>
        public long  OrderNum { get; set; }
        /// <summary>дата документа</summary>
        public DateTime OrderDate { get; set; }
        /// <summary>класс объекта</summary>
        public StoreType DocClass { get; set; }
        /// <summary>тип чека</summary>
        public POSCheckDocumentType CheckDocType { get; set; }
        /// <summary>subtype</summary>
        public POSCheckDocumentSubType CheckDocSubType { get; set; }
        /// <summary>содержимое чека</summary>
        public byte[] XML { get; set; }
    }
}
