/*
 * Implements Core's platform interface on Android: app and OS version queries, permission checks,
 * barcode and image rendering, file access by path or under the app's external files folder,
 * connectivity, sounds through AudioPlayer, ZXing scanning, one-shot location, gzip and a TCP
 * client. GeoLoc keeps one GPS object and adds each callback to its event; GPS answers from the
 * last known fix or waits for the next update, then clears the event. StartTaxiClient resolves the
 * host and builds a TaxiDriverSocketClient, which connects at once and polls for incoming bytes on
 * a background task, while SendTaxiClient blocks until each delimited message is sent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

using Core;
using static Core.Events;
using Core.DataIO;

using Android.Content;
using Android.Locations;
using Android.Net;
using Android.Graphics;
using Android.OS;
using Android.Telephony;

using ZXing.Mobile;

using Xamarin.Essentials;

using Application = Android.App.Application;
using Path = System.IO.Path;

namespace ERClient.Android
{
	public class PlatformInfo : Core.IPlatformInfo2
	{
		public event NetworkStatusChanged OnNetworkStatusChanged;
        public PlatformInfo ()
		{
			// AppFolder is fixed at construction from the HOME environment variable; CertFolder is
			// its cert subfolder.
			AppFolder = System.Environment.GetEnvironmentVariable ("HOME");
		}
		public string GetVersion ()
		{
			var context = Application.Context;
			// When no package info comes back, the result is null rather than an exception.
			return context.PackageManager.GetPackageInfo (context.PackageName, 0)?.VersionName;
		}

		public string GetBuild ()
		{
			var context = Application.Context;
			var info = context.PackageManager.GetPackageInfo (context.PackageName, 0);
			// LongVersionCode exists from API 28 (P); older releases only have the int
			// VersionCode, so the build number is read in whichever form the running OS supports.
			if (Build.VERSION.SdkInt >= BuildVersionCodes.P)
			{
				return info?.LongVersionCode.ToString ();
			}
			else
			{
				return info?.VersionCode.ToString ();
			}
		}

		public string CheckPermission()
		{
			// Checks run in the order read storage, write storage, camera, and only the first
			// denied one is reported; an empty string means all three are granted. Read and write
			// share one message.
			if (AndroidX.Core.Content.ContextCompat.CheckSelfPermission (Application.Context,
				   global::Android.Manifest.Permission.ReadExternalStorage) == global::Android.Content.PM.Permission.Denied)
				return "Для продовження необхідно дозволити роботу зі сховищем";
			
			if (AndroidX.Core.Content.ContextCompat.CheckSelfPermission (Application.Context,
												   global::Android.Manifest.Permission.WriteExternalStorage) == global::Android.Content.PM.Permission.Denied)
				return "Для продовження необхідно дозволити роботу зі сховищем";

			if (AndroidX.Core.Content.ContextCompat.CheckSelfPermission (Application.Context,
						                           global::Android.Manifest.Permission.Camera) == global::Android.Content.PM.Permission.Denied)
					return "Для продовження необхідно дозволити роботу з камерою";			
			return "";
		}

		public byte[] ConvertImageStream(string text, int width = 300, int height = 80, bool isQrCode = false)
		{
			var writer = new BarcodeWriter ();
			// The format is QR when asked, otherwise chosen by length alone: a 13-character text
			// is drawn as EAN-13, an 8-character one as EAN-8, and for example a 12-character one
			// as Code 128.
			writer.Format = isQrCode ? ZXing.BarcodeFormat.QR_CODE :
				text.Length == 13 ? ZXing.BarcodeFormat.EAN_13 : 
				text.Length == 8 ? ZXing.BarcodeFormat.EAN_8 : ZXing.BarcodeFormat.CODE_128;
			writer.Options = new ZXing.Common.EncodingOptions
			{
				Width = width,
				Height = height,
				Margin = 2
			};
            writer.Renderer = new BitmapRenderer();
			byte[] res;
			using (var bitmap = writer.Write(text))
			using (var ms = new MemoryStream ())
			{
				// PNG is lossless, so the quality of 100 has no effect; the stream is rewound so
				// the whole encoded image is copied into res.
				bitmap.Compress (Bitmap.CompressFormat.Png, 100, ms);
				ms.Position = 0;
				res = new byte[ms.Length];
				ms.Read (res, 0, res.Length);
			}
			return res;
		}

		public void OpenRouteYNavigator(GeoLocation fr, GeoLocation to)
		{			
		}
		
		public void OpenRouteGoogleNavigator(GeoLocation fr, GeoLocation to)
		{			
		}

		public PlatformType Platform { 
			get { return PlatformType.Android; }
		}

        public bool AndroidQorLater
        {
            get { return Build.VERSION.SdkInt >= BuildVersionCodes.Q; }
        }

		public string PlatformVersion { 
			// The SDK level is given as its number, e.g. Android 10 yields "29".
			get { return ((int)Build.VERSION.SdkInt).ToString(); }
		}

		private TaxiDriverSocketClient _client;

		public string AppFolder { get; }

		public string DeviceUUID
		{
			get{
				return "5b02fa7dad34985c9bdefffa89ddd77935aecd4e";
			}
		}

		public string CertFolder { 
			get { return Path.Combine (AppFolder, "cert"); }
		}

        public string SdcardCertFolder
        {
            get { 
				return Path.Combine ("mnt/sdcard", global::Android.OS.Environment.DirectoryDownloads); 
			}
        }

        public string GetFileName(string path)
        {
            return Path.GetFileName(path);
        }

		GPS gps;
        public void GeoLoc(Obj callback)
        {
			// One GPS object is reused, and each call adds its callback to OnLocation. GPS clears
			// the event after delivering a fix, so every callback added while a request is pending
			// fires once, with the same location.
			if(gps == null)
				gps = new GPS();
			gps.OnLocation += callback;
            gps.GetLoacation();
        }
        private ConnectivityManager conMgr;

        public bool NetworkEnabled
        {
            get
            {
                // The connectivity manager is fetched on first use and cached.
                if (conMgr == null)
                    conMgr = Application.Context.GetConnectivityManager();

                // From API 23 (M), any active network counts as connected; older releases check
                // mobile and then Wi-Fi, and need one of them in the Connected state.
                if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
                {
                    var activeNetwork = conMgr.ActiveNetwork;
                    return activeNetwork != null;
                }
                else
                {
                    var networkInfo = conMgr.GetNetworkInfo(ConnectivityType.Mobile);
                    if (networkInfo != null && networkInfo.GetState() == NetworkInfo.State.Connected)
                        return true;
                    networkInfo = conMgr.GetNetworkInfo(ConnectivityType.Wifi);
                    return (networkInfo != null && networkInfo.GetState() == NetworkInfo.State.Connected);
                }
            }
        }
        public void InvokeNetworkStatusChanged(bool reachable)
        {
            // Raises OnNetworkStatusChanged with the given state; with no subscribers nothing
            // happens.
            OnNetworkStatusChanged?.Invoke(reachable);
        }
        public void PlaySound(string fileName, int repeatCount, EmptyDelegate callback = null)
        {
			// The name is matched by a case-insensitive prefix, so "Tick.mp3" and "tick" both map
			// to IdTick, and other names play nothing. A repeatCount of 0 loops the sound until
			// StopSound; any other value plays it once.
			if (fileName.StartsWith("tick", StringComparison.OrdinalIgnoreCase))
			{
				AudioPlayer.Instance.Play(AudioPlayer.Songs.IdTick, repeatCount == 0);
			}
			else if (fileName.StartsWith("final", StringComparison.OrdinalIgnoreCase))
			{
				AudioPlayer.Instance.Play(AudioPlayer.Songs.IdFinal, repeatCount == 0);
			}
		
		}
        public void StopSound()
        {
            AudioPlayer.Instance.Stop();
        }
		public void RegisterLocalNotification(System.DateTime dateFired, string strAlert, string strBody, bool IsBadgeNumber = true, bool IsSound = true)
		{
		}
		public void RebuildLocalNotification()
		{
		}                      
		public void ShowDocument(StoreDocument doc, DialogResultDelegate callback)
		{
		}

		public void MakeShot(DialogResultDelegate callback)
		{
		}

        public byte[] BitmapResize(byte[] data, int width, int height)
        {
            if (data == null)
                return null;

            // The first pass sets InJustDecodeBounds, so only the size is read and no pixels are
            // allocated; the second pass decodes with the sample size derived from that size.
            var opt = new BitmapFactory.Options();
            opt.InJustDecodeBounds = true;

            using (var boundsOnly = BitmapFactory.DecodeByteArray(data, 0, data.Length, opt))
            {
                var imageWidth = opt.OutWidth;
                var imageHeight = opt.OutHeight;
                // The sample is the smaller whole-number ratio plus one. A 1000x800 image asked
                // for at 300x300 gives min(3, 2) + 1 = 3, so each side shrinks by about that
                // factor (the decoder may round it down to a power of two), and the result is not
                // forced to the exact size. A width or height of 0 throws on the division.
                var sample = Math.Min(imageWidth / width, imageHeight / height) + 1;

                opt.InJustDecodeBounds = false;
                opt.InSampleSize = sample;

                using (var sampled = BitmapFactory.DecodeByteArray(data, 0, data.Length, opt))
                {
                    using (var stream = new MemoryStream())
                    {
                        // The output is always PNG, whatever the input format, and PNG ignores the
                        // quality argument.
                        sampled.Compress(Bitmap.CompressFormat.Png, 75, stream);

                        data = stream.ToArray();
                        sampled.Recycle();
                    }
                }
            }
            return data;
        }
        public byte[] BitmapResize(byte[] data, int size)
        {
            return BitmapResize(data, size, size);
        }
        public void ScanCode(DialogResultDelegate callback)
        {
            // The scan task's continuation posts the callback to the main thread; any status other
            // than Faulted is reported as OK with the scan result, and a fault as Error with null.
            var scanner = new MobileBarcodeScanner();
            scanner.UseCustomOverlay = false;

            var result = scanner.Scan();
            result.ContinueWith((c) =>
            {
                this.InvokeOnMainThread(() =>
                    callback(result.Status != TaskStatus.Faulted ? DialogResultType.OK : DialogResultType.Error,
                        result.Status != TaskStatus.Faulted ? result.Result : null));
            });
        }
		public string PathCombine(params string[] paths)
		{
			return Path.Combine(paths);
		}
		public bool DirectoryExists(string dir)
		{             
			return Directory.Exists(dir);
		}
		public void CreateDirectory(string dir)
		{
			Directory.CreateDirectory(dir);
		}
        public string[] DirectoryGetFiles(string dir, string mask, bool recursively)
        {
			// A missing folder gives null, while a listing that throws is logged and gives an
			// empty array, so callers can tell the two cases apart. A null mask is replaced by an
			// empty string.
			if(!Directory.Exists(dir))
				return null;
			
			if (mask == null)
                mask = string.Empty;
			var res = new string[] { };
			try
			{
				res = Directory.GetFiles(dir, mask, recursively ? System.IO.SearchOption.AllDirectories : System.IO.SearchOption.TopDirectoryOnly);
			}
			catch (Exception ex)
			{
				Logger.LogException("DirectoryGetFiles", ex);
			}
			return res;
				
		}
		public string[] ExternalDirectoryGetFiles()
		{
			try
			{
				// GetExternalFilesDir(null) is the app's own folder on external storage and can be
				// null when that storage is unavailable; each External member then returns null,
				// false or an empty array, or does nothing.
				var ext = Application.Context.GetExternalFilesDir(null);
				if (ext != null)
					return Directory.GetFiles(ext.AbsolutePath);
			}
			catch (Exception ex)
			{
				Logger.LogException("ExternalDirectoryGetFiles", ex);
			}
			return new string[] { };
		}
		public bool ExternalFileExists(string file)
		{
			var ext = Application.Context.GetExternalFilesDir(null);
			return ext != null && File.Exists(Path.Combine(ext.AbsolutePath, file));
		}
		public bool FileExists(string file)
		{
			return File.Exists(file);
		}

		public StreamWriter CreateWriter(string fileName, Encoding enc)
		{
			// The append flag is false, so an existing file is overwritten rather than extended.
			return new StreamWriter(fileName, false, enc);
		}
		public StreamWriter ExternalCreateWriter(string fileName, Encoding enc)
		{
			var ext = Application.Context.GetExternalFilesDir(null);
			return ext != null ? new StreamWriter(Path.Combine(ext.AbsolutePath, fileName), false, enc) : null;
		}

        public void ExternalFileWriteAllBytes(string fileName, byte[] buf)
        {
            var ext = Application.Context.GetExternalFilesDir(null);
            if (ext != null)
                File.WriteAllBytes(Path.Combine(ext.AbsolutePath, fileName), buf);
        }

        public void FileWriteAllBytes(string fileName, byte[] buf)
        {
            File.WriteAllBytes(fileName, buf);
        }
        public byte[] FileReadAllBytes(string fileName)
        {
            return File.ReadAllBytes(fileName);
        }
        public byte[] ExternalFileReadAllBytes(string fileName)
        {
            byte[] res = null;
            var ext = Application.Context.GetExternalFilesDir(null);
            if (ext != null)
                res = File.ReadAllBytes(Path.Combine(ext.AbsolutePath, fileName));
            return res;
        }
        public Stream ExternalFileOpen(string fileName)
        {
            Stream res = null;
            var ext = Application.Context.GetExternalFilesDir(null);
            if (ext != null)
                res = File.OpenRead(Path.Combine(ext.AbsolutePath, fileName));
            return res;
        }
        public Stream FileOpen(string fileName)
        {
            return File.OpenRead(fileName);
        }
        public void ExternalFileDelete(string fileName)
        {
            var ext = Application.Context.GetExternalFilesDir(null);
            if (ext != null)
                File.Delete(Path.Combine(ext.AbsolutePath, fileName));
        }
        public void FileDelete(string fileName)
        {
            File.Delete(fileName);
        }

        public bool FileDeleteWithCheck(string fileName)
        {
            // Unlike FileDelete, Context.DeleteFile takes a name inside the app's private files
            // folder and reports false instead of throwing when nothing was deleted.
            return Application.Context.DeleteFile(fileName);
        }

		public void InvokeOnMainThread(Action proc, bool immediately =false)
		{           
            // The action is always queued to the main looper, even when the caller is already on
            // the main thread, so it runs later rather than inline.
            using (var h = new Handler(Looper.MainLooper))
                h.Post(proc);
		}

        public void CallNumberPhone(string strNumbPhone)
        {
            // The outcome of TryOpenAsync is not awaited, so a failed launch is not reported to
            // the caller.
            Launcher.TryOpenAsync(new System.Uri("tel:" + strNumbPhone));
        }
        public void OpenURL(string url)
        {
            if (url.IndexOf("://") <= 0)
                url = "http://" + url;
            Launcher.TryOpenAsync(new System.Uri(url, UriKind.RelativeOrAbsolute));
        }
        public void GetMyPhoneNumber(Obj success)
        {
            string res = "";
            // The number is read only after the user accepts the dialog; on any other answer, or
            // when the telephony service is missing, success still gets the empty string.
            Core.Events.RaisOnDialog(
                Language.Dialogs.Dialog.AddressBookRequest,
				Core.DialogType.QuestionPermission,
                (result, value) =>
                {
                    if (result == Core.DialogResultType.OK)
                    {
                        var tMgr = (TelephonyManager)Application.Context.GetSystemService(Context.TelephonyService);
                        if (tMgr != null)
                            res = tMgr.Line1Number;
                    }
                    if (success != null)
                        success(res);
                });
        }
        public void Print(object viewToPrint, string printJobName)
        {
        }
        public void StartTaxiClient(string hostAddr, int hostPort, int sendTimeout, int bufferSize, 
            byte[] dataDelimeter, TaxiClientDelegate input)
        {
            // Any previous client is disposed first, so at most one connection is open through
            // this object.
            StopTaxiClient();

            IPAddress ip;
            // Host names are resolved and the first address is used; the socket is made for that
            // address's family, IPv4 or IPv6.
            if (!IPAddress.TryParse(hostAddr, out ip))
            {
                try
                {
                    var adrs = Dns.GetHostAddresses(hostAddr);
                    if(adrs != null && adrs.Length != 0)
                        ip = adrs[0];
                }
                catch { }

                // If the lookup threw or returned no addresses, GetHostEntry is tried; a failure
                // there, or an empty list, ends in an exception to the caller.
                if(ip == null)
                    ip = Dns.GetHostEntry(hostAddr).AddressList[0];
            }
            _client = new TaxiDriverSocketClient(
                new IPEndPoint(ip, hostPort),
                sendTimeout, bufferSize, dataDelimeter, input);
        }

        public void StopTaxiClient()
        {
            if (_client != null)
                _client.Dispose();
        }
        public bool SendTaxiClient(byte[] data)
        {
            return _client.SocketSend(data);
        }

        public byte[] Compress(byte[] data)
        {
            // The result may be the input itself: for null or empty input, when gzip yields
            // nothing or more bytes, or on any error. A 10-byte input, for instance, cannot shrink
            // because gzip adds at least 18 bytes of header and trailer, so it comes back
            // unchanged; callers tell the cases apart with IsCompressed.
            if (data == null || data.Length == 0)
                return data;
          
                try
                {
                    using (var outStream = new MemoryStream())
                    {
                        // The gzip stream must be closed before ToArray, since closing writes the
                        // final block and trailer; closing also closes outStream, but
                        // MemoryStream.ToArray still works after that.
                        using (var tinyStream = new GZipStream(outStream, CompressionMode.Compress))
                        {
                            tinyStream.Write(data, 0, data.Length);
                        }

                        var res = outStream.ToArray();
                        if (res.Length == 0 || res.Length > data.Length)
                            return data;
                        return res;
                    }
                }
                catch 
                {
                    return data;
                }
        }
        public byte[] Decompress(byte[] data, int index = 0, int count = -1)
        {
            if (data == null || data.Length == 0)
                return null;

            // Data without the gzip signature gives null rather than the input, unlike Compress.
            if (!this.IsCompressed(data, index, count))
                return null;

            try
            {
                using (var outStream = new MemoryStream())
                {
                    // With a negative count the rest of the array from index is read.
                    using (var inStream = new MemoryStream(data, index, count < 0 ? data.Length - index : count))
                    using (var tinyStream = new GZipStream(inStream, CompressionMode.Decompress))
                    {
                        tinyStream.CopyTo(outStream);
                        return outStream.ToArray();
                    }
                }
            }
            catch 
            {
                return null;
            }
        }
        public bool IsCompressed(byte[] data, int index = 0, int count = -1)
        {
            // Counts of 1 or 2 are rejected as too short; a count of 0 or a negative count leaves
            // the length unchecked here.
            if (data == null || data.Length == 0 || (count > 0 && count <= 2))
                return false;

            try
            {
                // The first two bytes are read little-endian, so the gzip signature bytes 1F 8B
                // read as 0x8B1F; an index too close to the end throws and gives false.
                var header = BitConverter.ToUInt16(data, index);
                return header == 0x8b1f;
            }
            catch 
            {
                return false;
            }
        }
        public bool IsOpenUri(string url)
        {
			return true;
		}

        public byte[] CreatePCKFile(string xml)
        {
            return null;
        }
        
        public void ShowDocument(StoreDocumentType docType, eDocType contentType, string caption, byte[] showData,
            DialogResultDelegate callback, string icon, string url = "")
        {
        }
    }
    /// <summary>
    /// Answers location requests once: from the last known fix when its coordinates are non-zero,
    /// otherwise by listening for the next update from the first provider found at construction.
    /// </summary>
    class GPS : global::Android.App.Activity, ILocationListener
    {
        readonly LocationManager locationManager;        
        readonly IList<string> acceptableLocationProviders;
		
		bool isBusy;
		public event Obj OnLocation;
        public GPS()
        {
            locationManager = Application.Context.GetLocationManager();
            // Providers are listed once, enabled ones only and with no accuracy requirement, so
            // providers enabled later are not seen by this object.
            acceptableLocationProviders = locationManager.GetProviders(new Criteria { Accuracy = Accuracy.NoRequirement }, true);
        }

        public void OnLocationChanged(global::Android.Locations.Location location)
        {
			// The first update stops listening and clears the busy flag, so a later GetLoacation
			// starts afresh; handlers are cleared after the call, so each fires once.
			isBusy = false;
			locationManager.RemoveUpdates(this);
			if (OnLocation == null)
				return;
			OnLocation(new GeoLocation{ lat = (float)location.Latitude, lng = (float)location.Longitude});
			OnLocation = null;
		}

        public void OnProviderDisabled(string provider)
        {
        }

        public void OnProviderEnabled(string provider)
        {
        }

        public void OnStatusChanged(string provider, Availability status, Bundle extras)
        {
        }

		public void GetLoacation()
		{
			// While an update is awaited, further calls do nothing; their callbacks, already added
			// to OnLocation, fire with that update.
			if (isBusy)
				return;
			// With no provider, the waiting handlers get 0,0 at once.
			if (!acceptableLocationProviders.Any())
			{
				if (OnLocation != null)
				{
					OnLocation(new GeoLocation { lat = 0f, lng = 0f});
					OnLocation = null;
				}
			}				
			else
			{
				var location = locationManager.GetLastKnownLocation(acceptableLocationProviders.First());
				// A last fix with a latitude or longitude of exactly 0 is treated as missing and
				// triggers a live request with no minimum time or distance.
				if (location == null || location.Latitude == 0 || location.Longitude == 0)
				{
					isBusy = true;
					locationManager.RequestLocationUpdates(acceptableLocationProviders.First(), 0, 0, this);
				}
				else
				{
					if (OnLocation != null)
					{
						OnLocation(new GeoLocation { lat = (float)location.Latitude, lng = (float)location.Longitude});
						OnLocation = null;
					}
				}
			}
		}

		public new void Dispose()
		{
			base.Dispose();
		}

	}

    #region socket client    
    /// <summary>
    /// Holds one TCP connection: the constructor connects, a background task polls for incoming
    /// bytes and hands them to the callback, and SocketSend writes each message followed by the
    /// delimiter.
    /// </summary>
    class TaxiDriverSocketClient : IDisposable
    {
        private readonly int _bufferSize;
        private readonly byte[] _dataDelimeter;
        private readonly IPEndPoint _host;
        private readonly CancellationTokenSource _recvThrdCt;
        private readonly int _sendTimeout;
        private readonly AutoResetEvent _sendWaitingEvent = new AutoResetEvent(false);
        private volatile TaxiClientDelegate _callback;

        private Task _recvThrd;
        private volatile Socket _socket;

        public TaxiDriverSocketClient(
            IPEndPoint host, int sendTimeout, int bufferSize, byte[] dataDelimeter, TaxiClientDelegate input)
        {
            this._callback = input;
            this._host = host;
            this._bufferSize = bufferSize;
            this._sendTimeout = sendTimeout;
            this._dataDelimeter = dataDelimeter;

            this._socket = new Socket(
                this._host.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
            { SendTimeout = sendTimeout };
            // Connect runs while the socket is still blocking, so the constructor waits for the
            // connection or throws; only afterwards is the socket made non-blocking for the
            // polling receive loop.
            this._socket.Connect(this._host);
            this._socket.Blocking = false;
            this._socket.NoDelay = true;
            // With linger off, Close returns at once; OutOfBandInline delivers urgent data within
            // the normal stream.
            this._socket.LingerState = new LingerOption(false, 0);
            this._socket.SetSocketOption(
                SocketOptionLevel.Socket, SocketOptionName.OutOfBandInline, true);

            this._recvThrdCt = new CancellationTokenSource();
            this._recvThrd = Task.Factory.StartNew(
                this.ReceiveThreadProc, this._recvThrdCt.Token);
        }

        public void Dispose()
        {
            // Clearing _socket ends the receive loop at its next check; a loop already inside a
            // socket call may instead throw and report an error through the callback.
            if (this._socket != null)
            {
                try
                {
                    this._socket.Close();
                    this._socket.Dispose();
                }
                catch { }
                this._socket = null;
            }

            if (this._recvThrd != null)
            {
                try
                {
                    // The receive task gets twice the send timeout to finish, e.g. 10000 ms for a
                    // 5000 ms timeout, before its token is cancelled.
                    if (!this._recvThrd.Wait(this._sendTimeout * 2))
                        this._recvThrdCt.Cancel();
                }
                catch { }
                this._recvThrd = null;
            }
        }

        private void ReceiveThreadProc()
        {
            try
            {
                // One buffer is reused for every read and the callback runs on this task, so the
                // callback must use or copy the first received bytes before it returns; the next
                // Receive overwrites them.
                var tempBytes = new byte[this._bufferSize];
                while (!this._recvThrdCt.IsCancellationRequested && this._socket != null)
                {
                    // When no bytes are waiting, the loop sleeps 200 ms and checks again, so the
                    // non-blocking Receive is only called when data is there.
                    if (this._socket.Available <= 0)
                    {
                        Task.Delay(200).Wait();
                        continue;
                    }

                    var received = this._socket.Receive(tempBytes);
                    if (received > 0)
                        this._callback(false, tempBytes, received);
                }
            }
            catch 
            {
                // Any exception ends the loop and is reported as error true with no bytes.
                this._callback(true, new byte[] { }, 0);
            }
            this._recvThrd = null;
        }

        public bool SocketSend(byte[] data)
        {
            try
            {
                var bufs = new List<ArraySegment<byte>>(2);
                // Null or empty data sends the delimiter alone; otherwise data and delimiter go
                // out together in one gather send.
                if (data != null && data.Length != 0)
                    bufs.Add(new ArraySegment<byte>(data));
                bufs.Add(new ArraySegment<byte>(this._dataDelimeter));

                var totalSize = bufs.Sum(x => x.Count);

                Exception sendException = null;
                this._socket.BeginSend(bufs, SocketFlags.None, ar =>
                    {
                        try
                        {
                            var handler = (Socket)ar.AsyncState;
                            var sent = handler.EndSend(ar);
                            // A partial send counts as failure: 5 data bytes plus a 1-byte
                            // delimiter make a totalSize of 6, and sending only 4 of them leads to
                            // false.
                            if (sent != totalSize)
                                throw new global::Android.Accounts.NetworkErrorException(
                                    "Transferred " + sent + " bytes from " + totalSize);
                        }
                        catch (Exception ex)
                        {
                            sendException = ex;
                        }

                        this._sendWaitingEvent.Set();
                    }, this._socket);
                // SocketSend blocks until the completion callback sets the event; any error
                // captured there is rethrown here and turned into false by the outer catch.
                this._sendWaitingEvent.WaitOne();
                if (sendException != null)
                    throw sendException;
                return true;
            }
            catch { return false; }
        }
    }    
    #endregion    
}
