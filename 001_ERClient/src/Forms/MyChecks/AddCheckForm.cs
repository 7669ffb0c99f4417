/*
 * Scans a receipt QR code with the camera, takes a register number and a receipt id from it, and
 * shows the matching receipt. A receipt already stored locally and fully loaded is shown at once.
 * Otherwise the page requests it from the environment service, stores the result and deletes any
 * stored copy still marked NotLoaded. Every assignment to viewMode rebuilds the page through
 * SetView. IsDisabledForm and the scanner's IsAnalyzing flag together block a second scan while
 * one is handled, and each error dialog clears both when closed so scanning resumes.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;

namespace ERClient.Forms.MyChecks
{
    using Xamarin.Forms;
    using Core;
    using static Core.Events;
    using Language.POSTerminal;
    using Logic.POSTerminal;
    using Logic;
    using CSPLibNET;

    using ERClient.Model;
    using ERClient.Views.POSTerminal;
    using ZXing.Net.Mobile.Forms;
    using ZXing;

    public class AddCheckForm: ERClient.Views.BaseContentPage
    {
        /// <summary>
        /// Starts at ScanStart, so the SetView call in the constructor shows the scanner.
        /// </summary>
        private TypeView _viewMode = TypeView.ScanStart;
        /// <summary>
        /// The receipt passed to CheckView in CheckHTML mode; it is replaced by the stored or
        /// downloaded receipt before the mode switches.
        /// </summary>
        CHECK Check;

        /// <summary>
        /// Both setter branches call SetView, so assigning the current value still rebuilds the
        /// page.
        /// </summary>
        TypeView viewMode {
            get { return _viewMode; }
            set {
                if (_viewMode != value)
                {
                    _viewMode = value;
                    SetView();
                }                
                else
                    SetView();
            }
        }
        public AddCheckForm()
        {
            Check = new CHECK();
            SetView();
        }

        /// <summary>
        /// Both fields are recreated by every SetView call; FlashClick and OnScan act on whichever
        /// scanner the field holds at that moment.
        /// </summary>
        public ZXingDefaultOverlay overlay;
        public ZXingScannerView zxing;

        /// <summary>
        /// Builds a new grid on each call, with the scanner view under its overlay, then picks the
        /// content by viewMode. ScanStart gets that grid with scanning started; CheckHTML gets a
        /// CheckView of Check and a visible header button.
        /// </summary>
        public void SetView()
        {
            SetHeaderBackButton(true);
            //scan
            zxing = new ZXingScannerView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
            };
            zxing.OnScanResult += OnScan;

            overlay = new ZXingDefaultOverlay
            {
                TopText = "Тримайте телефон над QR-кодом чеку",
                BottomText = "Сканування відбудеться автоматично",
                ShowFlashButton = true
            };
            overlay.BindingContext = overlay;
            overlay.FlashButtonClicked += FlashClick;

            Grid scanView = new Grid
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
            };
            scanView.Children.Add(zxing);
            scanView.Children.Add(overlay);

            if (viewMode == TypeView.ScanStart)
            {
                PageTitle = Language.POSTerminal.Menu.ScanQR_codecheck;

                PageContent = new StackLayout
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Padding = new Thickness(0, 0),
                    Children =
                    {
                        scanView
                    }
                };

                // Scanning starts only in ScanStart; in CheckHTML the new scanner is created but
                // not placed on the page.
                zxing.IsScanning = true;
            }
            else if (viewMode == TypeView.CheckHTML)
            {
                PageTitle = Language.POSTerminal.Menu.Check;
                PageContent = new StackLayout
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Padding = new Thickness(0, 0),
                    Children =
                    {
                        ( new CheckView(this, Check) )
                    }
                };

                SetHeaderButtonVisible(true);
            }
        }

        /// <summary>
        /// Toggles the torch of the current scanner when the overlay's flash button, enabled by
        /// ShowFlashButton, is pressed.
        /// </summary>
        private void FlashClick(Button sender, EventArgs e)
        {
            zxing.IsTorchOn = !zxing.IsTorchOn;
        }

        protected override bool OnBackButtonPressed()
        {

            return base.OnBackButtonPressed();
        }

        /// <summary>
        /// Clears the busy flag each time the page appears, so a scan can be handled again after
        /// returning to the page.
        /// </summary>
        protected override void OnAppearing()
        {
            IsDisabledForm = false;
            base.OnAppearing();
        }

        /// <summary>
        /// Runs the back-navigation handling before the base header action.
        /// </summary>
        protected override void HeaderButtonClick()
        {
            OnBackButtonPressed();
            base.HeaderButtonClick();
        }

        private void OnScan(ZXing.Result result)
        {
            // Scan results are handled on the main thread because the handler changes page content
            // and opens dialogs.
            Device.BeginInvokeOnMainThread(() =>
            {
                // Ignores results that arrive while an earlier one is still being handled;
                // analysing stops and the flag is set before any other work.
                if (!IsDisabledForm)
                {
                    zxing.IsAnalyzing = false;
                    IsDisabledForm = true;

                    // First tries the tax cabinet link, where fn is the register number and id is
                    // an online id or an offline id. An online id is a positive integer without a
                    // leading zero; an offline id is three such integers joined by dots. Extra
                    // &-parameters may follow. Null text is matched as an empty string and fails.
                    var match = Regex.Match(result.Text??"", @"^https:\/\/cabinet\.tax\.gov\.ua\/cashregs\/check\?fn=(?<reg>[1-9]\d*)&id=((?<onl>[1-9]\d*)|(?<ofl>[1-9]\d*\.[1-9]\d*\.[1-9]\d*))(&.*)*$");
                    if (!match.Success)
                    {
                        // Falls back to the short form register/id: 123/456 gives reg 123 and
                        // online id 456, and 123/4.5.6 gives offline id 4.5.6.
                        match = Regex.Match(result.Text ?? "", @"^(?<reg>[1-9]\d*)\/((?<onl>[1-9]\d*)|(?<ofl>[1-9]\d*\.[1-9]\d*\.[1-9]\d*))$");
                    }

                    if (match.Success)
                    {
                        long reg = Convert.ToInt64(match.Groups["reg"].Value);
                        // The id stays a string in both forms; only the register number is
                        // converted to a number.
                        string id = match.Groups["ofl"].Success ? match.Groups["ofl"]?.Value : match.Groups["onl"]?.Value;

                        // The local lookup uses only the id, not the register number.
                        var presentCheck = _EnvrService.PresentMyCheck(id);

                        // A stored receipt that is fully loaded is shown without any network
                        // request.
                        if (presentCheck != null && !presentCheck.NotLoaded)
                        {
                            Check = presentCheck;
                            viewMode = TypeView.CheckHTML;
                        }
                        else
                        {
                            // The mask covers the page while the request runs, and each outcome
                            // below hides it.
                            ShowMask();

                            _EnvrService.GetCheckRequest(res =>
                            {
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    // Only an OK status that carries a CHECK counts as a result.
                                    // An OK reply of another type, and any other status, both show
                                    // res.Message and resume scanning when the message is closed.
                                    if (res.StatusCode == HttpStatusCode.OK)
                                    {
                                        // Load Check
                                        if (res.Response is CHECK check)
                                        {
                                            HideMask();
                                            // Copies the certificate list from the response onto
                                            // the receipt before it is stored.
                                            check.CertList = res.CertList;
                                            Check = check;
                                            // The stored copy still marked NotLoaded is deleted
                                            // before the downloaded receipt is saved in its place;
                                            // both calls ignore their results.
                                            if (presentCheck != null && presentCheck.NotLoaded)
                                            {
                                                _EnvrService.DelMyCheck(presentCheck, (bool e, object o) => { });
                                            }

                                            _EnvrService.SaveMyCheck(Check, (bool e, object o) => { });
                                            if (!Check.NotLoaded)
                                                viewMode = TypeView.CheckHTML;
                                            else
                                            {
                                                // If the check is still NotLoaded, the dialog shows the
                                                // server's message, or that the check awaits
                                                // registration when the message is empty; scanning
                                                // resumes once it is closed.
                                                ShowMessage(null, String.IsNullOrEmpty(res.Message) ? "Очікується реєстрація" : res.Message, (DialogResultType e, object o) =>
                                                {
                                                    zxing.IsAnalyzing = true;
                                                    IsDisabledForm = false;
                                                });
                                            }
                                        }
                                        else
                                        {
                                            HideMask();
                                            ShowMessage(null, res.Message, (DialogResultType e, object o) =>
                                            {
                                                zxing.IsAnalyzing = true;
                                                IsDisabledForm = false;
                                            });
                                        }
                                    }
                                    else
                                    {
                                        HideMask();
                                        ShowMessage(null, res.Message, (DialogResultType e, object o) =>
                                        {
                                            zxing.IsAnalyzing = true;
                                            IsDisabledForm = false;
                                        });
                                    }
                                });
                            }, reg, id);
                        }
                    }
                    else
                    {
                        // Unrecognised text shows a warning, and closing it re-enables analysing
                        // and the form so the next scan is handled.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            HideMask();
                            ShowMessage("Увага!", "Неможливо розпізнати QR-код. Спробуйте ще.",
                                (DialogResultType e, object o) =>
                                {
                                    zxing.IsAnalyzing = true;
                                    IsDisabledForm = false;
                                });
                        });
                    }


                }
            });
        }

        /// <summary>
        /// The two layouts chosen in SetView: the live scanner or the receipt view.
        /// </summary>
        enum TypeView
        {
            ScanStart = 0,
            CheckHTML = 1
        }
    }
}
