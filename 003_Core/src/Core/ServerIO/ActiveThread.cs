/*
 * Holds the state of one server request for a ThreadWorker: command, URL, encryption type,
 * parameters, response and callback. TimeCreate is stamped from SyncDate.SyncNow at construction,
 * and CreateWorker binds a new worker to this instance.
 */
namespace Core.ServerIO {
    using System;
    using System.Collections.Generic;
    using Newtonsoft.Json.Converters;

    public class ActiveThread {
        public int Indx;
        public ThreadWorker wrk;
        public System.DateTime TimeCreate = SyncDate.SyncNow();
        public int TimeOut;
        public bool waitAll;
        public ServerCmd cmd;
        public string URL;
        public EncryptRequestType crpType;
        public Dictionary<string, object> reqParams;
        public string reqStr;
        public ServerResponce reqRes;
        public ServerExchange.CmdResult callback;
        public IsoDateTimeConverter dateConverter;

        public ThreadWorker CreateWorker() { return new ThreadWorker(this); }
    }
}
