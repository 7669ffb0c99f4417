/*
 * Looks up places through the Google Geocoding web API, either from an address or from a latitude
 * and longitude. Each call builds an ActiveThread worker. Its DoWork sends the request and stores
 * the first match in a local variable that both delegates capture. RunWorkerCompleted then passes
 * that variable to the callback on the main thread. The classes at the end are field holders that
 * the "results" array is deserialized into.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Net;

using Core.ServerIO;

using Newtonsoft.Json;

namespace Core.DataIO {
	public static class GoogleService {
		/// <summary>
		/// Returns at once. The callback later gets the first match, or null when no results come
		/// back. A null address is sent as an empty string.
		/// </summary>
		public static void Geocode( string address, Events.Obj callback ) {
			GooogleGeoResult res        = null;
			ActiveThread     thrGeocode = new ActiveThread();
			thrGeocode.wrk = thrGeocode.CreateWorker();

			// Runs after DoWork, so res already holds what DoWork assigned. Nothing is sent to the
			// main thread when callback is null.
			thrGeocode.wrk.RunWorkerCompleted = ( ActiveThread a ) => {
				if( callback != null ) {
					Config.PlatformInfo.InvokeOnMainThread(()=>{
						callback( res );
					}, false );
				}
			};

			thrGeocode.wrk.DoWork = delegate ( ActiveThread a ) {
				// Escaping keeps commas and spaces intact in the query, e.g. "Kyiv, Main" becomes
				// "Kyiv%2C%20Main".
				WebRequest           request = WebRequest.Create( new Uri(  string.Format( "https://maps.googleapis.com/maps/api/geocode/json?&address={0}&language=uk&key={1}", Uri.EscapeDataString( address ?? string.Empty ), apiKeyByDirections ) ) );
				AutoResetEvent       wait    = new AutoResetEvent( false );
				// The callback only signals the event, so the worker thread blocks here until the
				// response arrives and then calls EndGetResponse.
				IAsyncResult         result  = request.BeginGetResponse( new AsyncCallback( ar => wait.Set() ), null );
				wait.WaitOne();
				wait.Dispose();
				using( HttpWebResponse response = request.EndGetResponse( result ) as HttpWebResponse ){
					using( StreamReader reader = new StreamReader( response.GetResponseStream() ) ){
						List<GooogleGeoResult> list = (List<GooogleGeoResult>) Common.JSON.Deserialize( Common.JSON.Parse( reader.ReadToEnd() )["results"], typeof( List<GooogleGeoResult> ) );
						if( list != null && list.Count > 0 )
							res = list[0];
					}
				}
			};

			thrGeocode.wrk.RunWorkerAsync();
		}

		/// <summary>
		/// Same flow as Geocode, but the query carries coordinates and no key.
		/// </summary>
		public static void ReverseGeocode( decimal latitude, decimal longitude, Events.Obj callback ) {
			GooogleGeoResult res        = null;
			ActiveThread     thrGeocode = new ActiveThread();
			thrGeocode.wrk = thrGeocode.CreateWorker();
			thrGeocode.wrk.RunWorkerCompleted = ( ActiveThread a ) => {
				if( callback != null ) {
					Config.PlatformInfo.InvokeOnMainThread( ()=>{
						callback( res );
					}, false );
				}
			};

			thrGeocode.wrk.DoWork = delegate ( ActiveThread a ) {
				// Invariant culture gives a dot separator on any device, e.g. 50.45 and 30.5234
				// become "50.450000,30.523400".
				string address = latitude.ToString( "N6", System.Globalization.CultureInfo.InvariantCulture ) + "," + longitude.ToString( "N6", System.Globalization.CultureInfo.InvariantCulture );
				// "UA" is sent as "uk"; any other code is lowercased, so "EN" becomes "en".
				WebRequest     request = WebRequest.Create( new Uri(  string.Format( "https://maps.googleapis.com/maps/api/geocode/json?&latlng={0}&language=" + ( Language.Lang.Current == "UA" ? "uk" : Language.Lang.Current.ToLower() ), address ) ) );
				AutoResetEvent wait    = new AutoResetEvent( false );
				IAsyncResult   result  = request.BeginGetResponse( new AsyncCallback( ar => wait.Set() ), null );
				wait.WaitOne();
				wait.Dispose();
				using( HttpWebResponse response = request.EndGetResponse( result ) as HttpWebResponse ){
					using( StreamReader reader = new StreamReader( response.GetResponseStream() ) ){
						List<GooogleGeoResult> list = (List<GooogleGeoResult>) Common.JSON.Deserialize( Common.JSON.Parse( reader.ReadToEnd() )["results"], typeof( List<GooogleGeoResult> ) );
						if( list != null && list.Count > 0 )
							res = list[0];
					}
				}
			};

			thrGeocode.wrk.RunWorkerAsync();
		}
		/// <summary>
		/// Used only by Geocode's requests.
		/// </summary>
		static string apiKeyByDirections = "YOUR_GOOGLE_API_KEY";
	}



	public class GooogleGeoResult {
		public List<GoogleAddressComponent> address_components;
		public string                       formated_address;
		public GoogleGeometry               geometry;
	}

	public class GoogleAddressComponent {
		public string       long_name;
		public string       short_name;
		public List<string> types;
	}

	public class GoogleLocation {
		public decimal lat;
		public decimal lng;
	}

	public class GoogleBounds {
		public GoogleLocation northeast;
		public GoogleLocation southwest;
	}

	public class GoogleGeometry {
		public GoogleBounds     bounds;
		public GoogleLocation   location;
		public string           location_type;
		public GoogleBounds     viewport;
		public string placeid;
		public List<string> types;
	}
}
