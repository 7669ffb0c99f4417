// Plain text stand-in of ZXing.Net.Mobile's Forms types (ZXingScannerView, ZXingDefaultOverlay). There is no
// camera: the text platform's `scan TEXT` command hands the text to OnScanResult as a ZXing.Result (from
// ZXing.Net) while the view is shown, scanning and analysing.
using System;
using Xamarin.Forms;

namespace ZXing.Net.Mobile.Forms
{
    public delegate void ScanResultDelegate(Result result);

    public delegate void FlashButtonClickedDelegate(Button sender, EventArgs e);

    public class ZXingScannerView : View
    {
        public event ScanResultDelegate OnScanResult;

        public bool IsScanning { get; set; }

        public bool IsAnalyzing { get; set; } = true;

        public bool IsTorchOn { get; set; }

        public void RaiseScanResult(Result result)
        {
            OnScanResult?.Invoke(result);
        }
    }

    /// <summary>Texts above and below the camera and a flash button, bound to its BindingContext as the callers set it.</summary>
    public class ZXingDefaultOverlay : Grid
    {
        public static readonly BindableProperty TopTextProperty =
            BindableProperty.Create(nameof(TopText), typeof(string), typeof(ZXingDefaultOverlay), string.Empty);
        public static readonly BindableProperty BottomTextProperty =
            BindableProperty.Create(nameof(BottomText), typeof(string), typeof(ZXingDefaultOverlay), string.Empty);
        public static readonly BindableProperty ShowFlashButtonProperty =
            BindableProperty.Create(nameof(ShowFlashButton), typeof(bool), typeof(ZXingDefaultOverlay), false);

        public event FlashButtonClickedDelegate FlashButtonClicked;

        public string TopText
        {
            get { return (string)GetValue(TopTextProperty); }
            set { SetValue(TopTextProperty, value); }
        }

        public string BottomText
        {
            get { return (string)GetValue(BottomTextProperty); }
            set { SetValue(BottomTextProperty, value); }
        }

        public bool ShowFlashButton
        {
            get { return (bool)GetValue(ShowFlashButtonProperty); }
            set { SetValue(ShowFlashButtonProperty, value); }
        }

        public ZXingDefaultOverlay()
        {
            var top = new Label();
            top.SetBinding(Label.TextProperty, nameof(TopText));
            var flash = new Button { Text = "Flash" };
            flash.SetBinding(IsVisibleProperty, nameof(ShowFlashButton));
            flash.Clicked += (s, e) => FlashButtonClicked?.Invoke(flash, e);
            var bottom = new Label();
            bottom.SetBinding(Label.TextProperty, nameof(BottomText));
            Children.Add(top, 0, 0);
            Children.Add(flash, 0, 1);
            Children.Add(bottom, 0, 2);
        }
    }
}
