// Plain text stand-in of the Xamarin.Forms platform renderer (the part Forms.Init sets up on a phone):
// Device.PlatformServices with a main-thread queue that TextPlatform drains, "Android" as the runtime
// platform, timers, named sizes, the device info and the system resources that Application asks for.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace FormsPlatform
{
    /// <summary>
    /// Runs main-thread work through one static queue. Post enqueues an action and sets Posted so a
    /// loop on the MainThreadId thread wakes to drain it. BeginInvokeOnMainThread, StartTimer
    /// callbacks, QueueTicker signals and MainThreadContext all hand their work to Post, so the
    /// queue is their only way onto the main thread. Send is the exception: called on the main
    /// thread, it runs the callback at once.
    /// </summary>
    internal class TextPlatformServices : IPlatformServices
    {
        internal static readonly ConcurrentQueue<Action> Queue = new ConcurrentQueue<Action>();
        internal static readonly AutoResetEvent Posted = new AutoResetEvent(false);
        internal static readonly MainThreadContext Context = new MainThreadContext();
        internal static readonly List<string> Notes = new List<string>();
        internal static int MainThreadId;
        internal static bool QuitRequested;
        static readonly HashSet<Timer> timers = new HashSet<Timer>();
        static readonly HttpClient http = new HttpClient();

        internal static void Post(Action action)
        {
            Queue.Enqueue(action);
            Posted.Set();
        }

        public bool IsInvokeRequired => Thread.CurrentThread.ManagedThreadId != MainThreadId;

        /// <summary>
        /// The theme is fixed at Light here, unlike Xamarin.Forms on Android, where it follows the
        /// system's night mode setting.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public string RuntimePlatform => Device.Android;

        // As Android's looper: always queued, also when called on the main thread.
        public void BeginInvokeOnMainThread(Action action) => Post(action);

        public Ticker CreateTicker() => new QueueTicker();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input) =>
            Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();

        public Color GetNamedColor(string name) => Color.Default;

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Body: return 16;
                case NamedSize.Caption: return 12;
                case NamedSize.Title: return 24;
                case NamedSize.Subtitle: return 16;
                case NamedSize.Header: return 96;
                default: return 14;
            }
        }

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) =>
            uri.IsFile ? Task.FromResult<Stream>(File.OpenRead(uri.LocalPath)) : http.GetStreamAsync(uri, cancellationToken);

        // Only the image cache of a renderer asks for it; nothing is drawn here.
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("no image cache in the text platform");

        public void OpenUriAction(Uri uri)
        {
            lock (Notes) Notes.Add("(opened outside the app: " + uri + ")");
        }

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => Post(() =>
            {
                if (callback())
                    timer.Change(interval, Timeout.InfiniteTimeSpan);
                else
                    lock (timers) { timers.Remove(timer); timer.Dispose(); }
            }), null, Timeout.Infinite, Timeout.Infinite);
            lock (timers) timers.Add(timer);
            timer.Change(interval, Timeout.InfiniteTimeSpan);
        }

        public void QuitApplication() => QuitRequested = true;

        // Nothing is measured in text: every view asks for one line.
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) =>
            new SizeRequest(new Size(Math.Min(widthConstraint, 100), 20));
    }

    /// <summary>The main thread's context: awaits in page code continue through the queue, as on the phone.</summary>
    internal class MainThreadContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object state) => TextPlatformServices.Post(() => d(state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread.ManagedThreadId == TextPlatformServices.MainThreadId)
                d(state);
            else
            {
                using (var done = new ManualResetEventSlim())
                {
                    TextPlatformServices.Post(() => { try { d(state); } finally { done.Set(); } });
                    done.Wait();
                }
            }
        }

        public override SynchronizationContext CreateCopy() => this;
    }

    /// <summary>Animation ticker: about 60 signals a second, delivered on the main thread.</summary>
    internal class QueueTicker : Ticker
    {
        Timer timer;

        protected override void EnableTimer() =>
            timer = new Timer(_ => TextPlatformServices.Post(() => SendSignals()), null, 16, 16);

        protected override void DisableTimer()
        {
            timer?.Dispose();
            timer = null;
        }
    }

    internal class PhoneInfo : DeviceInfo
    {
        public override Size PixelScreenSize => new Size(1080, 1920);
        public override Size ScaledScreenSize => new Size(360, 640);
        public override double ScalingFactor => 3;
    }

    internal class SystemResources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }
}
