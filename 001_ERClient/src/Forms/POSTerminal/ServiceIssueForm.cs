/*
 * Records a service cash issue: a sum typed by the cashier is sent to the environment service as a
 * fiscal check when the header button is pressed. The button shows only while the sum field holds
 * text other than whitespace. An OK reply advances the next local order number from the returned
 * ticket and shows a confirmation. Closing that message stores the tax order number on the sent
 * check, saves it on the device and leaves the page. A failed request shows the server message and
 * keeps the page open for another attempt.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Logic.POSTerminal;
using Xamarin.Forms;
using Core;
using static Core.Events;

namespace ERClient.Forms.POSTerminal
{
    public class ServiceIssueForm : ERClient.Views.BaseContentPage
    {
        /// <summary>
        /// Its raw text becomes the COST of the single check line sent to the service.
        /// </summary>
        Entry sumField;
        
        public ServiceIssueForm()
        {
            SetView();
        }

        public void SetView()
        {
            SetHeaderBackButton(true);

            var sumLabel = new Label()
            {
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.Black,
                FontSize = 18,
                LineBreakMode = LineBreakMode.TailTruncation,
                Text = "Сума",
                HorizontalOptions = LayoutOptions.StartAndExpand
            };

            sumField = new Entry()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgb(0, 122, 255),
                HeightRequest = 40,
                HorizontalTextAlignment = TextAlignment.End,
                Placeholder = "0.00",
                WidthRequest = 100,
                Keyboard = Keyboard.Numeric
            };

            // Detached by Dispose when the page goes back.
            sumField.TextChanged += sumFieldTextChanged;

            var sumRow = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Spacing = 15,
                Padding = 15,
                Children =
                {
                    sumLabel,
                    sumField
                }
            };

            PageTitle = "Службова видача";

            PageContent = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    sumRow
                }
            };

            IsDisabledForm = false;

            SetHeaderButtonVisible(false);
        }

        /// <summary>
        /// Sends the issue with the current NextLocalNum under the mask; the send outcome decides
        /// whether the page closes.
        /// </summary>
        protected override void HeaderButtonClick()
        {
            base.HeaderButtonClick();
            ShowMask();

            _EnvrService.SendServiceIssuanceCheck(resFiscalCheck =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (resFiscalCheck.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        HideMask();

                        var result = resFiscalCheck.Response as TICKET;
                        // ORDERNUM from the ticket plus one becomes the next local number; for
                        // example, 17 gives 18.
                        POSTerminalService.NextLocalNum = Convert.ToInt64(result.ORDERNUM) + 1;

                        ShowMessage(null, Language.POSTerminal.Menu.FiscalizationconfirmedGFSU, (DialogResultType e, object o) =>
                        {
                            // The tax order number goes onto the request document only when that
                            // document is a CHECK; otherwise the page closes without a save.
                            if (resFiscalCheck.RequestDocument is CHECK check)
                            {
                                check.CHECKHEAD.ORDERTAXNUM = result.ORDERTAXNUM;
                                _EnvrService.SaveCheck(check, (bool saveRes, object saveResObj) => 
                                {
                                    HideMask();
                                    // Navigation back happens after saving; a failed save (saveRes is
                                    // true) is shown first, and the page closes once its message is closed.
                                    if (saveRes)
                                        ShowMessage("Помилка!", "Чек не збережено на пристрої", (DialogResultType r, object v) => OnBackButtonPressed());
                                    else
                                        OnBackButtonPressed();
                                });
                            }
                            else
                            {
                                HideMask();
                                OnBackButtonPressed();
                            }
                        });
                    }
                    else
                    {
                        // On a non-OK status the page stays as it was, with the sum kept, so the
                        // cashier can retry.
                        HideMask();
                        ShowMessage("Помилка!", resFiscalCheck.Message, null);
                    }
                });
            }, null, POSTerminalService.NextLocalNum, new List<CHECKBODY>() { new CHECKBODY() { COST = sumField.Text } } );
        }

        /// <summary>
        /// Removes the text handler before the base back handling.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            Dispose();
            return base.OnBackButtonPressed();
        }

        /// <summary>
        /// Toggles the send button on whether the text is non-whitespace; the sum is not parsed
        /// here.
        /// </summary>
        public void sumFieldTextChanged(object sender, TextChangedEventArgs e)
        {
            SetHeaderButtonVisible(!string.IsNullOrWhiteSpace(sumField.Text));
        }

        public void Dispose()
        {
            sumField.TextChanged -= sumFieldTextChanged;
        }
    }
}
