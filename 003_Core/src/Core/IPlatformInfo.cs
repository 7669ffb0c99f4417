/*
 * Declares the contract each platform host implements for the shared code. IPlatformInfo covers
 * files and folders, network status, main-thread dispatch and document display; IPlatformInfo2
 * adds the wider device feature set. Shared code reaches it through Config.PlatformInfo, as the
 * store and POS code do for AppFolder and CertFolder. Alongside are the callback delegates some
 * members take, a platform enum with a single Android value and an empty document-type enum.
 */
using System;
using System.IO;
using System.Text;
using Core.DataIO;

namespace Core
{
    /// <summary>
    /// Signature of OnNetworkStatusChanged; reachable is the new state.
    /// </summary>
    public delegate void NetworkStatusChanged(bool reachable);

    /// <summary>
    /// Callback handed to StartTaxiClient as input, receiving an error flag, a buffer and a length.
    /// </summary>
    public delegate void TaxiClientDelegate(bool error, byte[] data, int len);

    public enum PlatformType
    {
        Android
    }

    /// <summary>
    /// Has no members, so only the default value 0 exists. It is still a parameter type of
    /// IPlatformInfo2.ShowDocument.
    /// </summary>
    public enum eDocType
    {
    }

    /// <summary>
    /// Coordinates are single-precision floats, about seven significant digits, so 50.45012 keeps
    /// roughly metre-level detail.
    /// </summary>
    public class GeoLocation
    {
        public float lat;
        public float lng;
    }

    /// <summary>
    /// Платформа: файлы, папки, сеть, главный поток (Config.PlatformInfo)
    /// </summary>
    public interface IPlatformInfo
    {
        event NetworkStatusChanged OnNetworkStatusChanged;
        bool NetworkEnabled { get; }
        string AppFolder { get; }
        string CertFolder { get; }
        string SdcardCertFolder { get; }
        bool AndroidQorLater { get; }
        string DeviceUUID { get; }
        string GetVersion();
        /// <summary>
        /// Optional parameters called through this interface take their defaults from this
        /// declaration, whatever the implementation declares; here immediately is false.
        /// </summary>
        void InvokeOnMainThread(Action proc, bool immediately = false);
        string PathCombine(params string[] paths);
        string GetFileName(string path);
        bool FileExists(string file);
        void FileDelete(string fileName);
        StreamWriter CreateWriter(string fileName, Encoding enc);
        Stream FileOpen(string fileName);
        byte[] FileReadAllBytes(string fileName);
        void FileWriteAllBytes(string fileName, byte[] buf);
        bool DirectoryExists(string dir);
        void CreateDirectory(string dir);
        /// <summary>
        /// recursively decides whether subfolders are searched with the same mask.
        /// </summary>
        string[] DirectoryGetFiles(string dir, string mask, bool recursively);
        string[] ExternalDirectoryGetFiles();
        byte[] ExternalFileReadAllBytes(string fileName);
        /// <summary>
        /// Results come back through the callback, not a return value.
        /// </summary>
        void ShowDocument(StoreDocument doc, Events.DialogResultDelegate callback);
        /// <summary>
        /// Renders text to image bytes, as a QR code when isQrCode is set. Calls through this
        /// interface default to 300 by 80.
        /// </summary>
        byte[] ConvertImageStream(string text, int width = 300, int height = 80, bool isQrCode = false);
    }

    /// <summary>
    /// Остальные возможности платформы Android
    /// </summary>
    public interface IPlatformInfo2 : IPlatformInfo
    {
        PlatformType Platform { get; }
        string PlatformVersion { get; }
        string GetBuild();
        string CheckPermission();
        void OpenRouteYNavigator(GeoLocation fr, GeoLocation to);
        void OpenRouteGoogleNavigator(GeoLocation fr, GeoLocation to);
        void GeoLoc(Events.Obj callback);
        /// <summary>
        /// Lets shared code raise OnNetworkStatusChanged on the platform object.
        /// </summary>
        void InvokeNetworkStatusChanged(bool reachable);
        void PlaySound(string fileName, int repeatCount, Events.EmptyDelegate callback = null);
        void StopSound();
        void RegisterLocalNotification(DateTime dateFired, string strAlert, string strBody, bool IsBadgeNumber = true, bool IsSound = true);
        void RebuildLocalNotification();
        void MakeShot(Events.DialogResultDelegate callback);
        byte[] BitmapResize(byte[] data, int width, int height);
        byte[] BitmapResize(byte[] data, int size);
        void ScanCode(Events.DialogResultDelegate callback);
        bool ExternalFileExists(string file);
        StreamWriter ExternalCreateWriter(string fileName, Encoding enc);
        void ExternalFileWriteAllBytes(string fileName, byte[] buf);
        Stream ExternalFileOpen(string fileName);
        void ExternalFileDelete(string fileName);
        bool FileDeleteWithCheck(string fileName);
        void CallNumberPhone(string strNumbPhone);
        void OpenURL(string url);
        void GetMyPhoneNumber(Events.Obj success);
        void Print(object viewToPrint, string printJobName);
        void StartTaxiClient(string hostAddr, int hostPort, int sendTimeout, int bufferSize, byte[] dataDelimeter, TaxiClientDelegate input);
        void StopTaxiClient();
        bool SendTaxiClient(byte[] data);
        byte[] Compress(byte[] data);
        byte[] Decompress(byte[] data, int index = 0, int count = -1);
        bool IsCompressed(byte[] data, int index = 0, int count = -1);
        bool IsOpenUri(string url);
        byte[] CreatePCKFile(string xml);
        void ShowDocument(StoreDocumentType docType, eDocType contentType, string caption, byte[] showData, Events.DialogResultDelegate callback, string icon, string url = "");
    }
}
