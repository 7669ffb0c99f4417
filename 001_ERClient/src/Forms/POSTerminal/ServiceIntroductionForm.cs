/*
 * Records a service cash introduction: the cashier types a sum, and the header button sends it to
 * the environment service as a fiscal check. The button stays hidden until the sum field holds
 * text other than whitespace. On an OK reply the next local order number is advanced from the
 * returned ticket and a confirmation is shown. After that message is closed, the sent check gets
 * the tax order number, is saved on the device, and the page closes. On failure the error is shown
 * and the page stays open, so the cashier can send again.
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
    public class ServiceIntroductionForm : ERClient.Views.BaseContentPage
    {
        /// <summary>
        /// The sum entry; its text is sent unchanged as the cost of the only check line.
        /// </summary>
        Entry sumField;

        public ServiceIntroductionForm()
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

            // Removed again in Dispose, which OnBackButtonPressed calls.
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

            PageTitle = "Службове внесення";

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
        /// Sends the current sum with POSTerminalService.NextLocalNum as the local number, under
        /// the mask.
        /// </summary>
        protected override void HeaderButtonClick()
        {
            base.HeaderButtonClick();

            ShowMask();

            _EnvrService.SendServiceIntroductionCheck(resFiscalCheck =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (resFiscalCheck.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        HideMask();

                        var result = resFiscalCheck.Response as TICKET;
                        // The next local number follows the server's ORDERNUM; for example,
                        // ORDERNUM 41 sets it to 42.
                        POSTerminalService.NextLocalNum = Convert.ToInt64(result.ORDERNUM) + 1;

                        ShowMessage(null, Language.POSTerminal.Menu.FiscalizationconfirmedGFSU, (DialogResultType e, object o) =>
                        {
                            // Only a request document that is a CHECK receives ORDERTAXNUM and is
                            // saved; in any other case the page closes without saving.
                            if (resFiscalCheck.RequestDocument is CHECK check)
                            {
                                check.CHECKHEAD.ORDERTAXNUM = result.ORDERTAXNUM;
                                _EnvrService.SaveCheck(check, (bool saveRes, object saveResObj) => 
                                {
                                    HideMask();
                                    // Leaving the page after the save callback runs, whatever the
                                    // save result, so a failed save does not keep the cashier on
                                    // this page; a failed save (saveRes is true) is shown first.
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
                        // A rejected request leaves the sum and the header button unchanged, so
                        // the same sum can be sent again.
                        HideMask();
                        ShowMessage("Помилка!", resFiscalCheck.Message, null);
                    }
                });
            }, null, POSTerminalService.NextLocalNum, new List<CHECKBODY>() { new CHECKBODY() { COST = sumField.Text } } );
        }

        protected override void OnAppearing()
        {
            IsDisabledForm = false;
            base.OnAppearing();
        }

        /// <summary>
        /// Detaches the text handler before the base back handling.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            Dispose();
            return base.OnBackButtonPressed();
        }

        /// <summary>
        /// Shows the send button for any text that is not whitespace; the value is not checked as a
        /// number here.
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
