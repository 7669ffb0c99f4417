/*
 * An IPlatformInfo for Core tests that maps every file operation onto the local file system under
 * one folder. The network is off until a test sets NetworkEnabled, and status-change events are
 * never raised. Main-thread work runs inline, or goes into a queue that the test drains itself
 * when MainThread is set.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Core;
using Core.DataIO;

namespace Core.Tests
{
    /// <summary>
    /// Platform of the tests: a folder on disk, no network unless turned on, everything on the
    /// calling thread unless a main-thread queue is given.
    /// </summary>
    class TestPlatform : IPlatformInfo
    {
        public TestPlatform(string folder) { AppFolder = folder; }
        /// <summary>
        /// Handlers are dropped, so network status never changes on its own and tests switch it
        /// only through NetworkEnabled.
        /// </summary>
        public event NetworkStatusChanged OnNetworkStatusChanged { add { } remove { } }
        public bool NetworkEnabled { get; set; }
        /// <summary>
        /// Null means callbacks run at once on the calling thread; a queue collects them for the
        /// test to run.
        /// </summary>
        public System.Collections.Concurrent.ConcurrentQueue<Action> MainThread;
        public string AppFolder { get; }
        public string CertFolder => Path.Combine(AppFolder, "cert");
        /// <summary>
        /// Both certificate locations point at one folder, so whatever the code reads from either
        /// place is found there.
        /// </summary>
        public string SdcardCertFolder => CertFolder;
        public bool AndroidQorLater => true;
        public string DeviceUUID => "test";
        public string GetVersion() => "1";
        public void InvokeOnMainThread(Action proc, bool immediately = false)
        {
            // The immediately flag is not looked at: a queued callback always waits for the test
            // to drain the queue.
            if (MainThread != null) MainThread.Enqueue(proc); else proc();
        }
        public string PathCombine(params string[] paths) => Path.Combine(paths);
        public string GetFileName(string path) => Path.GetFileName(path);
        public bool FileExists(string file) => File.Exists(file);
        public void FileDelete(string fileName) => File.Delete(fileName);
        public StreamWriter CreateWriter(string fileName, Encoding enc) => new StreamWriter(fileName, false, enc);
        public Stream FileOpen(string fileName) => File.OpenRead(fileName);
        public byte[] FileReadAllBytes(string fileName) => File.ReadAllBytes(fileName);
        public void FileWriteAllBytes(string fileName, byte[] buf) => File.WriteAllBytes(fileName, buf);
        public bool DirectoryExists(string dir) => Directory.Exists(dir);
        public void CreateDirectory(string dir) => Directory.CreateDirectory(dir);
        /// <summary>
        /// The recursive flag is not passed on, so only the top directory is searched.
        /// </summary>
        public string[] DirectoryGetFiles(string dir, string mask, bool recursively) => Directory.GetFiles(dir, mask);
        /// <summary>
        /// There is no external storage: no files are listed, reads give null, no documents are
        /// shown and no images are produced.
        /// </summary>
        public string[] ExternalDirectoryGetFiles() => new string[0];
        public byte[] ExternalFileReadAllBytes(string fileName) => null;
        public void ShowDocument(StoreDocument doc, Events.DialogResultDelegate callback) { }
        public byte[] ConvertImageStream(string text, int width = 300, int height = 80, bool isQrCode = false) => null;

        public static string NewFolder()
        {
            // A GUID per call keeps each test's folder separate; the folders are left in the temp
            // directory afterwards.
            string dir = Path.Combine(Path.GetTempPath(), "coretests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
