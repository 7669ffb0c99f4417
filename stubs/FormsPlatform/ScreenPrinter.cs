// Plain text stand-in of the Xamarin.Forms platform renderer's drawing: one page as the lines a person
// would read on the phone, a number on each thing that can be used. Views laid side by side (horizontal
// stacks, grid columns) share a line; hidden views are left out; images show only as the name of a
// tapped picture; a running activity indicator is the loading mask.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using ZXing.Net.Mobile.Forms;

namespace FormsPlatform
{
    internal class ScreenPrinter
    {
        internal class Usable
        {
            public string Text;
            public Action Tap;
            public InputView Input;
        }

        public readonly List<Usable> Used = new List<Usable> { null };
        public readonly List<ZXingScannerView> Cameras = new List<ZXingScannerView>();
        public Action Header;
        public bool Busy;
        public readonly string Text;
        public readonly Page Page;

        static readonly ConditionalWeakTable<InputView, object> watched = new ConditionalWeakTable<InputView, object>();
        readonly Button headerButton;

        public ScreenPrinter(Page page, object dialog)
        {
            Page = page;
            if (page == null)
            {
                Text = "(no page)";
                return;
            }
            var lines = new List<string>();
            if (!string.IsNullOrEmpty(page.Title))
                lines.Add("== " + page.Title + " ==");
            headerButton = HeaderButton(page);
            var item = page.ToolbarItems.FirstOrDefault();
            if (headerButton == null && item != null)
            {
                Header = () => ((IMenuItemController)item).Activate();
                lines.Add("[header] " + item.Text);
            }
            if (page.IsBusy)
            {
                Busy = true;
                lines.Add("(loading...)");
            }
            lines.AddRange(Walk(page));
            lock (TextPlatformServices.Notes)
                lines.AddRange(TextPlatformServices.Notes);
            lines.AddRange(DialogLines(dialog));
            Text = string.Join("\n", lines);
        }

        /// <summary>The page's own header button (a Button field named so), as pages drawing their own header keep it.</summary>
        static Button HeaderButton(Page page)
        {
            for (var t = page.GetType(); t != typeof(Page); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(Button).IsAssignableFrom(f.FieldType) && f.Name.IndexOf("header", StringComparison.OrdinalIgnoreCase) >= 0)
                        return f.GetValue(page) as Button;
            return null;
        }

        int Add(Usable usable)
        {
            Used.Add(usable);
            return Used.Count - 1;
        }

        string Numbered(Usable usable, string text)
        {
            usable.Text = text;
            return "[" + Add(usable) + "] " + text;
        }

        List<string> Walk(Element e)
        {
            var lines = new List<string>();
            if (e is VisualElement visual && !visual.IsVisible)
                return lines;
            var taps = (e as View)?.GestureRecognizers.OfType<TapGestureRecognizer>().ToList();
            int tapNumber = taps?.Count > 0 ? Add(null) : 0;
            switch (e)
            {
                case Label label:
                    lines.AddRange(Split(label.FormattedText != null ? label.FormattedText.ToString() : label.Text));
                    break;
                case InputView input:
                    if (!watched.TryGetValue(input, out _))
                    {
                        watched.Add(input, null);
                        input.FocusChangeRequested += (s, a) => { TextPlatform.SetFocus(input, a.Focus); a.Result = true; };
                    }
                    string text = (input as Entry)?.IsPassword == true ? new string('*', input.Text?.Length ?? 0) : input.Text;
                    if (!input.IsEnabled || input.IsReadOnly)
                        lines.AddRange(Split(text));
                    else
                        lines.Add(Numbered(new Usable { Input = input, Tap = () => TextPlatform.SetFocus(input, true) },
                            "entry: " + (string.IsNullOrEmpty(text) ? "(" + input.Placeholder + ")" : text)));
                    break;
                case Button button:
                    if (button == headerButton)
                    {
                        if (button.IsEnabled)
                            Header = button.SendClicked;
                        lines.Add("[header] " + button.Text);
                    }
                    else if (button.IsEnabled)
                        lines.Add(Numbered(new Usable { Tap = button.SendClicked }, "button: " + button.Text));
                    else
                        lines.Add("button: " + button.Text + " (disabled)");
                    break;
                case ActivityIndicator indicator:
                    if (indicator.IsRunning)
                    {
                        Busy = true;
                        lines.Add("(loading...)");
                    }
                    break;
                case WebView web:
                    lines.AddRange(WebText(web.Source));
                    break;
                case ZXingScannerView camera:
                    Cameras.Add(camera);
                    // The scanner view prints only its state (off, scanning or paused, and the
                    // torch) in place of the live camera preview that ZXing.Net.Mobile's scanner
                    // view shows.
                    lines.Add("[camera: " + (!camera.IsScanning ? "off" : camera.IsAnalyzing ? "scanning" : "paused") + (camera.IsTorchOn ? ", torch on" : "") + "]");
                    break;
                case ListView list:
                    Rows(list, lines);
                    break;
                case StackLayout stack when stack.Orientation == StackOrientation.Horizontal:
                    lines.Add(OneLine(stack.Children));
                    break;
                case Grid grid:
                    // Children are placed by Grid.GetRow and Grid.GetColumn alone, unlike the
                    // Xamarin.Forms grid layout: RowSpan, ColumnSpan and row or column sizes are
                    // ignored, so a child spanning several rows appears once, in its first row.
                    foreach (var row in grid.Children.GroupBy(Grid.GetRow).OrderBy(r => r.Key))
                        if (row.Select(Grid.GetColumn).Distinct().Count() > 1)
                            lines.Add(OneLine(row.OrderBy(Grid.GetColumn)));
                        else
                            foreach (var child in row)
                                lines.AddRange(Walk(child));
                    break;
                default:
                    foreach (var child in ((IElementController)e).LogicalChildren)
                        lines.AddRange(Walk(child));
                    break;
            }
            lines.RemoveAll(string.IsNullOrWhiteSpace);
            if (tapNumber == 0)
                return lines;
            string tapText = lines.Count > 0 ? string.Join("  ", lines) : "(" + ImageNames(e) + ")";
            Used[tapNumber] = new Usable { Text = tapText, Tap = () => taps.ForEach(t => t.SendTapped((View)e)) };
            return new List<string> { "[" + tapNumber + "] " + tapText };
        }

        string OneLine(IEnumerable<Element> children) => string.Join("  ", children.SelectMany(Walk));

        void Rows(ListView list, List<string> lines)
        {
            var items = list.TemplatedItems;
            for (int i = 0; i < items.Count; i++)
            {
                int index = i;
                Cell cell = items[i];
                // Only TextCell rows (ImageCell among them, as it derives from TextCell) and
                // ViewCell rows print. A SwitchCell or EntryCell row gives empty text and is
                // skipped, though Xamarin.Forms draws those rows with their switch or entry.
                string text = cell is TextCell textCell ? string.Join("  ", Split(textCell.Text).Concat(Split(textCell.Detail)))
                    : cell is ViewCell viewCell ? string.Join("  ", Walk(viewCell.View)) : "";
                if (!string.IsNullOrWhiteSpace(text))
                    lines.Add(Numbered(new Usable { Tap = () => list.NotifyRowTapped(index, cell) }, text));
            }
        }

        static IEnumerable<string> Split(string text) =>
            (text ?? "").Split('\n').Select(l => l.TrimEnd('\r')).Where(l => !string.IsNullOrWhiteSpace(l));

        /// <summary>The text of the page a browser would show: tags stripped, a line per block, "[image]" for pictures.</summary>
        static IEnumerable<string> WebText(WebViewSource source)
        {
            // A page given by URL is never loaded here and only its address is printed, whereas a
            // Xamarin.Forms WebView navigates to the URL and shows the page.
            if (source is UrlWebViewSource url)
                return new[] { "(web page " + url.Url + ")" };
            string html = (source as HtmlWebViewSource)?.Html ?? "";
            var ignoreCase = RegexOptions.IgnoreCase | RegexOptions.Singleline;
            html = Regex.Replace(html, @"<!--.*?-->|<(script|style|head)\b.*?</\1\s*>", "", ignoreCase);
            html = Regex.Replace(html, @"\s+", " ");
            html = Regex.Replace(html, @"<img\b[^>]*>", "[image]", ignoreCase);
            html = Regex.Replace(html, @"<br\b[^>]*>|</?(p|div|tr|h\d|li|table|ul|ol|center|hr)\b[^>]*>", "\n", ignoreCase);
            html = Regex.Replace(html, @"</t[dh]\s*>", "  ", ignoreCase);
            html = Regex.Replace(html, @"<[^>]*>", "");
            return Split(WebUtility.HtmlDecode(html)).Select(l => Regex.Replace(l, @"[ \u00a0]{3,}", "  ").Trim());
        }

        static string ImageNames(Element e)
        {
            var names = Descendants(e).OfType<Image>().Where(i => i.IsVisible).Select(i => ImageName(i.Source));
            return string.Join(" ", names.DefaultIfEmpty("tap"));
        }

        static IEnumerable<Element> Descendants(Element e) =>
            new[] { e }.Concat(((IElementController)e).LogicalChildren.SelectMany(Descendants));

        /// <summary>"ERClient.Images.totrash.png" gives "totrash"; a resource image keeps its name only in the loader it was made with.</summary>
        static string ImageName(ImageSource source)
        {
            string name = source is FileImageSource file ? file.File
                : source is UriImageSource uri ? uri.Uri?.AbsolutePath
                : source is StreamImageSource stream ? CapturedName(stream.Stream, 3) : null;
            if (string.IsNullOrEmpty(name))
                return "image";
            name = Path.GetFileNameWithoutExtension(name);
            return name.Substring(name.LastIndexOf('.') + 1);
        }

        static string CapturedName(Delegate loader, int depth)
        {
            if (loader?.Target == null || depth == 0)
                return null;
            foreach (var f in loader.Target.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var value = f.GetValue(loader.Target);
                if (value is string s)
                    return s;
                if (value is Delegate inner && CapturedName(inner, depth - 1) is string found)
                    return found;
            }
            return null;
        }

        static string Heading(string title) => string.IsNullOrEmpty(title) ? "---" : "--- " + title + " ---";

        static IEnumerable<string> DialogLines(object dialog)
        {
            var lines = new List<string>();
            switch (dialog)
            {
                case AlertArguments alert:
                    lines.Add(Heading(alert.Title));
                    lines.AddRange(Split(alert.Message));
                    lines.Add(alert.Accept == null ? "[ok] " + alert.Cancel : "[yes] " + alert.Accept + "  [no] " + alert.Cancel);
                    break;
                case ActionSheetArguments sheet:
                    lines.Add(Heading(sheet.Title));
                    var options = TextPlatform.SheetOptions(sheet);
                    for (int i = 0; i < options.Count; i++)
                        lines.Add("[choose " + (i + 1) + "] " + options[i]);
                    if (sheet.Cancel != null)
                        lines.Add("[no] " + sheet.Cancel);
                    break;
                case PromptArguments prompt:
                    lines.Add(Heading(prompt.Title));
                    lines.AddRange(Split(prompt.Message));
                    lines.Add("[answer TEXT] " + prompt.Accept + (string.IsNullOrEmpty(prompt.InitialValue) ? "" : "  [ok] " + prompt.InitialValue)
                        + (string.IsNullOrEmpty(prompt.Placeholder) ? "" : "  (" + prompt.Placeholder + ")") + (prompt.Cancel == null ? "" : "  [no] " + prompt.Cancel));
                    break;
            }
            return lines;
        }
    }
}
