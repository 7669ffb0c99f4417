/*
 * Sends commands to a server over HTTP POST and hands the parsed answers back through callbacks
 * queued on the main thread. Each DoCmd overload fills in defaults and calls one full overload.
 * That overload checks the user, crypto and network state, registers an ActiveThread in the shared
 * threadPool and starts a worker. The worker builds the form body in SetupParameters, posts it in
 * HttpPost, and wraps the reply in ServerResponce, which decrypts the nested payload and sorts
 * errors by level. On completion the callback is queued and the entry leaves the pool; waitAll,
 * Cancel and VerifyTimeOut all work on that pool. CookieParser reads Set-Cookie headers from the
 * first reply that has them, and KeepAlive and PCKeepAlive send keep-alive commands that do not
 * overlap and raise an event with any returned messages.
 */
using Core.Common;
using Language;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Core.ServerIO
{
    /// <summary>
    /// Turns raw Set-Cookie header text into Cookie objects by hand, reading only name, value,
    /// domain, expires and path. Any other attribute, such as secure or HttpOnly, matches no case
    /// in the switch and is dropped.
    /// </summary>
    public static class CookieParser
    {
        public static CookieCollection FindDomainCookies(WebHeaderCollection headers)
        {
            CookieCollection retColl = new CookieCollection();
            for (int i = 0; i < headers.Count; ++i)
            {
                // The key is compared by exact text, so a header stored under other casing is not
                // read here.
                if ("Set-Cookie" == headers.AllKeys[i])
                {
                    string cookie = headers[headers.AllKeys[i]];
                    if (cookie.Contains(","))
                    {
                        // Several cookies can arrive in one comma-joined Set-Cookie value, and an
                        // expires date also has a comma after the weekday. This drops that comma
                        // so the split on ',' below separates cookies only, e.g. "a=1;
                        // expires=Wed, 09-Jun-YYYY 10:18:14 GMT, b=2" gives "expires=Wed
                        // 09-Jun-..." followed by "b=2". The date parts may also be separated by
                        // spaces ("Wed, 09 Jun YYYY 10:18:14 GMT").
                        string pattern = @"(?<day>expires=[A-Z,a-z]{3}),(?<date>\s\d{2}[\s-][A-Z,a-z]{3}[\s-]\d{4}\s\d{2}:\d{2}:\d{2}\sgmt)";
                        string replacement = @"${day}${date}";
                        cookie = Regex.Replace(cookie, pattern, replacement, RegexOptions.IgnoreCase);
                    }
                    string[] cookies = cookie.Split(',');
                    for (int c = 0; c < cookies.Length; ++c) 
                    {
                        Cookie newCookie = new Cookie();
                        string[] parts = cookies[c].Split(';');
                        foreach (string part in parts)
                        {
                            // Every '=' splits the segment, so only the text between the first and
                            // second '=' reaches cookieSplit[1]. The name=value segment also
                            // passes through this switch, so a cookie named domain, expires or
                            // path is read as that attribute as well.
                            string[] cookieSplit = part.Trim().Split('=');
                            cookieSplit[0] = cookieSplit[0].ToLower();
                            switch (cookieSplit[0])
                            {
                                case "domain":
                                    newCookie.Domain = part.Split('=')[1];
                                break;
                                case "expires":
                                    string dt = cookieSplit[1];
                                    // Puts back the comma that was removed earlier, after the
                                    // weekday, giving "Wed, 09-Jun-YYYY 10:18:14 GMT" for
                                    // Convert.ToDateTime. A date it cannot parse throws
                                    // FormatException. Inside HttpPost that exception lands in the
                                    // generic catch and becomes an Internal error response.
                                    dt = Regex.Replace(dt, @"(?<day>(sun|mon|tue|wed|thu|fri|sat))", @"${day},", RegexOptions.IgnoreCase);
                                    newCookie.Expires = System.Convert.ToDateTime(dt);
                                break;
                                case "path":
                                    newCookie.Path = cookieSplit[1];
                                break;
                            }
                        }
                        // The first ';' segment is always taken as name=value, whatever attribute
                        // order follows. Only the first '=' splits name from value. A value with no
                        // '=' makes the [1] index throw.
                        parts[0] = parts[0].Trim();
                        newCookie.Name = parts[0].Split('=')[0];
                        newCookie.Value = parts[0].Split(new[] { '=' }, 2)[1];
                        retColl.Add(newCookie);
                    }
                }
            }
            return retColl;
        }
    }

    /// <summary>
    /// Static keep-alive state. LastAlivDate holds the time of the last successful keep-alive, or
    /// of Start. IncomingMessage passes on any client messages the server returns with the answer.
    /// </summary>
    public static class KeepAlive
    {
        public static DateTime LastAlivDate;
  
        private static bool _WaitResp;
        public delegate void MessageHandler(List<ClientMsgItem> messages);
        public static event MessageHandler IncomingMessage;

        /// <summary>
        /// Calls Stop first, then resets LastAlivDate. Time since the last success is therefore
        /// counted from Start until the first answer arrives.
        /// </summary>
        public static void Start()
        {
            Stop();
            LastAlivDate = DateTime.Now;
        }
        
        public static void Stop()
        {
        }

        /// <summary>
        /// Sends keepAlive through the default overload, with scrypt encryption, an empty parameter
        /// set and the default timeout. With no current user, or with the network off, DoCmd calls
        /// back at once with an error, and that callback clears _WaitResp again.
        /// </summary>
        private static void Alive(object e)
        {
            if (Config.isOffline) return;
            // This flag keeps keep-alive requests from overlapping. It is cleared when the callback
            // runs, whatever the result.
            if (_WaitResp) return;
            _WaitResp = true;

            ServerExchange.DoCmd(ServerCmd.keepAlive, result =>
            {
                if (!result.isError)
                {
                    // Only a non-error answer moves LastAlivDate forward. Network, server and
                    // parse failures leave it at the previous success.
                    LastAlivDate = DateTime.Now;
                    List<ClientMsgItem> messages = result[typeof(List<ClientMsgItem>)] as List<ClientMsgItem>;
                    if (messages != null&&messages.Count>0)
                    {
                        OnIncomingMessage(messages);
                    }
                }
                _WaitResp = false;
            });
        }

        private static void OnIncomingMessage(List<ClientMsgItem> messages)
        {
            if (IncomingMessage != null) IncomingMessage(messages);
        }
    }

    /// <summary>
    /// Same no-overlap pattern as KeepAlive, but for pcKeepAlive. The request is sent unencrypted
    /// with PCSessionKey as its only caller parameter, and no last-alive time is kept.
    /// </summary>
    public static class PCKeepAlive
    {
        private static bool _WaitResp;
        public delegate void MessageHandler(List<ClientMsgItem> messages);
        public static event MessageHandler IncomingMessage;

        public static void Start()
        {
            Stop();
        }

        public static void Stop()
        {
        }

        private static void Alive(object e)
        {
            if (Config.isOffline) return;
            if (_WaitResp) return;
            _WaitResp = true;

            // This uses the (cmd, rtype, success, parameters, waitAll) overload.
            // EncryptRequestType.none skips the user and crypto checks in DoCmd. With waitAll
            // true, the worker holds the request until it is the only entry in the pool. A new
            // dictionary is built on each call because SetupParameters writes "cmd" into it.
            ServerExchange.DoCmd(ServerCmd.pcKeepAlive, EncryptRequestType.none, result =>
            {
                if (!result.isError)
                {
                    List<ClientMsgItem> messages = result[typeof(List<ClientMsgItem>)] as List<ClientMsgItem>;
                    if (messages != null && messages.Count > 0)
                    {
                        OnIncomingMessage(messages);
                    }
                }
                _WaitResp = false;
            }, new Dictionary<string, object>()
            {
                {"PCSessionKey", CurentUser.PCsessionKey }
            }, true);
        }

        private static void OnIncomingMessage(List<ClientMsgItem> messages)
        {
            if (IncomingMessage != null) IncomingMessage(messages);
        }
    }

    /// <summary>
    /// One message returned with a keep-alive answer. Msg holds a payload whose JSON shape depends
    /// on MsgType.
    /// </summary>
    public class ClientMsgItem
    {
        public ClientMsgType MsgType;
        public DateTime MsgDate;
        public string Msg;

        public ClientMsgFinishPayDelay GetFinishPayDelay()
        {
            // Returns null for any other message type or for a blank payload, so callers can test
            // the result instead of checking MsgType first.
            if (MsgType != ClientMsgType.FinishPayDelay || String.IsNullOrWhiteSpace(Msg))
            {
                return null;
            }
            return JSON.Deserialize(Msg, typeof(ClientMsgFinishPayDelay)) as ClientMsgFinishPayDelay;
        }
    }

    public class ClientMsgFinishPayDelay
    {
        public long OpType;
        public string Msg;
    }

    /// <summary>
    /// Result of one command. errLvl tells where an error arose: ServerInternal from the outer
    /// errorCode, ServerExternal from msg.errcode, and Internal for failures on the client side
    /// (network, timeout, read or parse). data holds the inner msgdata, or string.Empty when there
    /// is none; the accessors below cast it to a Newtonsoft JObject.
    /// </summary>
    public class ServerResponce
    {
        public class ServerAnswer
        {
            public string errorCode;
            public string errorData;
            public ServerData data;
        }

        /// <summary>
        /// Holds either msgdata and msg in plain form, or one of scrypt and zcrypt, each carrying
        /// an encrypted ServerData that replaces this object once decrypted.
        /// </summary>
        public class ServerData
        {
            public object msgdata;
            public string scrypt;
            public string zcrypt;
            public ServerMsg msg; 
        }

        public class ServerMsg
        {
            public string errcode;
            public string errtext;
            public string dump;
            public string state;
        }
    
        public bool isError;
        public object data;
        public string errorCode;
        public string errorMsg;
        public ErrorLevel errLvl;

        /// <summary>
        /// The pool position of the request at send time. Only the JSON constructor sets it, and
        /// the multi-parameter DoCmd sorts its results by it.
        /// </summary>
        public int indx;

        [JsonIgnore]
        public object this[System.Type t]
        {
            get { return JSON.Deserialize(data, t); }
        }
        

        public T Result<T>()
        {
            return (T)JSON.Deserialize(data, typeof(T));
        }
        public void Result<T>(out T ret)
        {
            ret = (T)JSON.Deserialize(data, typeof(T));
        }

        public object Field(string name, System.Type t)
        {
            // data must be a JObject that contains name: a missing name gives a null token, and
            // reading HasValues on it throws. A field holding a plain number, string or bool has
            // no child tokens, and neither does an empty object or array. HasValues is false for
            // all of these, so this returns null for them.
            if (!((Newtonsoft.Json.Linq.JObject) data)[name].HasValues) return null;
            return JSON.Deserialize(((Newtonsoft.Json.Linq.JObject)data)[name], t);
        }

        public Newtonsoft.Json.Linq.JToken Field(string name)
        {
            if (!((Newtonsoft.Json.Linq.JObject) data)[name].HasValues) return null;
            return ((Newtonsoft.Json.Linq.JObject)data)[name];
        }

        public T Field<T>(string name)
        {
            // Unlike the two Field overloads above, this has no HasValues check, so primitive
            // fields convert too. A missing name still throws.
            return ((Newtonsoft.Json.Linq.JObject)data)[name].ToObject<T>();
        }

        public T ToObject<T>()
        {
            return ((Newtonsoft.Json.Linq.JObject)data).ToObject<T>();
        }

        /// <summary>
        /// Parses the raw body in up to three layers: the outer ServerAnswer, an optional encrypted
        /// ServerData, and the inner msg status. Any exception on the way, such as null data or
        /// msg, a failed decryption or invalid JSON, ends in the catch. There it becomes an
        /// Internal error with code "1" and the raw body in errorMsg.
        /// </summary>
        public ServerResponce(string JsonResponce, int indx)
        {
            try
            {
                this.indx = indx;
                var ans = (ServerAnswer)JSON.Deserialize(JsonResponce, typeof(ServerAnswer));
                // An error at this level sets errorMsg only; errorCode stays null and data is not
                // filled.
                if (ans.errorCode != "0")
                {
                    isError = true;
                    errorMsg = ans.errorData;
                    errLvl = ErrorLevel.ServerInternal;
                }
                else
                {
                    
                    // scrypt is checked first, so when both encrypted fields are set only scrypt
                    // is decrypted. The decrypted text is a whole ServerData, so the outer msgdata
                    // and msg are discarded.
                    if (!string.IsNullOrWhiteSpace(ans.data.scrypt)) //EncryptRequestType.scrypt
                    {
                        ans.data = (ServerData)JSON.Deserialize(Crypto.SymmetricDecrypt(ans.data.scrypt), typeof(ServerData));
                    }
                    else if (!string.IsNullOrWhiteSpace(ans.data.zcrypt)) //EncryptRequestType.zcrypt
                    {
                        ans.data = (ServerData)JSON.Deserialize(Crypto.Decrypt(ans.data.zcrypt), typeof(ServerData));
                    }
                    // data is filled before msg.errcode is checked, so an error response can still
                    // carry msgdata.
                    data = string.Empty;
                    if (ans.data.msgdata != null)
                    {
                        data = ans.data.msgdata;
                    }
                    if (ans.data.msg.errcode != "0")
                    {
                        isError = true;
                        errorCode = ans.data.msg.errcode;
                        errorMsg = ans.data.msg.errtext;
                        // dump is used as the message only when errtext is blank.
                        if (string.IsNullOrWhiteSpace(errorMsg) && !string.IsNullOrWhiteSpace(ans.data.msg.dump)) errorMsg = ans.data.msg.dump;

                        errLvl = ErrorLevel.ServerExternal;
                    }
                }
            }
            catch (Exception ex)
            {
                isError = true;
                errorCode = "1";
                errorMsg = "Не возможно разобрать ответ сервера:" + Environment.NewLine + JsonResponce;
                errLvl = ErrorLevel.Internal;
                Logger.LogException("ServerResponce", ex);
            }
            finally 
            {
                // Every error path in this constructor, including the catch, writes one ERROR log
                // line here.
                if (isError) Logger.Write(LogLevel.ERROR, errLvl + ":" + errorCode + Environment.NewLine + errorMsg);
            }
        }

        /// <summary>
        /// Builds an error response without parsing anything and logs it at once. indx stays 0 and
        /// data stays null.
        /// </summary>
        public ServerResponce(string errorcode, string errormsg, ErrorLevel errlvl)
        {
            isError = true;
            errorCode = errorcode;
            errorMsg = errormsg;
            errLvl = errlvl;
            Logger.Write(LogLevel.ERROR, errLvl + ":" + errorCode + Environment.NewLine + errorMsg);
        }
    }

    /// <summary>
    /// threadPool holds every request from DoCmd until its worker completes. Workers, waitAll,
    /// Cancel and VerifyTimeOut all read it, and entries are added and removed under a lock on the
    /// list.
    /// </summary>
    public static class ServerExchange
    {
        public delegate void CmdResult(ServerResponce result);
        public delegate void CmdMultiResult(List<ServerResponce> result);

        public static string Cookies;
        private static readonly List<ActiveThread> threadPool = new List<ActiveThread>();

        #region DoCmd
        /// <summary>
        /// Checks only that a GET to url gets an answer within DefaultTimeOut, and the body is
        /// discarded. The callback runs on the task's thread, not through InvokeOnMainThread. The
        /// request is never added to threadPool, so Cancel and waitAll do not see it.
        /// </summary>
        public static void SendDataGet(string url, CmdResult callback)
        {
            Task.Factory.StartNew(() =>
            {
                ServerResponce tempResp;
                try
                {
                    HttpWebRequest webReq = (HttpWebRequest)WebRequest.Create(url);
                    webReq.Method = "GET";
                    webReq.ContentType = "application/x-www-form-urlencoded; charset=utf-8;";
                    webReq.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.BypassCache);
                    IAsyncResult result = webReq.BeginGetResponse((ar) =>
                    {
                    }, null);

                    // The (int) cast unboxes the value, so Config.Values must hold DefaultTimeOut
                    // as a boxed int. WaitOne reads it as milliseconds.
                    if(!result.AsyncWaitHandle.WaitOne((int)Config.Values["DefaultTimeOut"]))
                    {
                        webReq.Abort();
                        tempResp = new ServerResponce("-1", null, ErrorLevel.ServerExternal) { isError = true };
                        
                    }
                    else
                    {
                        using (var webResp = webReq.EndGetResponse(result)) { }
                        // The object initializer runs after the constructor, so isError ends false
                        // here even though the constructor has set it true and written a log line.
                        tempResp = new ServerResponce("0", null, ErrorLevel.ServerExternal) { isError = false };
                    }
                }
                catch
                {
                    tempResp = new ServerResponce("-1", null, ErrorLevel.ServerExternal) { isError = true };
                }
                callback(tempResp);
            });
        }

        /// <summary>
        /// Only detaches callbacks. The requests keep running and leave the pool as usual, but
        /// wrk_RunWorkerCompleted then logs a cancel instead of calling back. Requests started
        /// after Cancel are not affected.
        /// </summary>
        public static void Cancel()
        {
            lock (threadPool)
            {
                for (int i = 0; i < threadPool.Count; i++) threadPool[i].callback = null;
            }
        }

        /// <summary>
        /// Each convenience overload fills in the defaults: scrypt encryption, timeOut -1 (meaning
        /// DefaultTimeOut), waitAll false and no date converter. Overloads without parameters pass
        /// a new dictionary, because SetupParameters changes the one it is given.
        /// </summary>
        public static void DoCmd(ServerCmd cmd, CmdResult success, Dictionary<string, object> parameters)
        {
            DoCmd(cmd, EncryptRequestType.scrypt, success, parameters, -1);
        }

        public static void DoCmd(ServerCmd cmd, CmdResult success, Dictionary<string, object> parameters, IsoDateTimeConverter converter = null)
        {
            DoCmd(cmd, EncryptRequestType.scrypt, success, parameters, -1, false, converter);
        }

        public static void DoCmd(ServerCmd cmd, CmdResult success, Dictionary<string, object> parameters, int timeOut, bool waitAll)
        {
            DoCmd(cmd, EncryptRequestType.scrypt, success, parameters, timeOut, waitAll, null);
        }

        public static void DoCmd(ServerCmd cmd, CmdResult success, Dictionary<string, object> parameters, int timeOut, IsoDateTimeConverter converter = null)
        {
            DoCmd(cmd, EncryptRequestType.scrypt, success, parameters, timeOut, false, converter);
        }

        public static void DoCmd(ServerCmd cmd, CmdResult success, Dictionary<string, object> parameters, bool waitAll)
        {
            DoCmd(cmd, EncryptRequestType.scrypt, success, parameters, -1, waitAll, null);
        }

        public static void DoCmd(ServerCmd cmd, EncryptRequestType rtype, CmdResult success)
        {
            DoCmd(cmd, rtype, success, new Dictionary<string, object>(), -1);
        }

        public static void DoCmd(ServerCmd cmd, EncryptRequestType rtype, CmdResult success, int timeOut, bool waitAll)
        {
            DoCmd(cmd, rtype, success, new Dictionary<string, object>(), timeOut, waitAll, null);
        }

        public static void DoCmd(ServerCmd cmd, EncryptRequestType rtype, CmdResult success, int timeOut)
        {
            DoCmd(cmd, rtype, success, new Dictionary<string, object>(), timeOut);
        }

        public static void DoCmd(ServerCmd cmd, EncryptRequestType rtype, CmdResult success, bool waitAll)
        {
            DoCmd(cmd, rtype, success, new Dictionary<string, object>(), -1, waitAll, null);
        }

        public static void DoCmd(ServerCmd cmd, CmdResult success)
        {
            DoCmd(cmd, EncryptRequestType.scrypt, success, new Dictionary<string, object>(), -1);
        }

        public static void DoCmd(ServerCmd cmd, CmdResult success, int timeOut, bool waitAll)
        {
            DoCmd(cmd, EncryptRequestType.scrypt, success, new Dictionary<string, object>(), timeOut, waitAll, null);
        }

        public static void DoCmd(ServerCmd cmd, CmdResult success, int timeOut)
        {
            DoCmd(cmd, EncryptRequestType.scrypt, success, new Dictionary<string, object>(), timeOut);
        }

        public static void DoCmd(ServerCmd cmd, CmdResult success, bool waitAll)
        {
            DoCmd(cmd, EncryptRequestType.scrypt, success, new Dictionary<string, object>(), -1, waitAll, null);
        }

        public static void DoCmd(ServerCmd cmd, EncryptRequestType rtype, CmdResult success, Dictionary<string, object> parameters, int timeOut)
        {
            DoCmd(cmd, rtype, success, parameters, timeOut, false, null);
        }

        public static void DoCmd(ServerCmd cmd, EncryptRequestType rtype, CmdResult success, Dictionary<string, object> parameters, bool waitAll)
        {
            DoCmd(cmd, rtype, success, parameters, -1, waitAll, null);
        }

        public static void DoCmd(ServerCmd cmd, EncryptRequestType rtype, CmdResult success, Dictionary<string, object> parameters)
        {
            DoCmd(cmd, rtype, success, parameters, -1);
        }
        
        public static void DoCmd(ServerCmd cmd, CmdMultiResult success, List<Dictionary<string, object>> parameters)
        {
            DoCmd(cmd, EncryptRequestType.scrypt, success, parameters);
        }

        /// <summary>
        /// Starts one request per dictionary, with results.Add as the callback. Started requests
        /// reach results.Add through InvokeOnMainThread, while early failures inside DoCmd call it
        /// directly on this thread. A request whose callback was removed by Cancel never adds its
        /// response, so the list can be shorter than parameters.
        /// </summary>
        public static void DoCmd(ServerCmd cmd, EncryptRequestType rtype, CmdMultiResult success, List<Dictionary<string, object>> parameters)
        {
            List<ServerResponce> results = new List<ServerResponce>();
            foreach (var parameter in parameters)
            {
                DoCmd(cmd, rtype, results.Add, parameter);
            }
            // This waits for the whole pool to empty, not only the requests added here, so
            // unrelated commands delay the callback. A request leaves the pool only after its
            // results.Add is queued on the main thread, so success, queued there too, runs after
            // every result is added. Results are sorted by indx, which comes from the pool
            // position at send time. Error responses built without a JSON body keep indx 0 and
            // sort first.
            waitAll(() => Config.PlatformInfo.InvokeOnMainThread(() => success(results.OrderBy(x => x.indx).ToList()), false));
        }

        /// <summary>
        /// The checks run in this order: drop expired pool entries, the user check for scrypt, the
        /// crypto check for zcrypt, then the network state. The first two call success directly on
        /// the calling thread with no null check, before anything is queued.
        /// </summary>
        public static void DoCmd(ServerCmd cmd, EncryptRequestType rtype, CmdResult success, Dictionary<string, object> parameters, int timeOut, bool waitAll, IsoDateTimeConverter converter)
        {
            VerifyTimeOut();
            if (rtype == EncryptRequestType.scrypt && !CurentUser.isSet)
            {
                success(new ServerResponce("-1", Errors.NoUser, ErrorLevel.Internal));
                return;
            }
            if (rtype == EncryptRequestType.zcrypt && !Crypto.isCanCrypt)
            {
                success(new ServerResponce("-1", Errors.ServerNoConnection, ErrorLevel.Internal));
                return;
            }

            // The config command is allowed through even while the network is reported off.
            // isHasServer is cleared only when a callback is given.
            if (cmd != ServerCmd.config && !Config.PlatformInfo.NetworkEnabled)
            {
                if (success != null)
                {
                    Config.isHasServer = false;
                    success(new ServerResponce("-1", Errors.NotOnlineMode, ErrorLevel.Internal));
                }
                return;
            }

            // The worker's body and its completion handler are static methods; all state for this
            // request lives on the ActiveThread.
            ActiveThread athr = new ActiveThread();
            athr.wrk = athr.CreateWorker();
            athr.wrk.RunWorkerCompleted = wrk_RunWorkerCompleted;
            athr.wrk.DoWork = DoCmdThr;
            athr.cmd = cmd;
            athr.reqParams = parameters;
            athr.callback = success;
            athr.crpType = rtype;
            athr.waitAll = waitAll;
            athr.dateConverter = converter;
            // An explicit value such as 5000 is kept as 5000 ms; -1 takes DefaultTimeOut.
            athr.TimeOut = timeOut == -1 ? (int)Config.Values["DefaultTimeOut"] : timeOut;
            lock (threadPool)
            {
                // Indx is the pool size when the request is added, so it can repeat. Three calls
                // on an empty pool get 0, 1 and 2. If the first finishes before a fourth call, the
                // fourth gets 2 again.
                athr.Indx = threadPool.Count;
                threadPool.Add(athr);
            }
                
            athr.wrk.RunWorkerAsync();
            
        }

        /// <summary>
        /// Polls every millisecond on a pool thread until threadPool is empty, then runs callback
        /// on that same thread. This method calls VerifyTimeOut only once, before it starts
        /// waiting.
        /// </summary>
        private static void waitAll(Events.EmptyDelegate callback)
        {
            Task.Factory.StartNew(() =>
            {
                VerifyTimeOut();
                using (EventWaitHandle evt = new ManualResetEvent(false))
                    while (threadPool.Count > 0)
                        evt.WaitOne(1);
                callback();
            });
        }

        /// <summary>
        /// Runs once per request after its worker finishes. It unhooks both handlers from the
        /// worker before delivering the result.
        /// </summary>
        private static void wrk_RunWorkerCompleted(ActiveThread athr)
        {
            athr.wrk.RunWorkerCompleted = null;
            athr.wrk.DoWork = null;
            if (athr.callback != null)
            {
                if (Config.isDebugMode && athr.cmd != ServerCmd.ping)
                    Logger.Write(LogLevel.TRACE, "Complite CMD " + athr.cmd + ":" + JSON.Serialize(athr.reqRes));
                Config.PlatformInfo.InvokeOnMainThread(() => athr.callback(athr.reqRes), false);
                
            }
            else
            {
                if (athr.cmd != ServerCmd.ping)
                    Logger.Write(LogLevel.TRACE, "Cancel CMD: " + athr.cmd);
            }
            // Removed only after the callback is queued, so an empty pool means every callback is
            // queued on the main thread.
            lock (threadPool)
            {
                threadPool.Remove(athr);
            }
        }

        /// <summary>
        /// Worker body. Everything it needs comes from athr, and it leaves the result in
        /// athr.reqRes for wrk_RunWorkerCompleted.
        /// </summary>
        public static void DoCmdThr(ActiveThread athr)
        {
            athr.reqStr = SetupParameters(athr, athr.crpType);
            
            athr.URL = Services.URL(athr.cmd);
            // A count above 1 means some other request is still in the pool, so this one waits
            // until it is the only entry. VerifyTimeOut runs on each pass, so an entry older than
            // twice its timeout is removed and stops holding this request back. The request string
            // was built before this wait, so it uses the user values from before the wait.
            if (athr.waitAll)
            {
                using (EventWaitHandle evt = new ManualResetEvent(false))
                {
                    while (threadPool.Count>1)
                    {
                        evt.WaitOne(1);
                        VerifyTimeOut();
                    }
                }
                    
            }
            athr.reqRes = HttpPost(athr);
            // After an Internal-level error (no connection, timeout, or a read or parse failure)
            // the worker waits 500 ms before finishing. The callback and the pool slot are held
            // that much longer.
            if (athr.reqRes.isError && athr.reqRes.errLvl == ErrorLevel.Internal)
            {
                using (EventWaitHandle evt = new ManualResetEvent(false))
                {
                    evt.WaitOne(500);
                }
            }
        }
        #endregion

        /// <summary>
        /// Builds the URL-encoded POST body and returns it. The trace log records the parameters
        /// before encryption. For scrypt the result has the form
        /// "user_id=...&amp;session_guid=...&amp;auth_by_login=...&amp;scrypt=&lt;escaped
        /// ciphertext&gt;&amp;ismobile=1&amp;lang=...".
        /// </summary>
        private static string SetupParameters(ActiveThread athr, EncryptRequestType rtype)
        {
            string retStr = string.Empty;
            // Add throws if the caller's dictionary already contains a "cmd" key.
            athr.reqParams.Add("cmd", athr.cmd.ToString());
            if (Config.isDebugMode && athr.cmd != ServerCmd.ping)
                Logger.Write(LogLevel.TRACE, "Run CMD " + athr.cmd + ":" + JSON.Serialize(athr.reqParams));
            if (rtype == EncryptRequestType.zcrypt)
            {
                if (!String.IsNullOrWhiteSpace(CurentUser.DeviceUUID))
                {
                    athr.reqParams.Add("uuid", CurentUser.DeviceUUID);
                }
                // The date converter applies only when serializing the encrypted payload. Values
                // sent with EncryptRequestType.none go through JSON.Serialize without it.
                string enc = (athr.dateConverter != null) ? JSON.Serialize(athr.reqParams, athr.dateConverter) : JSON.Serialize(athr.reqParams);
                enc = Crypto.Encrypt(enc);
                // After Clear, the single zcrypt entry replaces everything, including cmd and
                // uuid, which now travel only inside the ciphertext.
                athr.reqParams.Clear();
                athr.reqParams.Add(EncryptRequestType.zcrypt.ToString(), enc);
            }
            else if (rtype == EncryptRequestType.scrypt)
            {
                if (!String.IsNullOrWhiteSpace(CurentUser.DeviceUUID))
                {
                    athr.reqParams.Add("uuid", CurentUser.DeviceUUID);
                }
                string enc = (athr.dateConverter != null) ? JSON.Serialize(athr.reqParams, athr.dateConverter) : JSON.Serialize(athr.reqParams);
                enc = Crypto.SymmetricEncrypt(enc);
                athr.reqParams.Clear();
                // These three authentication fields are sent in clear beside the encrypted blob;
                // any that are not strings are JSON-serialized in the loop below.
                athr.reqParams.Add("user_id", CurentUser.userid);
                athr.reqParams.Add("session_guid", CurentUser.sessionGuid);
                athr.reqParams.Add("auth_by_login", CurentUser.authTypeServ);

                athr.reqParams.Add(EncryptRequestType.scrypt.ToString(), enc);
            }

            // With EncryptRequestType.none the caller's values go out as they are, URL-encoded.
            foreach (KeyValuePair<string, object> item in athr.reqParams)
            {
                // Pairs with a blank key are skipped. A string value is escaped as it is, e.g. "a
                // b" becomes "a%20b". Any other value is JSON-serialized first and then escaped.
                if (!string.IsNullOrWhiteSpace(item.Key))
                {
                    if (item.Value is string)
                    {
                        retStr += item.Key + "=" + Uri.EscapeDataString((string)item.Value);
                    }
                    else
                    {
                        retStr += item.Key + "=" + Uri.EscapeDataString(JSON.Serialize(item.Value));
                    }
                    retStr += "&";
                }
            }
            // Each pair already ends with '&', so this tail needs no separator. ismobile and lang
            // are always appended outside any encryption.
            retStr += "ismobile=1&lang=" + Lang.Current;
            return retStr.Replace("+", "%2B");
        }

        private static void SetupProxy(WebRequest webreq)
        {
        }
        /// <summary>
        /// Drops pool entries older than twice their timeout, measured against SyncDate.SyncNow.
        /// This only removes the entry: the worker keeps running, and its callback still fires when
        /// it completes.
        /// </summary>
        private static void VerifyTimeOut()
        {
            DateTime dt = SyncDate.SyncNow();
            lock (threadPool)
            {
                for (int i = 0; i < threadPool.Count; i++)
                {
                    
                    // The limit uses integer division. A TimeOut of 30000 gives 60000/1000 = 60 s
                    // and 1500 gives 3 s. A TimeOut of 400 gives 800/1000 = 0, so such an entry is
                    // dropped as soon as it is more than 0 seconds old. Decrementing i after
                    // RemoveAt keeps the next entry from being skipped.
                    if ((dt - threadPool[i].TimeCreate).TotalSeconds > (threadPool[i].TimeOut * 2) / 1000)
                    {
                        Logger.Write(LogLevel.WARNING, "Запрос завершон по истечению второго таймаута:" + threadPool[i].cmd);
                        threadPool.RemoveAt(i--);
                    }
                }
            }
            
        }

        /// <summary>
        /// Shared by all requests. These cookies are sent only when CurentUser.PCSiteURL is not
        /// blank, and they are scoped to that URL.
        /// </summary>
        public static CookieCollection storedCookies;

        private static ServerResponce HttpPost(ActiveThread athr)
        {
            // While Config.isHasServer is false, every command except ping fails at once with
            // ServerNoConnection.
            if (athr.cmd == ServerCmd.ping || Config.isHasServer)
            {
                Logger.Write(LogLevel.TRACE, $"URL:{athr.URL}, cmd:{athr.cmd}");
                string JsonResponce;

                HttpWebRequest webReq = (HttpWebRequest)WebRequest.Create(athr.URL);
                webReq.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.BypassCache);
                SetupProxy(webReq);

                webReq.ContentType = "application/x-www-form-urlencoded; charset=utf-8;";
                webReq.Method = "POST";
                byte[] bytes = Encoding.UTF8.GetBytes(athr.reqStr);
                
                if (webReq.CookieContainer == null)
                    webReq.CookieContainer = new CookieContainer();

                if (storedCookies != null && storedCookies.Count > 0 && !string.IsNullOrWhiteSpace(CurentUser.PCSiteURL))
                {
                    webReq.CookieContainer.Add(new Uri(CurentUser.PCSiteURL), storedCookies);
                }
                try
                {
                    AutoResetEvent wait = new AutoResetEvent(false);
                    // Getting the request stream and getting the response each wait up to TimeOut,
                    // so one post can take about twice TimeOut in these waits. A timeout aborts
                    // the request and throws a WebException, which the catch turns into an
                    // Internal "-1" response.
                    IAsyncResult res = webReq.BeginGetRequestStream(ar =>  wait.Set(), null);
                    if (!wait.WaitOne(athr.TimeOut))
                    {
                        webReq.Abort();
                        throw new WebException("", WebExceptionStatus.ConnectFailure);
                    }

                    wait.Dispose();

                    if (athr.cmd != ServerCmd.ping)
                    {
                        // A ping sends no body.
                        using (Stream postStream = webReq.EndGetRequestStream(res))
                        {
                            postStream.Write(bytes, 0, bytes.Length);
                        }
                    }

                    wait = new AutoResetEvent(false);
                    res = webReq.BeginGetResponse(ar => wait.Set(), null);
                    if (!wait.WaitOne(athr.TimeOut))
                    {
                        webReq.Abort();
                        throw new WebException(string.Empty, WebExceptionStatus.ConnectFailure);
                    }

                    wait.Dispose();

                    using (HttpWebResponse webResponse = webReq.EndGetResponse(res) as HttpWebResponse)
                    {
                        if (webResponse == null)
                            return new ServerResponce("-1", "No response:", ErrorLevel.Internal);
                        else if (webResponse.StatusCode != HttpStatusCode.OK)
                            return new ServerResponce(webResponse.StatusCode.ToString(), "ResponceError:" + webResponse.StatusCode, ErrorLevel.Internal);
                        else 
                        {

                            // Cookies are taken only while storedCookies is null or empty. Once
                            // some are stored, later Set-Cookie headers are ignored; a reply that
                            // yields no cookies leaves the next reply to try again.
                            if (storedCookies == null || (storedCookies != null && storedCookies.Count == 0))
                            {
                                storedCookies = CookieParser.FindDomainCookies(webResponse.Headers);
                            }

                            bool isread = true;
                            // Math.Max keeps the array size from going negative when ContentLength
                            // is -1; in that case the buffer is replaced by the copied stream.
                            byte[] resBuffer = new byte[Math.Max(webResponse.ContentLength, 0)];
                            using (Stream stream = webResponse.GetResponseStream())
                            {
                                if (stream != null)
                                {
                                    int pos = 0;
                                    // Without a length (-1, e.g. a chunked answer) the stream is
                                    // read to its end.
                                    if (webResponse.ContentLength < 0)
                                        using (MemoryStream ms = new MemoryStream())
                                        {
                                            stream.CopyTo(ms);
                                            resBuffer = ms.ToArray();
                                        }
                                    
                                    // Otherwise exactly ContentLength bytes are read. A stream
                                    // that ends early is reported as a read failure rather than a
                                    // partial body.
                                    while (pos < webResponse.ContentLength)
                                    {
                                        int read = stream.Read(resBuffer, pos, (int)(webResponse.ContentLength - pos));
                                        if (read <= 0)
                                        {
                                            isread = false;
                                            break;
                                        }
                                        pos += read;
                                    }
                                }
                                else
                                    isread = false;
                            }
                            if (isread)
                                JsonResponce = Encoding.UTF8.GetString(resBuffer, 0, resBuffer.Length);
                            else
                                return new ServerResponce("-1", "Responce read faild", ErrorLevel.Internal);

                        }
                    }
                }
                catch (WebException ws)
                {
                    return new ServerResponce("-1", ws.Message, ErrorLevel.Internal);
                }
                catch (Exception ex)
                {
                    return new ServerResponce("-1", ex.Message, ErrorLevel.Internal);
                }
                // Reached only after a full body was read. Indx is passed along so that
                // multi-parameter results can be sorted.
                return new ServerResponce(JsonResponce, athr.Indx);
            }
            else
            {
                return new ServerResponce("-1", Errors.ServerNoConnection, ErrorLevel.Internal);
            }
        }
    }
}
