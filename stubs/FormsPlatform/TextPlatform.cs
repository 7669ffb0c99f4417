// Plain text stand-in of the Xamarin.Forms platform renderer: it shows the top page of the running
// Application as text (see ScreenPrinter), takes alerts, prompts and action sheets through Xamarin.Forms'
// own messages, and acts on typed commands as a person would on the phone's screen:
//   tap N | tap TEXT, type N TEXT, header, back, yes, no, ok, answer TEXT, choose N, scan TEXT, quit.
// The thread that calls Init, Do, Screen or Run is the main thread: they drain its queue on it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using ZXing;
using ZXing.Net.Mobile.Forms;

namespace FormsPlatform
{
    public class TextPlatform
    {
        static readonly List<(Application App, object Args)> dialogs = new List<(Application, object)>();
        static readonly object subscriber = new object();
        static bool initialized;

        /// <summary>How long Do waits for the screen to become idle, and Run before it shows a screen still busy.</summary>
        static readonly TimeSpan timeout = TimeSpan.FromSeconds(30);

        /// <summary>True once the app was left (quit, back on the first page, QuitApplication).</summary>
        bool Closed => closed || TextPlatformServices.QuitRequested;

        bool closed;
        Page shownPage;

        public TextPlatform()
        {
            Init();
            TextPlatformServices.QuitRequested = false;
        }

        /// <summary>What Forms.Init does on the phone: call it before new Application().</summary>
        public static void Init()
        {
            TextPlatformServices.MainThreadId = Thread.CurrentThread.ManagedThreadId;
            if (initialized)
                return;
            initialized = true;
            MainThreadTasks.Start();
            Device.PlatformServices = new TextPlatformServices();
            Device.Info = new PhoneInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, SystemResources>();
            MessagingCenter.Subscribe<Page, AlertArguments>(subscriber, Page.AlertSignalName, (p, a) => dialogs.Add((Application.Current, a)));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(subscriber, Page.ActionSheetSignalName, (p, a) => dialogs.Add((Application.Current, a)));
            MessagingCenter.Subscribe<Page, PromptArguments>(subscriber, Page.PromptSignalName, (p, a) => dialogs.Add((Application.Current, a)));
        }

        /// <summary>The screen as text now (numbers as the commands take them).</summary>
        public string Screen
        {
            get
            {
                Pump();
                return Print().Text;
            }
        }

        /// <summary>Runs the main-thread queue until it is idle: nothing queued, no task the app started on the main thread still running, and no loading mask shown (unless a dialog waits for an answer).</summary>
        bool WaitIdle(TimeSpan timeout)
        {
            var end = DateTime.UtcNow + timeout;
            while (true)
            {
                Pump();
                if (TextPlatformServices.Queue.IsEmpty && !MainThreadTasks.Busy && (OpenDialog() != null || !Print().Busy))
                    return true;
                var left = end - DateTime.UtcNow;
                if (left <= TimeSpan.Zero)
                    return false;
                TextPlatformServices.Posted.WaitOne(left < TimeSpan.FromMilliseconds(50) ? left : TimeSpan.FromMilliseconds(50));
            }
        }

        /// <summary>Waits until idle, carries out one command, waits until idle again.</summary>
        public void Do(string command)
        {
            if (!WaitIdle(timeout))
                throw new TimeoutException("the screen stays busy, before: " + command);
            OnMainThread(() => Execute(command));
            if (!WaitIdle(timeout))
                throw new TimeoutException("the screen stays busy after: " + command + "\n" + Print().Text);
        }

        /// <summary>A thing whose text (after "button: "/"entry: ") is this text, else the first that contains it.</summary>
        static int Find(ScreenPrinter p, string text)
        {
            text = text.Trim();
            int exact = p.Used.FindIndex(1, x => string.Equals(x.Text.Substring(x.Text.IndexOf(": ") + 1).Trim(), text, StringComparison.OrdinalIgnoreCase));
            return exact > 0 ? exact : p.Used.FindIndex(1, x => x.Text.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>The host's loop: prints each changed screen, takes a command line when idle, until quit or the input ends.</summary>
        public void Run(TextReader input, TextWriter output)
        {
            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = input.ReadLine()) != null)
                    lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();
            string shown = null;
            var busySince = DateTime.UtcNow;
            while (!Closed)
            {
                bool idle;
                try
                {
                    idle = WaitIdle(TimeSpan.FromMilliseconds(100));
                }
                catch (Exception e)
                {
                    output.WriteLine("! " + e.GetType().Name + ": " + e.Message);
                    continue;
                }
                if (!idle && DateTime.UtcNow - busySince < timeout)
                    continue;
                string screen = Print().Text;
                if (screen != shown)
                {
                    output.WriteLine();
                    output.WriteLine(screen);
                    output.Flush();
                    shown = screen;
                }
                if (!lines.TryTake(out var command, 50))
                {
                    if (lines.IsCompleted)
                        break;
                    continue;
                }
                if (string.IsNullOrWhiteSpace(command) || command.TrimStart().StartsWith("#"))
                    continue;
                output.WriteLine("> " + command);
                busySince = DateTime.UtcNow;
                try
                {
                    OnMainThread(() => Execute(command));
                }
                catch (Exception e)
                {
                    output.WriteLine("! " + (e is ArgumentException || e is InvalidOperationException ? e.Message : e.GetType().Name + ": " + e.Message));
                }
            }
            if (Closed)
                output.WriteLine("(the app was closed)");
            output.Flush();
        }

        void Execute(string command)
        {
            Pump();
            var p = Print();
            lock (TextPlatformServices.Notes) TextPlatformServices.Notes.Clear();
            string[] words = command.Trim().Split(new[] { ' ' }, 2);
            string verb = words[0].ToLowerInvariant();
            string rest = words.Length > 1 ? words[1] : "";
            var dialog = OpenDialog();
            switch (verb)
            {
                case "quit":
                    closed = true;
                    return;
                case "back":
                    if (dialog != null)
                        Close(dialog.Value, false, null);
                    else if (TopLevelPage() is Page top && !top.SendBackButtonPressed() && TopPage() == p.Page)
                    {
                        if (top.Navigation.ModalStack.Contains(top))
                            top.Navigation.PopModalAsync();
                        else
                            closed = true; // the first page: Android leaves the app
                    }
                    return;
                case "yes":
                case "no":
                case "ok":
                case "answer":
                case "choose":
                    if (dialog == null)
                        throw new InvalidOperationException("no dialog is open");
                    Answer(dialog.Value, verb, rest);
                    return;
            }
            if (dialog != null)
                throw new InvalidOperationException("a dialog is open: answer it first (yes, no, ok, answer, choose, back)");
            switch (verb)
            {
                case "tap":
                    Usable(p, rest).Tap();
                    return;
                case "type":
                    string[] parts = rest.Split(new[] { ' ' }, 2);
                    var u = Usable(p, parts[0]);
                    if (u.Input == null)
                        throw new ArgumentException(parts[0] + " is no text field");
                    SetFocus(u.Input, true);
                    u.Input.Text = parts.Length > 1 ? parts[1] : "";
                    return;
                case "header":
                    if (p.Header == null)
                        throw new InvalidOperationException("no header button is shown");
                    p.Header();
                    return;
                case "scan":
                    var camera = p.Cameras.FirstOrDefault(c => c.IsScanning);
                    if (camera == null)
                        throw new InvalidOperationException("no camera is shown");
                    if (!camera.IsAnalyzing)
                        throw new InvalidOperationException("the camera is paused");
                    camera.RaiseScanResult(ResultOf(rest));
                    return;
                default:
                    throw new ArgumentException("unknown command: " + verb + " (tap N, type N TEXT, header, back, yes, no, ok, answer TEXT, choose N, scan TEXT, quit)");
            }
        }

        static ScreenPrinter.Usable Usable(ScreenPrinter p, string what)
        {
            if (!int.TryParse(what.Trim(), out int n))
                n = Find(p, what);
            if (n < 1 || n >= p.Used.Count)
                throw new ArgumentException("nothing numbered " + what + " on the screen");
            return p.Used[n];
        }

        /// <summary>What the camera would read from a code showing this text.</summary>
        static Result ResultOf(string text)
        {
            var format = !text.All(char.IsDigit) ? BarcodeFormat.QR_CODE
                : text.Length == 13 ? BarcodeFormat.EAN_13 : text.Length == 8 ? BarcodeFormat.EAN_8 : BarcodeFormat.CODE_128;
            return new Result(text, System.Text.Encoding.UTF8.GetBytes(text), null, format);
        }

        static void Answer((Application App, object Args) dialog, string verb, string rest)
        {
            switch (dialog.Args)
            {
                case AlertArguments a when verb == "yes" && a.Accept != null:
                    Close(dialog, true, null);
                    return;
                case AlertArguments a when verb == "no" && a.Accept != null:
                case AlertArguments b when verb == "ok" && b.Accept == null:
                    Close(dialog, false, null);
                    return;
                case ActionSheetArguments s when verb == "choose":
                    var options = SheetOptions(s);
                    if (!int.TryParse(rest.Trim(), out int n) || n < 1 || n > options.Count)
                        throw new ArgumentException("choose 1.." + options.Count);
                    Close(dialog, null, options[n - 1]);
                    return;
                case ActionSheetArguments s when verb == "no" && s.Cancel != null:
                case PromptArguments p when verb == "no" && p.Cancel != null:
                    Close(dialog, false, null);
                    return;
                case PromptArguments p when verb == "answer" || verb == "ok":
                    string text = verb == "ok" ? p.InitialValue ?? "" : rest;
                    Close(dialog, null, p.MaxLength >= 0 && text.Length > p.MaxLength ? text.Substring(0, p.MaxLength) : text);
                    return;
            }
            throw new InvalidOperationException("the open dialog has no " + verb);
        }

        static void Close((Application App, object Args) dialog, bool? yes, string text)
        {
            dialogs.Remove(dialog);
            switch (dialog.Args)
            {
                case AlertArguments a: a.SetResult(yes == true); break;
                case ActionSheetArguments s: s.SetResult(yes == false ? s.Cancel : text); break;
                case PromptArguments p: p.SetResult(yes == false ? null : text); break;
            }
        }

        internal static List<string> SheetOptions(ActionSheetArguments s)
        {
            var options = (s.Buttons ?? Enumerable.Empty<string>()).Where(b => b != null).ToList();
            if (s.Destruction != null)
                options.Add(s.Destruction);
            return options;
        }

        /// <summary>The open dialog on top, dropping those of an application no longer running.</summary>
        static (Application App, object Args)? OpenDialog()
        {
            dialogs.RemoveAll(d => d.App != Application.Current);
            return dialogs.Count > 0 ? dialogs[dialogs.Count - 1] : ((Application, object)?)null;
        }

        static InputView focusedEntry;

        /// <summary>Moves the keyboard focus, as a touch on a text field (or its Focus/Unfocus) does.</summary>
        internal static void SetFocus(InputView input, bool focused)
        {
            if (focused == (focusedEntry == input))
                return;
            if (focusedEntry != null)
                ((IElementController)focusedEntry).SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, false);
            focusedEntry = focused ? input : null;
            if (focused)
                ((IElementController)input).SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, true);
        }

        /// <summary>Runs what is queued for the main thread; tells pages when they come into view and go out of it.</summary>
        void Pump()
        {
            OnMainThread(() =>
            {
                do
                {
                    while (TextPlatformServices.Queue.TryDequeue(out var action))
                    {
                        action();
                        ShowTopPage();
                    }
                    ShowTopPage();
                }
                while (!TextPlatformServices.Queue.IsEmpty);
            });
        }

        /// <summary>Awaits in page code continue on the main thread; a test's own context comes back afterwards.</summary>
        static void OnMainThread(Action action)
        {
            TextPlatformServices.MainThreadId = Thread.CurrentThread.ManagedThreadId;
            var outer = SynchronizationContext.Current;
            bool wasMain = RunningAsMain;
            SynchronizationContext.SetSynchronizationContext(TextPlatformServices.Context);
            RunningAsMain = true;
            try
            {
                action();
            }
            finally
            {
                RunningAsMain = wasMain;
                SynchronizationContext.SetSynchronizationContext(outer);
            }
        }

        /// <summary>True while app code runs as the main thread (not a test's own code between commands).</summary>
        [ThreadStatic]
        internal static bool RunningAsMain;

        void ShowTopPage()
        {
            var top = TopPage();
            if (top == shownPage)
                return;
            shownPage?.SendDisappearing();
            shownPage = top;
            focusedEntry = null;
            for (Element e = top; e is Page page; e = e.Parent)
                page.IsPlatformEnabled = true;
            top?.SendAppearing();
        }

        static Page TopLevelPage()
        {
            var main = Application.Current?.MainPage;
            return main?.Navigation.ModalStack.LastOrDefault() ?? main;
        }

        static Page TopPage()
        {
            Page page = TopLevelPage();
            while (page is IPageContainer<Page> container && container.CurrentPage != null)
                page = container.CurrentPage;
            return page;
        }

        ScreenPrinter Print() => new ScreenPrinter(TopPage(), OpenDialog()?.Args);
    }
}
