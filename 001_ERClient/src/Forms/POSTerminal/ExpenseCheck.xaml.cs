/*
 * Lets the user type one sum and send it as an expense check made of a single line with amount 1
 * and that sum as price. The header button is hidden until the field holds non-whitespace text. On
 * success the reply's order number advances POSTerminalService.NextLocalNum, the returned tax
 * number is written into the sent check, the check is saved and the page closes. On failure the
 * server message is shown and the page stays open.
 */
using ERClient.Views;
using Logic.POSTerminal;
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace ERClient.Forms.POSTerminal
{
    public class ExpenseCheck : BaseContentPage
    {
        /// <summary>
        /// Its raw text is sent as PRICE without parsing, e.g. "12.50".
        /// </summary>
        Entry sumField;
        public ExpenseCheck()
        {
            this.SetView();
        }
        public void SetView()
        {
            this.SetHeaderBackButton();

            var sumLabel = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgb(0, 0, 0),
                FontSize = 18,
                LineBreakMode = LineBreakMode.TailTruncation,
                Text = "Сума",
                HorizontalOptions = LayoutOptions.StartAndExpand
            };
            this.sumField = new Entry
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgb(0, 122, 255),
                HeightRequest = 40,
                HorizontalTextAlignment = Xamarin.Forms.TextAlignment.End,
                Placeholder = "0.00",
                WidthRequest = 100,
                Keyboard = Keyboard.Numeric
            };
            // Subscribed once here and removed in Dispose.
            sumField.TextChanged += this.sumFieldTextChanged;

            var sumRow= new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 15,
                Padding = new Thickness(15),
                Children = { sumLabel, sumField }

            };

            PageTitle = "Повернення товару";

            base.PageContent = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children = {
                    sumRow
                }

            };


            IsDisabledForm = false;

            // Hidden at start because the field starts empty; sumFieldTextChanged shows the button
            // once text is typed.
            SetHeaderButtonVisible(false);
           


        }

        protected override void HeaderButtonClick()
        {
            base.HeaderButtonClick();
            ShowMask();
            // The counter and the check are updated directly in the callback; only the page steps
            // are posted to the main thread.
            _EnvrService.SendExpenseCheck((resFiscalCheck) => {
                if (resFiscalCheck.StatusCode == System.Net.HttpStatusCode.OK)
                {
                       
                    var tiket=resFiscalCheck.Response as TICKET;
                    POSTerminalService.NextLocalNum = Convert.ToInt64(tiket.ORDERNUM) + 1;
                    var check = resFiscalCheck.RequestDocument as CHECK;
                    if (check != null)
                    {
                        check.CHECKHEAD.ORDERTAXNUM = tiket.ORDERTAXNUM;
                        // The page closes when SaveCheck reports back, whatever eventType says.
                        _EnvrService.SaveCheck(check, (eventType, obj) =>
                        {
                            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                            {
                                HideMask();
                                this.Dispose();
                                base.OnBackButtonPressed();
                            });
                        });

                    }
                    else
                    {
                        // If the sent document is not a CHECK, nothing is saved and the page
                        // closes without calling Dispose.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            HideMask();
                            base.OnBackButtonPressed();
                        });
                    }
                }
                else
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        HideMask();
                        ShowMessage("Помилка!", resFiscalCheck.Message);
                    });

                }
            }, null, POSTerminalService.NextLocalNum, new List<CHECKBODY>() { new CHECKBODY() { _AMOUNT = 1, PRICE = sumField.Text } }, null);
        }

        /// <summary>
        /// Back unhooks the text handler before leaving.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            this.Dispose();
            return base.OnBackButtonPressed();
        }
        public void sumFieldTextChanged(object sender, TextChangedEventArgs e)
        {
            // E.g. "5" shows the button, while "" or "   " hide it.
            SetHeaderButtonVisible(!string.IsNullOrWhiteSpace(sumField.Text));
        }
        /// <summary>
        /// Only detaches the text handler from the sum field.
        /// </summary>
        public void Dispose()
        {

            this.sumField.TextChanged -= sumFieldTextChanged;

        }
    }
}
