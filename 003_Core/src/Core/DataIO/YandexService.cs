/*
 * Turns coordinates or free address text into a GeoResponse. It queries the public geocoding HTTP
 * API on a background worker and hands the result to a callback on the main thread. Both
 * GetAddress overloads build a query URI, block the worker on an AutoResetEvent until the
 * asynchronous response arrives, and parse the JSON with JSON.Parse and JSON.Deserialize.
 * RunWorkerCompleted then delivers the captured result. The coordinate overload also walks fixed
 * paths in the first feature member to fill Address, Country, City, Street and Num. The remaining
 * classes mirror the response, so Location and GeoPoint can expose the first point's longitude and
 * latitude.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Threading;
using Core.Common;
using Core.ServerIO;
using Language;

namespace Core.DataIO
{
    /// <summary>
    /// Сервис для работы с яндекс картами 
    /// </summary>
    public class FuckingRushaYandexService
    {
        /// <summary>
        /// Получить адрес по координатам
        /// </summary>
        /// <param name="latitude"></param>
        /// <param name="longitude"></param>
        /// <param name="callback"></param>
        public static void GetAddress(decimal latitude, decimal longitude, Events.Obj callback)
        {
            var t = new ActiveThread();
            t.wrk = t.CreateWorker();

            // ret starts as an empty response whose collection has no feature members, so if
            // nothing is parsed the callback still gets an object and its Location is null. The
            // lambdas capture the variable rather than its value, so the reassignment inside
            // DoWork is what the completion handler passes on.
            var ret = new GeoResponse() { geoObjectCollection = new GeoObjectCollection() };

            // Runs after DoWork. The callback is marshalled to the main thread through the
            // platform invoker and is skipped when null.
            t.wrk.RunWorkerCompleted = (a) =>
            {
                if (callback != null)
                Config.PlatformInfo.InvokeOnMainThread(() => { callback(ret); } , false);
            };

            t.wrk.DoWork = (a) =>
            {
                // The language code picks the response locale. EN gives en_US, RU gives ru_RU, and
                // any other value, including null, gives uk_UA. The initial value is overwritten
                // in every branch.
                var locale = "en_US";
                if (Lang.Current == "EN")
                    locale = "en_US";
                else if(Lang.Current == "RU")
                    locale = "ru_RU";
                else locale = "uk_UA";

                // The query takes longitude first, then latitude. Both use the invariant culture,
                // so the decimal separator is always a dot: latitude 50.45 and longitude 30.52
                // give "30.52,50.45" whatever the device locale.
                var lonlat = $"{longitude.ToString(CultureInfo.InvariantCulture)},{latitude.ToString(CultureInfo.InvariantCulture)}";
                // ?geocode=37.618920,55.756994&format=json&kind=house&results=1
                var request = WebRequest.Create(new Uri($"http://geocode-maps.yandex.ru/1.x/?geocode={lonlat}&format=json&kind=house&results=1&lang={locale}"));

                #region Работаем асинхронно
                // BeginGetResponse is asynchronous, but this code already runs on the worker. It
                // waits on this event until the callback signals, then collects the response with
                // EndGetResponse on the same thread.
                var wait = new AutoResetEvent(false);
                var icb = new AsyncCallback((IAsyncResult ar) =>
                 {
                     wait.Set();     
                 });
                var ar = request.BeginGetResponse(icb, null);
                wait.WaitOne();
                wait.Dispose();

                // EndGetResponse surfaces any request failure here, outside the try block below,
                // so only errors from reading the JSON paths reach the logger.
                using (var response = (request.EndGetResponse(ar) as HttpWebResponse))
                using (var streamReader = new StreamReader(response.GetResponseStream()))
                {
                    var text = streamReader.ReadToEnd();

                    try
                    {
                        // The text is parsed again for each field. Each later line reads one fixed
                        // path under the first feature member. If any step throws, the fields
                        // assigned before it keep their values and the later ones keep whatever
                        // they held.
                        ret = (GeoResponse)JSON.Deserialize(JSON.Parse(text)["response"], typeof(GeoResponse));
                        ret.Address = (string)JSON.Deserialize(JSON.Parse(text)["response"]["GeoObjectCollection"]["featureMember"][0]["GeoObject"]["name"], typeof(string));
                        ret.Country = (string)JSON.Deserialize(JSON.Parse(text)["response"]["GeoObjectCollection"]["featureMember"][0]["GeoObject"]["metaDataProperty"]["GeocoderMetaData"]["AddressDetails"]["Country"]["CountryName"], typeof(string));
                        ret.City = (string)JSON.Deserialize(JSON.Parse(text)["response"]["GeoObjectCollection"]["featureMember"][0]["GeoObject"]["metaDataProperty"]["GeocoderMetaData"]["AddressDetails"]["Country"]["AdministrativeArea"]["AdministrativeAreaName"], typeof(string));
                        // The area's name stands for the city only until the locality inside it is
                        // read.
                        ret.City = (string)JSON.Deserialize(JSON.Parse(text)["response"]["GeoObjectCollection"]["featureMember"][0]["GeoObject"]["metaDataProperty"]["GeocoderMetaData"]["AddressDetails"]["Country"]["AdministrativeArea"]["SubAdministrativeArea"]["Locality"]["LocalityName"], typeof(string));
                        ret.Street = (string)JSON.Deserialize(JSON.Parse(text)["response"]["GeoObjectCollection"]["featureMember"][0]["GeoObject"]["metaDataProperty"]["GeocoderMetaData"]["AddressDetails"]["Country"]["AdministrativeArea"]["SubAdministrativeArea"]["Locality"]["Thoroughfare"]["ThoroughfareName"], typeof(string));
                        ret.Num = (string)JSON.Deserialize(JSON.Parse(text)["response"]["GeoObjectCollection"]["featureMember"][0]["GeoObject"]["metaDataProperty"]["GeocoderMetaData"]["AddressDetails"]["Country"]["AdministrativeArea"]["SubAdministrativeArea"]["Locality"]["Thoroughfare"]["Premise"]["PremiseNumber"], typeof(string));
                                                
                        // Street and house number replace the object name only when both are
                        // non-blank. Street "Main St" and Num "5" give Address "Main St, 5";
                        // otherwise Address stays the name read above.
                        if (!string.IsNullOrWhiteSpace(ret.Street) && !string.IsNullOrWhiteSpace(ret.Num))
                        {                            
                            ret.Address = ret.Street + ", " + ret.Num;                           
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only the message is logged and the exception is swallowed, so DoWork
                        // ends normally with ret filled as far as parsing got.
                        Logging.Logger.LogError("FuckingRushaYandexService.GetAddress", ex.Message);
                    }
                }
                #endregion
            };

            t.wrk.RunWorkerAsync();
        }

        /// <summary>
        /// Получить адрес по координатам
        /// </summary>
        /// <param name="name"></param>
        /// <param name="callback"></param>
        public static void GetAddress(string name, Events.Obj callback)
        {
            // Unlike the coordinate overload, ret starts as null, so the callback receives null
            // unless the deserialization below completes.
            GeoResponse ret = null;

            var t = new ActiveThread();
            t.wrk = t.CreateWorker();

            t.wrk.RunWorkerCompleted = (a) =>
            {
                if (callback != null)
                    Config.PlatformInfo.InvokeOnMainThread(() => { callback(ret); }, false);
            };

            t.wrk.DoWork = (a) =>
            {
                // A null name becomes an empty query instead of failing in EscapeDataString.
                var adrstr = Uri.EscapeDataString(name ?? string.Empty);
                 
                // The address text is escaped for the query and always asks for Ukrainian output.
                var request = WebRequest.Create(new Uri($"http://geocode-maps.yandex.ru/1.x/?lang=uk_UA&format=json&geocode={adrstr}"));                

                // The cache is bypassed so repeated lookups of the same text go to the service
                // each time; the coordinate overload sets no policy.
                request.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.BypassCache);

                #region Работаем асинхронно
                var wait = new AutoResetEvent(false);
                var icb = new AsyncCallback((IAsyncResult ar) =>
                {
                    wait.Set();                  
                });
                var ar = request.BeginGetResponse(icb, null);
                wait.WaitOne();
                wait.Dispose();

                using (var response = (request.EndGetResponse(ar) as HttpWebResponse))
                using (var streamReader = new StreamReader(response.GetResponseStream()))
                {
                    var text = streamReader.ReadToEnd();
                    // Only the top-level response object is deserialized. Address, City and the
                    // other flat fields stay unset, and with no try block a parse failure
                    // propagates out of DoWork.
                    ret = (GeoResponse)JSON.Deserialize(JSON.Parse(text)["response"], typeof(GeoResponse));
                }
                #endregion
            };

            t.wrk.RunWorkerAsync();
        }
    }
    /// <summary>
    /// Result of a lookup. geoObjectCollection comes from deserializing the response object, while
    /// Address, Country, City, Street and Num are filled only by the coordinate overload of
    /// GetAddress.
    /// </summary>
    public class GeoResponse
    {
        public Object Attribution;
        /// <summary>
        /// Строка адреса
        /// </summary>
        public string Address { get; set; }

        /// <summary>
        /// Город
        /// </summary>
        public string City { get; set; }
        /// <summary>
        /// Строка страны
        /// </summary>
        public string Country { get; set; }

        /// <summary>
        /// Строка улицы
        /// </summary>
        public string Street { get; set; }
        /// <summary>
        /// Номер дома
        /// </summary>
        public string Num { get; set; }

        /// <summary>
        /// Список координат адреса
        /// </summary>
        public GeoPoint Location
        {
            get
            {
                // Returns the first feature member's point, or null when the list is missing or
                // empty; geoObjectCollection itself must be set.
                if (geoObjectCollection.featureMember == null || geoObjectCollection.featureMember.Count == 0)
                    return null;

                return geoObjectCollection.featureMember[0].GeoObject.Point;
            }
        }

        public GeoObjectCollection geoObjectCollection;
    }
    public class GeoObjectCollection
    {
        public List<FeatureMember> featureMember;
        public MetaDataProperty metaDataProperty;
    }
    public class MetaDataProperty
    {
        public GeocoderResponseMetaData_ GeocoderResponseMetaData;
    }
    public class GeocoderResponseMetaData_
    {
        public string found;
        public string request;
        public string results;
    }
    public class FeatureMember
    {
        public GeoObject_ GeoObject;
    }
    public class GeoObject_
    {
        public object boundedBy;
        public string description;
        public MetaDataProperty2 metaDataProperty;
        public string name;
        public GeoPoint Point;
    }
    public class MetaDataProperty2
    {
        /// <summary>
        /// Left untyped; the address parts inside it are read by explicit JSON paths in GetAddress
        /// instead of through this class.
        /// </summary>
        public object GeocoderMetaData;
    }
    public class GeoPoint
    {
        /// <summary>
        /// pos holds longitude then latitude separated by a space. Lon and Lat split it on every
        /// read and are excluded from Json.NET serialization, so only pos is written. For pos
        /// "30.52 50.45", Lon is 30.52 and Lat is 50.45; a pos without a space makes Lat throw.
        /// </summary>
        public string pos;
        [Newtonsoft.Json.JsonIgnore]
        public float Lon { get { return float.Parse(pos.Split(' ')[0], CultureInfo.InvariantCulture); } }
        [Newtonsoft.Json.JsonIgnore]
        public float Lat { get { return float.Parse(pos.Split(' ')[1], CultureInfo.InvariantCulture); } }
    }
}
