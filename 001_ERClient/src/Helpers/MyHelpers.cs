/*
 * Helpers shared by the client views: a behavior that caps the length of an Entry, builders for a
 * list cell with a thin separator line, and a builder that turns an embedded HTML check template
 * into a WebView source. The check builder reads the template bytes through Resources.GetBytes and
 * inserts a QR image made by the platform service. It then hands the HTML to
 * POSTerminalService.GetHtmlCheck to fill in the rest of the check.
 */
using Xamarin.Forms;
using ERClient.Views;
using Logic.POSTerminal;
using Core;

namespace ERClient.Helpers {
    /// <summary>
    /// Keeps an Entry's text no longer than MaxLength; the handler is added on attach and removed
    /// on detach, so those two overrides must stay paired.
    /// </summary>
    public class EntryLengthBehavior : Behavior<Entry> {
        public int MaxLength { get; set; }
        protected override void OnAttachedTo(Entry bindable) {
            base.OnAttachedTo(bindable);
            bindable.TextChanged += OnEntryTextChanged;
        }
        protected override void OnDetachingFrom(Entry bindable) {
            base.OnDetachingFrom(bindable);
            bindable.TextChanged -= OnEntryTextChanged;
        }
        void OnEntryTextChanged(object sender, TextChangedEventArgs e) {
            Entry entry = (Entry) sender;
            if(entry.Text.Length > MaxLength) {
                var text = entry.Text;
                // Only the last character goes on each pass, but assigning Text raises TextChanged
                // again, so a paste that overshoots by several characters is trimmed one at a time
                // until it fits; with MaxLength 5, pasting "abcdefg" becomes "abcdef", then
                // "abcde".
                text = text.Remove(text.Length - 1); // remove last char
                entry.Text = text;
            }
        }
    }

    public static class MyHelpers {

        /// <summary>
        /// Wraps the given row layout in a white cell 55 units high and adds a one-unit separator
        /// line under it.
        /// </summary>
        public static ViewCell GetViewCell(StackLayout stackViewCell) {

            return new ViewCell() {
                Height = 55,
                View = new StackLayout {
                    BackgroundColor = Color.White,
                    Spacing = 3,
                    Padding = new Thickness(10, 0),
                    Orientation = StackOrientation.Vertical,
                    Children =
                    {
                        stackViewCell,
                        GetLine(1)
                    }
                }
            };
        }

        /// <summary>
        /// The line is black at low alpha (30 of 255), and its height is the border thickness
        /// passed in.
        /// </summary>
        public static ContentView GetLine(int heightBorder = 1) {
            return new ContentView {
                BackgroundColor = Color.FromRgba(0, 0, 0, 30),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Start,
                HeightRequest = heightBorder
            };
        }

        public static HtmlWebViewSource GetHtmlWebViewSourceCheck(BaseContentPage page, CHECK check) {
            HtmlWebViewSource webViewSource = new HtmlWebViewSource();

            // If the template resource is missing, Html is never set and an empty source is
            // returned.
            byte[] data = ERClient.Images.Resources.GetBytes("ERClient.Images.Info.Check2.html");
            if(data != null) {
                string htmForm = System.Text.Encoding.UTF8.GetString(data, 0, data.Length);

                if(check != null) {
                    string urlFull = "https://cabinet.tax.gov.ua/cashregs/check?fn=" + check.CHECKHEAD.CASHREGISTERNUM + "&id=" + check.CHECKHEAD.ORDERTAXNUM;
                    // The verification link is built from the check header's register number and
                    // order tax number. The platform service renders it into 300x300 image bytes,
                    // which are inlined as a base64 data URI, so the QR travels inside the HTML
                    // itself.
                    string img64 = System.Convert.ToBase64String(DependencyService.Get<IPlatformInfo>().ConvertImageStream(urlFull, 300, 300, true));
                    string imgUrlData = string.Format("data:image/jpg;base64,{0}", img64);
                    // The QR image replaces the placeholder marker first, and GetHtmlCheck then
                    // fills the rest of the template from the check.
                    htmForm = htmForm.Replace("<!--#QR#-->", "<p align=\"CENTER\" style=\"margin-bottom: 0\"><img width=\"200\" height=\"200\" src=\"" + imgUrlData + "\"/></p>");
                    htmForm = POSTerminalService.GetHtmlCheck(check, htmForm);
                }
                else {
                    // A null check only shows an error message; the template is still returned
                    // with its placeholders unfilled.
                    page.ShowMessage("Помилка!", "Чек порожній");
                }
                webViewSource.Html = htmForm;
            }
            return webViewSource;
        }
    }
}
