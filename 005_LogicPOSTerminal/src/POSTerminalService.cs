/*
 * Drives the cash register client. It builds check and Z-report documents, signs them with the
 * cashier key and registers them with the fiscal server. The selected register's state, the
 * offline session and local history live in static members shared by all screens. Server work runs
 * on a worker task through Run, which always answers its callback with a Response or a Message.
 * Register is the one path for every document: it probes the server first, and without a
 * connection it numbers and signs the document locally in an offline session, which ReturnToOnline
 * flushes before the next online document. LoadStore must run once at startup, after
 * configuration.
 */
using Core;
using Core.DataIO;
using CSPLibNET;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Logic.POSTerminal
{
    /// <summary>
    /// Робота ПРРО з фіскальним сервером ДПС: команди (/cmd, підписаний JSON), документи (/doc),
    /// пакети офлайн-документів (/pck); стан обраної каси, журнал та збережені чеки.
    /// Адреса сервера - налаштування FiscalServerURL.
    /// </summary>
    public class POSTerminalService
    {
        /// <summary>
        /// Файл номенклатури (масив рядків CHECKBODY у JSON) у теці даних програми
        /// </summary>
        public const string WaresFile = "wares.json";

        private static POSTerminalService _instance = null;
        /// <summary>
        /// Starts as an empty session with state Undefined, so RROState is never null before a
        /// register is chosen. LoadStore may replace the whole object. CashRegisterItem, TaxObject
        /// and RROState always read through whichever object is current.
        /// </summary>
        private static OfflineSessionData _offlineData = new OfflineSessionData { RROState = new RequestStatusRRO { ShiftState = CashRegisterState.Undefined } };
        /// <summary>
        /// The counter inside the offline session. MakeOfflineNum advances it, and Register copies
        /// it into RROState.OfflineNextLocalNum after each offline document.
        /// </summary>
        private static long _nextOfflineNum = 1;
        /// <summary>
        /// The 30-second limit is given to TimeoutHandler as its default, and HttpClient.Timeout is
        /// set to infinite, so only that handler's limit applies. One static client serves every
        /// request.
        /// </summary>
        private static readonly HttpClient _client = new HttpClient(new TimeoutHandler { InnerHandler = new HttpClientHandler(), DefaultTimeout = TimeSpan.FromSeconds(TimeoutSeconds) }) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

        /// <summary>
        /// A property rather than a field, so the static initializer of _client above gets 30 even
        /// though this member is declared after it.
        /// </summary>
        public static int TimeoutSeconds => 30;

        /// <summary>
        /// Обраний ПРРО; той самий, що й у даних офлайн-сесії
        /// </summary>
        public static TransactionsRegistrarItem CashRegisterItem { get { return _offlineData.RRO; } set { _offlineData.RRO = value; } }
        /// <summary>
        /// Платник і точка продажу обраного ПРРО
        /// </summary>
        public static TaxObjectItem TaxObject { get { return _offlineData.TaxObject; } set { _offlineData.TaxObject = value; } }
        /// <summary>
        /// Стан ПРРО від сервера; той самий, що й у даних офлайн-сесії
        /// </summary>
        public static RequestStatusRRO RROState { get { return _offlineData.RROState; } set { _offlineData.RROState = value; } }
        public static OfflineSessionData OfflineSessionData => _offlineData;
        public OfflineSessionData OfflineData => _offlineData;
        /// <summary>
        /// Sign reads this flag through Instance(), so the flag on the singleton decides whether
        /// documents are signed without a timestamp.
        /// </summary>
        public bool OfflineMode { get; set; }

        /// <summary>
        /// Локальний номер (ORDERNUM) наступного документа
        /// </summary>
        public static long NextLocalNum { get; set; }
        /// <summary>
        /// Get-only lists that LoadStore fills and the save methods append to, so callers change
        /// them in place.
        /// </summary>
        public static List<CHECK> HistoryChecks { get; } = new List<CHECK>();
        public static List<ZREP> HistoryZReps { get; } = new List<ZREP>();
        public static List<CHECK> HistoryMyChecks { get; } = new List<CHECK>();
        /// <summary>
        /// Replaced as a whole only when the wares file exists. Otherwise it keeps its current
        /// contents.
        /// </summary>
        public static List<CHECKBODY> NomenclatureWares { get; private set; } = new List<CHECKBODY>();

        /// <summary>
        /// Created on first call and reused afterwards. Sign depends on this same object for the
        /// offline flag.
        /// </summary>
        public static POSTerminalService Instance()
        {
            if (_instance == null)
            {
                _instance = new POSTerminalService();
            }
            return _instance;
        }

        /// <summary>
        /// Читає збережені документи, дані офлайн-сесії та номенклатуру (один раз на старті,
        /// після Config.init).
        /// </summary>
        public static void LoadStore()
        {
            // новий старт у тому ж процесі (Android лишає процес живим) не дублює вже прочитане
            HistoryChecks.Clear();
            HistoryZReps.Clear();
            HistoryMyChecks.Clear();
            // One store read fetches all four record types; they are dispatched in the order the
            // store returns them.
            StoreData sdata = ServerStore.getData(new List<StoreType> { StoreType.CHECK, StoreType.ZREP, StoreType.MYCHECK, StoreType.OFLSSESSION });
            if (sdata != null)
            {
                foreach (StoreItem item in sdata)
                {
                    switch (item.RTYPE)
                    {
                        case StoreType.CHECK:
                            // The indexer yields the stored payload as the requested type. The
                            // store ID is copied into idData so later updates and deletes can find
                            // the record.
                            CHECK check = (CHECK)item[typeof(CHECK)];
                            check.idData = item.ID;
                            HistoryChecks.Add(check);
                            break;
                        case StoreType.MYCHECK:
                            CHECK myCheck = (CHECK)item[typeof(CHECK)];
                            myCheck.idData = item.ID;
                            HistoryMyChecks.Add(myCheck);
                            break;
                        case StoreType.ZREP:
                            ZREP zRep = (ZREP)item[typeof(ZREP)];
                            zRep.idData = item.ID;
                            HistoryZReps.Add(zRep);
                            break;
                        case StoreType.OFLSSESSION:
                            // If several session records come back, the last one read wins.
                            // Because the whole session object is replaced, CashRegisterItem,
                            // TaxObject and RROState now return its values.
                            _offlineData = (OfflineSessionData)item[typeof(OfflineSessionData)];
                            _offlineData.idData = item.ID;
                            break;
                    }
                }
            }

            string fname = Path.Combine(Config.PlatformInfo.AppFolder, WaresFile);
            // A missing file leaves the wares list untouched. A malformed file throws out of
            // LoadStore after history has already been read.
            if (File.Exists(fname))
            {
                NomenclatureWares = JsonConvert.DeserializeObject<List<CHECKBODY>>(File.ReadAllText(fname));
            }
        }

        #region Запити до сервера

        /// <summary>
        /// POST на адресу сервера; відмова (не 200) - ServerDataError з текстом сервера.
        /// </summary>
        private static byte[] Post(string path, byte[] body)
        {
            // The path is appended directly to the configured server address, as in "/cmd", "/doc"
            // or "/pck".
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, Config.Values["FiscalServerURL"] + path) { Content = new ByteArrayContent(body) };
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            // Blocks on the asynchronous send, so Post must be called off the UI thread, as it is
            // inside Run.
            using (HttpResponseMessage response = _client.SendAsync(request).GetAwaiter().GetResult())
            {
                // The body is read before the status check so the server's error text can go into
                // the exception.
                byte[] data = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    POSServerErrorCode code = POSServerErrorCode.Ok;
                    // A missing or unparsable X-ErrorCode header leaves the code as Ok. Callers
                    // recognise the failure by the exception itself.
                    if (response.Headers.TryGetValues("X-ErrorCode", out IEnumerable<string> codes))
                    {
                        Enum.TryParse(codes.First(), out code);
                    }
                    throw new ServerDataError(code, Encoding.UTF8.GetString(data));
                }
                return data;
            }
        }

        /// <summary>
        /// Команда: JSON POSTerminalCall, підписаний ключем касира (без ключа - непідписаний, як
        /// пошук чека покупцем); відповідь - JSON.
        /// </summary>
        private static T Cmd<T>(POSTerminalCall call)
        {
            string json = JsonConvert.SerializeObject(call);
            // With a cashier key loaded, the JSON goes out as signed P7S bytes (SignP7S returns
            // Base64, decoded here). Without a key it goes as plain UTF-8.
            byte[] data = Post("/cmd", Crypto.Cert == null ? Encoding.UTF8.GetBytes(json) : Convert.FromBase64String(Crypto.SignP7S(json)));
            // A reply that is not valid JSON for T throws; Run then reports that exception's
            // message.
            return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(data));
        }

        /// <summary>
        /// Надсилає підписаний документ або пакет; квитанцію (TICKET) сервер підписує своїм ключем.
        /// </summary>
        private static TICKET SendSigned(string path, byte[] signed)
        {
            byte[] reply = Post(path, signed);
            // The reply is a signed container. Only its inner data is parsed as the TICKET XML,
            // while the complete signed bytes are kept in ticket.XML as the receipt.
            Crypto.ParseP7S(reply, out List<byte[]> certs, out byte[] data);
            TICKET ticket;
            using (MemoryStream stream = new MemoryStream(data))
            {
                ticket = (TICKET)new XmlSerializer(typeof(TICKET)).Deserialize(stream);
            }
            ticket.XML = reply;
            // A ticket carrying an offline session id also gets a package response; a missing
            // OFFLINESEED becomes 0.
            if (ticket.OFFLINESESSIONID != null)
            {
                ticket.PackResp = new POSPackageResp { OfflineSessionId = ticket.OFFLINESESSIONID.Value, OfflineSeed = ticket.OFFLINESEED.GetValueOrDefault() };
            }
            return ticket;
        }

        /// <summary>
        /// Виконує роботу не в потоці виклику і завжди викликає callback: OK з результатом у
        /// Response або текст помилки в Message.
        /// </summary>
        private static void Run(LoadDataDelegate callback, Func<POSTerminalResponseObjects, object> work)
        {
            // work runs on the thread pool, and so does the callback. UI code must marshal back to
            // the main thread, as MainMenuForm does.
            Task.Run(() =>
            {
                POSTerminalResponseObjects res = new POSTerminalResponseObjects();
                try
                {
                    // work receives the result object so it can set RequestDocument, Message or
                    // CertList; its return value becomes Response.
                    res.Response = work(res);
                    res.StatusCode = HttpStatusCode.OK;
                }
                catch (Exception e)
                {
                    Logger.LogException("POSTerminalService", e);
                    // A ServerDataError, meaning the server answered with a non-200 status, maps
                    // to BadRequest. Any other failure maps to ServiceUnavailable, including no
                    // connection, a timeout or a parse error.
                    res.StatusCode = e is ServerDataError ? HttpStatusCode.BadRequest : HttpStatusCode.ServiceUnavailable;
                    // Connection and timeout failures get the localized no-connection text. Other
                    // exceptions pass their own message through, such as the server's error body.
                    res.Message = (e is HttpRequestException || e is TimeoutException) ? Language.Errors.ServerNoConnection : e.Message;
                }
                callback?.Invoke(res);
            });
        }

        /// <summary>
        /// Підписує й реєструє документ (CHECK або ZREP). Документ повертається в RequestDocument
        /// незбереженим: номер ORDERTAXNUM з квитанції вписує й зберігає той, хто викликав.
        /// Сервер недоступний - документ стає офлайн-документом (перший - після документа початку
        /// офлайн-сесії); перша операція, що знову дісталася сервера, спершу відправляє збережене
        /// (ReturnToOnline) і реєструється з наступним за ним номером.
        /// </summary>
        private void Register(LoadDataDelegate callback, OfflineRequestDelegate offline, long nextLocalNum, Func<long, object> make)
        {
            Run(callback, res =>
            {
                // The probe comes first because an online document is signed with a timestamp from
                // the same server, and Sign decides whether to ask for one from OfflineMode.
                if (!Reachable())
                {
                    // Only the first unreachable call of a series opens a session. Offline
                    // numbering resumes from the state's stored counter, or 1 if none is stored.
                    // The current local number is remembered as the first to send. An OfflineBegin
                    // document is stored under that number, so the real document takes the next
                    // one: with nextLocalNum 15, the begin document is 15 and the check is 16.
                    if (!OfflineMode)
                    {
                        OfflineMode = true;
                        SetNextOfflineCheckNum(RROState.OfflineNextLocalNum ?? 1);
                        RROState.NextLocalNumForSend = nextLocalNum;
                        OfflineData.BeginOfflineDocID = Store.SaveCheck(MakeOfflineSessionCheck(POSCheckDocumentType.OfflineBegin, null, nextLocalNum++));
                    }
                    // ToOffline numbers and signs the new document. As in the online path, it goes
                    // back to the caller unsaved through RequestDocument.
                    TICKET ticket = ToOffline(res.RequestDocument = make(nextLocalNum));
                    // The advanced counter and the session data are saved after every offline
                    // document, so a restart continues the same numbering.
                    RROState.OfflineNextLocalNum = _nextOfflineNum;
                    Store.SaveOfflineData(OfflineData);
                    return ticket;
                }
                // Back online with an open session, the stored documents are sent first. The
                // number then comes from NextLocalNum rather than from the argument. If the flush
                // throws, OfflineMode stays set and Run reports the error, so the next call tries
                // the flush again.
                if (OfflineMode)
                {
                    new ReturnToOnline().Run(offline);
                    OfflineMode = false;
                    nextLocalNum = NextLocalNum;
                }
                object doc = make(nextLocalNum);
                res.RequestDocument = doc;
                byte[] signed;
                if (doc is CHECK check)
                {
                    // The signed bytes stay on the document as XML, so the caller stores exactly
                    // what the server received. They are also what the next offline document
                    // hashes into PREVDOCHASH.
                    signed = check.XML = Sign(check.WriteByteArray());
                }
                else
                {
                    // Anything that is not a CHECK is cast to ZREP; another type throws, and Run
                    // reports it.
                    ZREP zRep = (ZREP)doc;
                    signed = zRep.XML = Sign(zRep.WriteByteArray());
                }
                return SendSigned("/doc", signed);
            });
        }

        /// <summary>
        /// Підпис документа; в офлайні - без мітки часу (її сервер недоступний).
        /// </summary>
        private static byte[] Sign(byte[] buf)
        {
            // The bytes are decoded as windows-1251, reparsed and written back unformatted with
            // their declaration, so the signed text is compact. GetEncoding("windows-1251") needs
            // a code-page encoding provider registered on .NET Core.
            string xml = GetXmlFromXdocument(XDocument.Parse(Encoding.GetEncoding("windows-1251").GetString(buf, 0, buf.Length)));
            // The second argument asks for a timestamp only when the singleton is not in offline
            // mode.
            return Convert.FromBase64String(Crypto.SignP7S_1251(xml, !Instance().OfflineMode));
        }

        /// <summary>
        /// Чи відповідає сервер (запит стану ПРРО); перевіряється до підпису документа, бо мітку
        /// часу дає той самий сервер.
        /// </summary>
        private static bool Reachable()
        {
            try
            {
                // Only connection and timeout failures count as unreachable. Other exceptions,
                // such as a server refusal or a missing register, propagate and abort the
                // registration through Run.
                Cmd<RequestStatusRRO>(new POSTerminalCall("TransactionsRegistrarState", CashRegisterItem.NumFiscal.ToString()));
            }
            catch (Exception e) when (e is HttpRequestException || e is TimeoutException)
            {
                return false;
            }
            return true;
        }

        public static string GetXmlFromXdocument(XDocument doc)
        {
            // XDocument.ToString leaves out the declaration, so it is prepended here; a document
            // without one adds nothing.
            return doc.Declaration + doc.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Об'єкти оподаткування платника (з ПРРО), якому належить ключ касира: Response = ResponseObjects
        /// </summary>
        public void GetObjects(LoadDataDelegate callback)
        {
            // The call takes no arguments. Which objects come back follows from the key that signs
            // the call.
            Run(callback, res => Cmd<ResponseObjects>(new POSTerminalCall("Objects")));
        }

        /// <summary>
        /// Стан ПРРО: Response = RequestStatusRRO
        /// </summary>
        public void GetRegistrarState(LoadDataDelegate callback, long numFiscal)
        {
            // The fiscal number travels as its decimal string.
            Run(callback, res => Cmd<RequestStatusRRO>(new POSTerminalCall("TransactionsRegistrarState", numFiscal.ToString())));
        }

        public RequestLastShiftTotals GetLastShiftTotals(OfflineRequestDelegate offline)
        {
            // Unlike the Get methods, this runs synchronously on the caller's thread and throws on
            // failure. RegisterZRep calls it inside Register's worker.
            return Cmd<RequestLastShiftTotals>(new POSTerminalCall("LastShiftTotals", CashRegisterItem.NumFiscal.ToString()));
        }

        #endregion

        #region Документи

        /// <summary>
        /// Шапка з платника, точки продажу, ПРРО та касира (власника ключа)
        /// </summary>
        private static CHECK MakeCheck(POSCheckDocumentType type, POSCheckDocumentSubType subType, long nextLocalNum)
        {
            // The synchronized time fills both ORDERDATE (ddMMyyyy) and ORDERTIME (HHmmss): 5
            // March 2024 14:07:09 gives 05032024 and 140709.
            DateTime now = SyncDate.SyncNow();
            // TaxObject and CashRegisterItem must already be set. Leading zeros of TIN are
            // trimmed, so 0012345678 becomes 12345678, and a null Tin stays null. CASHIER is the
            // name from the loaded key, or null when none is loaded.
            return new CHECK
            {
                OFLSID = 0,
                CHECKHEAD = new CHECKHEAD
                {
                    DOCTYPE = (int)type,
                    DOCSUBTYPE = (int)subType,
                    UID = Guid.NewGuid(),
                    TIN = TaxObject.Tin?.TrimStart('0'),
                    IPN = TaxObject.Ipn,
                    ORGNM = TaxObject.OrgName,
                    POINTNM = TaxObject.Name,
                    POINTADDR = TaxObject.Address,
                    ORDERDATE = now.ToString("ddMMyyyy", CultureInfo.InvariantCulture),
                    ORDERTIME = now.ToString("HHmmss", CultureInfo.InvariantCulture),
                    ORDERNUM = nextLocalNum,
                    CASHDESKNUM = CashRegisterItem.NumLocal.ToString(),
                    CASHREGISTERNUM = CashRegisterItem.NumFiscal.ToString(),
                    CASHIER = Crypto.Cert?.Name,
                    VER = 1
                }
            };
        }

        /// <summary>
        /// Чек продажу або повернення: рядки - копії товарів, підсумок, податки за літерами, оплата
        /// (без неї - один рядок готівкою).
        /// </summary>
        private static CHECK MakeSale(POSCheckDocumentSubType subType, long nextLocalNum, List<CHECKBODY> wares, List<CHECKPAY> payments, string orderRetNum)
        {
            CHECK check = MakeCheck(POSCheckDocumentType.SaleGoods, subType, nextLocalNum);
            check.CHECKHEAD.ORDERRETNUM = orderRetNum;
            // Items are cloned so later edits to the caller's list do not change the document; a
            // null list gives an empty body.
            check.CHECKBODY = (wares ?? new List<CHECKBODY>()).Select(w => w.Clone()).ToArray();
            foreach (CHECKBODY b in check.CHECKBODY)
            {
                // LETTERS falls back to the single tax letter when unset; it is printed next to
                // the line's cost.
                b.LETTERS = b.LETTERS ?? b.LETTER;
            }
            // The total sums each line's COST string parsed invariantly, so "12.50" and "7.50"
            // give 20.00. A null or non-numeric COST throws inside Register's worker.
            decimal sum = check.CHECKBODY.Sum(b => decimal.Parse(b.COST, CultureInfo.InvariantCulture));
            check.CHECKTOTAL = new CHECKTOTAL { _SUM = sum };
            // Without payments, a single cash row covers the whole total, with the same amount
            // recorded as provided.
            check.CHECKPAY = payments?.ToArray() ?? new[] { new CHECKPAY { ROWNUM = 1, PAYFORMNM = "ГОТІВКА", _SUM = sum, _SUMPROVIDED = sum } };
            // ПДВ входить у ціну: податок = оборот * ставка / (100 + ставка)
            check.CHECKTAX = check.CHECKBODY.Where(b => !string.IsNullOrWhiteSpace(b.LETTER)).GroupBy(b => b.LETTER).Select((g, i) =>
            {
                // Lines without a letter are left out of the taxes. Lines are grouped by letter,
                // each group uses the rate of its first line, and rows are numbered from 1 in
                // group order.
                decimal turnover = g.Sum(b => b._COST), prc = g.First().LETTER_PRC;
                // For example, a turnover of 120.00 at 20% gives 120 * 20 / 120 = 20.00. The
                // result is rounded to two decimals, with halves away from zero.
                return new CHECKTAX { ROWNUM = i + 1, TYPE = 0, NAME = "ПДВ", LETTER = g.Key, _PRC = prc, _TURNOVER = turnover, _SUM = Math.Round(turnover * prc / (100 + prc), 2, MidpointRounding.AwayFromZero) };
            }).ToArray();
            return check;
        }

        public void OpenShift(LoadDataDelegate callback, OfflineRequestDelegate offline, long nextLocalNum)
        {
            // Opening and closing a shift are bare headers, with no body, totals or payments.
            Register(callback, offline, nextLocalNum, n => MakeCheck(POSCheckDocumentType.OpenShift, POSCheckDocumentSubType.CheckGoods, n));
        }

        public void CloseShift(LoadDataDelegate callback, OfflineRequestDelegate offline, long nextLocalNum)
        {
            Register(callback, offline, nextLocalNum, n => MakeCheck(POSCheckDocumentType.CloseShift, POSCheckDocumentSubType.CheckGoods, n));
        }

        public void SendFiscalCheck(LoadDataDelegate callback, OfflineRequestDelegate offline, long nextLocalNum, List<CHECKBODY> wares, List<CHECKPAY> payments)
        {
            Register(callback, offline, nextLocalNum, n => MakeSale(POSCheckDocumentSubType.CheckGoods, n, wares, payments, null));
        }

        /// <summary>
        /// Повернення (DOCSUBTYPE 1); orderRetNum - фіскальний номер чека продажу, що повертається.
        /// </summary>
        public void SendExpenseCheck(LoadDataDelegate callback, OfflineRequestDelegate offline, long nextLocalNum, List<CHECKBODY> wares, string orderRetNum, List<CHECKPAY> payments = null)
        {
            Register(callback, offline, nextLocalNum, n => MakeSale(POSCheckDocumentSubType.CheckReturn, n, wares, payments, orderRetNum));
        }

        public void SendServiceIntroductionCheck(LoadDataDelegate callback, OfflineRequestDelegate offline, long nextLocalNum, List<CHECKBODY> body)
        {
            // Deposit and issue differ only in the subtype passed on.
            SendService(callback, offline, POSCheckDocumentSubType.ServiceDeposit, nextLocalNum, body);
        }

        public void SendServiceIssuanceCheck(LoadDataDelegate callback, OfflineRequestDelegate offline, long nextLocalNum, List<CHECKBODY> body)
        {
            SendService(callback, offline, POSCheckDocumentSubType.ServiceIssue, nextLocalNum, body);
        }

        private void SendService(LoadDataDelegate callback, OfflineRequestDelegate offline, POSCheckDocumentSubType subType, long nextLocalNum, List<CHECKBODY> body)
        {
            // Сума приходить у _COST: геттер COST перераховує її з кількості й ціни, тому його не читаємо.
            decimal sum = body.Sum(b => b._COST);
            // sum was computed from body before this call, on the caller's thread, so a null body
            // throws before Register starts. The check carries only the total, with no item rows.
            Register(callback, offline, nextLocalNum, n =>
            {
                CHECK check = MakeCheck(POSCheckDocumentType.SaleGoods, subType, n);
                check.CHECKTOTAL = new CHECKTOTAL { _SUM = sum };
                return check;
            });
        }

        /// <summary>
        /// Z-звіт відкритої зміни з підсумків, які зареєстрував сервер (офлайн - без них: їх
        /// заповнює повернення в онлайн)
        /// </summary>
        public void RegisterZRep(LoadDataDelegate callback, OfflineRequestDelegate offline, long nextLocalNum)
        {
            Register(callback, offline, nextLocalNum, n =>
            {
                // A check header is built only to reuse its number, time and requisites. Its
                // document type is discarded, and the UID is carried over as text.
                CHECKHEAD h = MakeCheck(POSCheckDocumentType.SaleGoods, POSCheckDocumentSubType.CheckGoods, n).CHECKHEAD;
                ZREP zRep = new ZREP
                {
                    OFLSID = 0,
                    ZREPHEAD = new ZREPHEAD { UID = h.UID.ToString(), TIN = h.TIN, IPN = h.IPN, ORGNM = h.ORGNM, POINTNM = h.POINTNM, POINTADDR = h.POINTADDR, ORDERDATE = h.ORDERDATE, ORDERTIME = h.ORDERTIME, ORDERNUM = h.ORDERNUM, CASHDESKNUM = h.CASHDESKNUM, CASHREGISTERNUM = h.CASHREGISTERNUM, CASHIER = h.CASHIER, VER = h.VER }
                };
                // Online, totals come from the server's LastShiftTotals on this worker thread.
                // Offline, or when the server returns no Totals, an empty ShiftTotals leaves the
                // sales and return sections null.
                return FillFromTotals(zRep, (OfflineMode ? null : GetLastShiftTotals(offline))?.Totals ?? new ShiftTotals());
            });
        }

        public ZREP FillFromTotals(ZREP zRep, ShiftTotals totals)
        {
            // Sales and returns are mapped separately; a missing section stays null rather than
            // being zero-filled.
            zRep.ZREPREALIZ = ToZPay(totals.Real);
            zRep.ZREPRETURN = ToZPay(totals.Ret);
            zRep.ZREPBODY = new ZREPBODY { _SERVICEINPUT = totals.ServiceInput, _SERVICEOUTPUT = totals.ServiceOutput };
            return zRep;
        }

        private static ZPay ToZPay(ShiftTotalsOrderType t)
        {
            if (t == null)
            {
                return null;
            }
            // Payment and tax rows are renumbered from 1 in the order the server sent them; null
            // lists stay null.
            return new ZPay
            {
                _SUM = t.Sum,
                ORDERSCNT = t.OrdersCount,
                PAYFORMS = t.PayForm?.Select((p, i) => new ZREPPAY { ROWNUM = i + 1, PAYFORMCD = p.PayFormCd, PAYFORMNM = p.PayFormNm, _SUM = p.Sum }).ToArray(),
                TAXES = t.Tax?.Select((x, i) => new ZREPTAX { ROWNUM = i + 1, TYPE = x.Type, NAME = x.Name, LETTER = x.Letter, _PRC = x.Prc, SIGN = x.Sign, _TURNOVER = x.Turnover, _SourceSum = x.SourceSum, _SUM = x.Sum }).ToArray()
            };
        }

        #endregion

        #region Збереження

        /// <summary>
        /// Зберігає й завжди викликає callback (error = true, якщо збереження не вдалося)
        /// </summary>
        private static void Save(Action save, object obj, Core.Events.ModifyObjDelegate callback)
        {
            // Exceptions from the save action are logged and turned into error = true. The
            // callback then runs on the calling thread either way.
            bool error = false;
            try
            {
                save();
            }
            catch (Exception e)
            {
                Logger.LogException("POSTerminalService", e);
                error = true;
            }
            callback?.Invoke(error, obj);
        }

        public void SaveCheck(CHECK check, Core.Events.ModifyObjDelegate callback)
        {
            _SaveCheck(check, callback);
        }

        public static void _SaveCheck(CHECK check, Core.Events.ModifyObjDelegate callback)
        {
            // Persistence goes through Store.SaveCheck; unlike SaveZRep, no history list is
            // touched here.
            Save(() => Store.SaveCheck(check), check, callback);
        }

        public void SaveZRep(ZREP zRep, Core.Events.ModifyObjDelegate callback)
        {
            Save(() =>
            {
                // The report joins history only after the store has returned its ID, so a failed
                // write leaves history unchanged.
                zRep.idData = ServerStore.addData(zRep, StoreType.ZREP);
                HistoryZReps.Add(zRep);
            }, zRep, callback);
        }

        #endregion

        #region Чеки покупця

        /// <summary>
        /// Збережений чек покупця за фіскальним (або офлайн) номером, або null
        /// </summary>
        public CHECK PresentMyCheck(string id)
        {
            // An exact string comparison against DocumentTaxNum; the first match wins.
            return HistoryMyChecks.FirstOrDefault(c => c.DocumentTaxNum == id);
        }

        /// <summary>
        /// Документ з сервера за номером ПРРО і фіскальним номером: Response = CHECK із сертифікатами
        /// підписувача в CertList, або, поки сервер його не має, заготовка NotLoaded з текстом
        /// сервера в Message.
        /// </summary>
        public void GetCheckRequest(LoadDataDelegate callback, long registrarFiscalNum, string docFiscalNum)
        {
            Run(callback, res =>
            {
                // Arguments are the register's fiscal number and the document's. The call is
                // signed only when a cashier key is loaded.
                ResponseCheckExt reply = Cmd<ResponseCheckExt>(new POSTerminalCall("Check", registrarFiscalNum, docFiscalNum));
                // A refused lookup is not an error. Run still reports OK, with a placeholder check
                // marked NotLoaded that keeps both numbers and the request time, and the server's
                // text in Message.
                if (reply.ResultCode != DocumentRequestResultCode.Ok)
                {
                    res.Message = reply.ResultText;
                    return new CHECK { NotLoaded = true, OfflineTaxNum = docFiscalNum, OfflineRegistrarTaxNum = registrarFiscalNum, OfflineDtCreate = DateTime.Now };
                }
                byte[] signed = Convert.FromBase64String(reply.Data);
                // reply.Data is the signed container in Base64. Its inner data is the check XML,
                // and certs are the signer certificates.
                Crypto.ParseP7S(signed, out List<byte[]> certs, out byte[] data);
                CHECK check;
                using (MemoryStream stream = new MemoryStream(data))
                {
                    check = (CHECK)new XmlSerializer(typeof(CHECK)).Deserialize(stream);
                }
                // онлайн-документ не містить свого фіскального номера: його дав сервер
                if (string.IsNullOrWhiteSpace(check.CHECKHEAD.ORDERTAXNUM))
                {
                    check.CHECKHEAD.ORDERTAXNUM = docFiscalNum;
                }
                // The complete signed bytes are kept, so the stored check holds its signed form.
                check.XML = signed;
                // Each signer certificate is decoded; GetHtmlCheck prints their common names.
                res.CertList = certs.Select(c => CSP.GetCertificateInfo(c)).ToList();
                return check;
            });
        }

        public void SaveMyCheck(CHECK check, Core.Events.ModifyObjDelegate callback)
        {
            Save(() =>
            {
                // Set before adding to the store, so the stored copy carries the flag.
                check.IsMyCheck = true;
                check.idData = ServerStore.addData(check, StoreType.MYCHECK);
                HistoryMyChecks.Add(check);
            }, check, callback);
        }

        public void DelMyCheck(CHECK check, Core.Events.ModifyObjDelegate callback)
        {
            Save(() =>
            {
                // Deletes by store ID, then removes the same object from the in-memory list.
                ServerStore.delData(null, check.idData);
                HistoryMyChecks.Remove(check);
            }, check, callback);
        }

        #endregion

        #region Офлайн

        public static void SetNextCheckNum(long n)
        {
            NextLocalNum = n;
        }

        public static long GetNextCheckNum()
        {
            return NextLocalNum;
        }

        public static void SetNextOfflineCheckNum(long n)
        {
            _nextOfflineNum = n;
        }

        /// <summary>
        /// Офлайн-номер має вигляд "сесія.номер у сесії.контрольне число"; повертає середню частину
        /// або 0.
        /// </summary>
        public static long ParseLocalOfflineNum(string orderTaxNum)
        {
            string[] parts = orderTaxNum?.Split('.');
            // For example, "101.7.4321" gives 7. Null, a different number of parts or a
            // non-numeric middle part gives 0.
            return parts?.Length == 3 && long.TryParse(parts[1], out long num) ? num : 0;
        }

        /// <summary>
        /// PREVDOCHASH: SHA-256 (hex) попереднього документа, як його збережено (підписаним)
        /// </summary>
        public static string GetHash(byte[] prevDoc)
        {
            // Lower-case hex of SHA-256 over the stored signed bytes. No previous document gives a
            // null hash.
            return prevDoc == null ? null : Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(prevDoc)).ToLowerInvariant();
        }

        /// <summary>
        /// Офлайн-номер наступного документа сесії. Контрольне число - з seed сесії та реквізитів
        /// документа: перші 4 байти SHA-256 від "seed,ORDERDATE,ORDERTIME,ORDERNUM,CASHREGISTERNUM,PREVDOCHASH"
        /// (UTF-8) як uint, mod 9999, + 1.
        /// </summary>
        public static string MakeOfflineNum<T>(T doc)
        {
            string[] fields;
            // Any T that is not a CHECK is cast to ZREP, so other types throw.
            if (doc is CHECK check)
            {
                fields = new[] { check.CHECKHEAD.ORDERDATE, check.CHECKHEAD.ORDERTIME, check.CHECKHEAD.ORDERNUM.ToString(), check.CHECKHEAD.CASHREGISTERNUM, check.CHECKHEAD.PREVDOCHASH };
            }
            else
            {
                ZREPHEAD h = ((ZREP)(object)doc).ZREPHEAD;
                fields = new[] { h.ORDERDATE, h.ORDERTIME, h.ORDERNUM.ToString(), h.CASHREGISTERNUM, h.PREVDOCHASH };
            }
            // The session seed comes first, followed by the five fields joined with commas. A null
            // field adds nothing between its commas.
            byte[] hash = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(RROState.OfflineSeed + "," + string.Join(",", fields)));
            // The first four hash bytes are read in machine byte order. Taking the value mod 9999
            // and adding 1 keeps the check number in 1..9999. The in-session counter is
            // post-incremented: session 101 at counter 7 gives "101.7.x", and the next document
            // gets 8.
            return RROState.OfflineSessionId + "." + (_nextOfflineNum++) + "." + (BitConverter.ToUInt32(hash, 0) % 9999 + 1);
        }

        /// <summary>
        /// Документ початку/кінця офлайн-сесії, підписаний (XML заповнено)
        /// </summary>
        public static CHECK MakeOfflineSessionCheck(POSCheckDocumentType type, DateTime? dt, long? orderNum)
        {
            // Without orderNum the current NextLocalNum is used. A given dt replaces the
            // synchronized time in both date and time fields.
            CHECK check = MakeCheck(type, POSCheckDocumentSubType.CheckGoods, orderNum ?? NextLocalNum);
            if (dt != null)
            {
                check.CHECKHEAD.ORDERDATE = dt.Value.ToString("ddMMyyyy", CultureInfo.InvariantCulture);
                check.CHECKHEAD.ORDERTIME = dt.Value.ToString("HHmmss", CultureInfo.InvariantCulture);
            }
            // ToOffline numbers and signs the check in place; the ticket it returns is not needed
            // here.
            ToOffline(check);
            return check;
        }

        /// <summary>
        /// Офлайн-документ: сесія, PREVDOCHASH попереднього документа, офлайн-номер. Чек підписується;
        /// Z-звіт лишається непідписаним, доки повернення в онлайн не заповнить його підсумки.
        /// Квитанція - як від сервера, з офлайн-номером.
        /// </summary>
        private static TICKET ToOffline(object doc)
        {
            if (doc is CHECK check)
            {
                check.OFLSID = RROState.OfflineSessionId;
                check.CHECKHEAD.OFFLINE = true;
                // PREVDOCHASH chains to the document saved under ORDERNUM - 1: a check, or failing
                // that a Z-report. If neither exists, the hash is null.
                check.CHECKHEAD.PREVDOCHASH = GetHash(Store.GetCheckXML(check.CHECKHEAD.ORDERNUM - 1) ?? Store.GetZRepXML(check.CHECKHEAD.ORDERNUM - 1));
                check.CHECKHEAD.ORDERTAXNUM = MakeOfflineNum(check);
                // Signing must come after the hash and the number are set, because both sit in the
                // signed XML and the number's check digit depends on the hash. OfflineMode is
                // already set, so no timestamp is requested.
                check.XML = Sign(check.WriteByteArray());
                return new TICKET { UID = check.CHECKHEAD.UID.ToString(), ORDERNUM = check.CHECKHEAD.ORDERNUM.ToString(), ORDERTAXNUM = check.CHECKHEAD.ORDERTAXNUM };
            }
            ZREP zRep = (ZREP)doc;
            zRep.OFLSID = RROState.OfflineSessionId;
            zRep.ZREPHEAD.OFFLINE = true;
            // A Z-report chains only to a check saved under the previous number.
            zRep.ZREPHEAD.PREVDOCHASH = GetHash(Store.GetCheckXML(zRep.ZREPHEAD.ORDERNUM - 1));
            zRep.ZREPHEAD.ORDERTAXNUM = MakeOfflineNum(zRep);
            return new TICKET { UID = zRep.ZREPHEAD.UID, ORDERNUM = zRep.ZREPHEAD.ORDERNUM.ToString(), ORDERTAXNUM = zRep.ZREPHEAD.ORDERTAXNUM };
        }

        /// <summary>
        /// Надсилає пакет офлайн-документів; відмова сервера - ServerDataError.
        /// </summary>
        public static TICKET SendChunk(POSPackage pkg, OfflineRequestDelegate offline)
        {
            // The package bytes are already signed; SendSigned parses the server's signed ticket.
            return SendSigned("/pck", pkg.Data);
        }

        #endregion

        #region Відображення

        /// <summary>
        /// Назва платника для друку: фізособі-підприємцю (РНОКПП з 10 цифр) додається "ФОП".
        /// </summary>
        public static string OrgNameNormalize(string orgName, string tin)
        {
            string name = orgName?.Trim();
            // For example, "Shop" with a 10-character tin gives "ФОП Shop". Only the tin's length
            // is checked. An empty name, a tin of another length, or a name already starting with
            // ФОП in any case is returned trimmed but otherwise unchanged.
            if (!string.IsNullOrEmpty(name) && tin?.Length == 10 && !name.StartsWith("ФОП", StringComparison.OrdinalIgnoreCase))
            {
                name = "ФОП " + name;
            }
            return name;
        }

        /// <summary>
        /// Серію паспорта, записану в сертифікаті латиницею (особи без РНОКПП), повертає до кирилиці.
        /// </summary>
        public static string UnTranslitEdrpou(string code)
        {
            const string lat = "ABCEHIKMOPTX", cyr = "АВСЕНІКМОРТХ";
            // Upper-cases first, then maps each of the twelve Latin letters to the Cyrillic letter
            // at the same position: "ab123456" becomes Cyrillic "АВ123456". Other characters pass
            // through unchanged.
            return code == null ? null : new string(code.ToUpper().Select(ch => lat.IndexOf(ch) >= 0 ? cyr[lat.IndexOf(ch)] : ch).ToArray());
        }

        private static string Row(string left, string right)
        {
            // One two-column table row, 70/30, with the text aligned left and the amount right.
            return "<TR VALIGN=TOP><TD WIDTH=70%><P ALIGN=LEFT>" + left + "</P></TD><TD WIDTH=30%><P ALIGN=RIGHT>" + right + "</P></TD></TR>";
        }

        /// <summary>
        /// Заповнює шаблон чека (Check2.html): #DOCTYPE#, #TIME#, #NAMEFOP#, #NAMESHOP#, #ADDRESS#,
        /// #TIN#, #IPN#, #CASHIER#, #ORDERTAXNUM#, &lt;!--#RROFN#--&gt;, &lt;!--#DOCFN#--&gt;,
        /// &lt;!--#CHECK#--&gt; (рядки таблиці: товари, сума, податки, оплата), &lt;!--#SIGNED#--&gt;.
        /// </summary>
        public static string GetHtmlCheck(CHECK check, string htmlTemplate)
        {
            CHECKHEAD h = check.CHECKHEAD;
            // The title is picked by DOCSUBTYPE only for sale documents: subtype 1 gives
            // ВИДАТКОВИЙ ЧЕК. Other document types and out-of-range subtypes give an empty title.
            string[] titles = { "ФІСКАЛЬНИЙ ЧЕК", "ВИДАТКОВИЙ ЧЕК", "СЛУЖБОВЕ ВНЕСЕННЯ", "СЛУЖБОВЕ ВНЕСЕННЯ", "СЛУЖБОВА ВИДАЧА", "СТОРНО" };
            StringBuilder sb = new StringBuilder();
            foreach (CHECKBODY b in check.CHECKBODY ?? new CHECKBODY[0])
            {
                // The unit price prints PRICECHECK when its numeric value is positive, and PRICE
                // otherwise.
                sb.Append(Row(WebUtility.HtmlEncode(b.NAME) + "<br/>" + b.AMOUNT + " x " + (b._PRICECHECK > 0 ? b.PRICECHECK : b.PRICE), b.COST + " " + b.LETTERS));
            }
            // A missing total prints 0.00.
            sb.Append(Row("<B>СУМА, ГРН</B>", "<B>" + (check.CHECKTOTAL?.SUM ?? "0.00") + "</B>"));
            foreach (CHECKTAX t in check.CHECKTAX ?? new CHECKTAX[0])
            {
                sb.Append(Row(t.NAME + " " + t.LETTER + " " + t.PRC + "%", t.SUM));
            }
            foreach (CHECKPAY p in check.CHECKPAY ?? new CHECKPAY[0])
            {
                sb.Append(Row(p.PAYFORMNM, p.SUM));
            }
            // Signer names appear only for checks that came with certificates; an empty or missing
            // list leaves that marker empty.
            string signed = check.CertList?.Count > 0 ? "<p align='CENTER' style='margin-bottom: 0cm'>" + Language.POSTerminal.Menu.Signed + ": " + string.Join(", ", check.CertList.Select(c => WebUtility.HtmlEncode(c.subject?.commonName))) + "</p>" : "";
            // Placeholders are plain string replacements applied in this order, and every
            // occurrence is replaced. Markers missing from the template are skipped. The document
            // number is marked "(офлайн)" when the header's OFFLINE flag is set.
            return htmlTemplate.Replace("#DOCTYPE#", h.DOCTYPE == (int)POSCheckDocumentType.SaleGoods && h.DOCSUBTYPE >= 0 && h.DOCSUBTYPE < titles.Length ? titles[h.DOCSUBTYPE] : "")
                .Replace("#TIME#", check.DocumentDtCreate.ToString("dd.MM.yyyy HH:mm:ss"))
                .Replace("#NAMEFOP#", OrgNameNormalize(h.ORGNM, h.TIN))
                .Replace("#NAMESHOP#", h.POINTNM)
                .Replace("#ADDRESS#", h.POINTADDR)
                .Replace("#TIN#", "ІД: " + h.TIN)
                .Replace("#IPN#", string.IsNullOrWhiteSpace(h.IPN) ? "" : "<p align=\"CENTER\" style=\"margin-bottom: 0cm\">ПН: " + h.IPN + "</p>")
                .Replace("#CASHIER#", h.CASHIER)
                .Replace("<!--#RROFN#-->", "<p align='CENTER' style='margin-bottom: 0cm'>" + Language.POSTerminal.Menu.RegistrarFiscalNumber + h.CASHREGISTERNUM + "</p>")
                .Replace("<!--#DOCFN#-->", "<p align='CENTER' style='margin-bottom: 0cm'>" + Language.POSTerminal.Menu.DocumentFiscalNumber + check.DocumentTaxNum + (h.OFFLINE ? " (офлайн)" : "") + "</p>")
                .Replace("#ORDERTAXNUM#", check.DocumentTaxNum)
                .Replace("<!--#CHECK#-->", sb.ToString())
                .Replace("<!--#SIGNED#-->", signed);
        }

        #endregion
    }
}
