/*
 * Builds a Xamarin.Forms panel for one goods line of the owning page's CurentWare: its name,
 * barcode and price in disabled entries, a quantity counter and a bold total. The constructor and
 * SetDataView both read that ware from the NewCheckForm. When it is null they fall back to empty
 * text, quantity 1 and a total of 0.00. Moving the counter runs AmountChange, which writes the new
 * quantity and a recomputed cost back into the same ware object and then shows its COST. Dispose
 * detaches that handler so the counter stops changing the ware.
 */
using ERClient.Components;
using ERClient.Forms;
using ERClient.Helpers;
using System;
using System.Globalization;
using Xamarin.Forms;

namespace ERClient.Views.POSTerminal
{
    public class EditWaresView : ContentView
    {
        /// <summary>
        /// Barcode entry, set from the ware's CODE and read-only for the user.
        /// </summary>
        private readonly Entry codeField;
        private readonly Entry costField;
        /// <summary>
        /// Quantity editor. Its ValueChanged event is the only way this view changes the ware.
        /// </summary>
        private readonly UpDown amountCounter;
        private readonly Entry nameField;
        /// <summary>
        /// Owning page. CurentWare is read from it on every access rather than cached, so each
        /// method sees whichever ware the page holds at that moment, including null.
        /// </summary>
        private readonly NewCheckForm PageForm;
        /// <summary>
        /// Total label, the only display refreshed by AmountChange.
        /// </summary>
        private readonly Label summaTotalLabel;

        public EditWaresView(NewCheckForm page)
        {
            PageForm = page;
            HorizontalOptions = LayoutOptions.FillAndExpand;

            Image nameImage = new Image
            {
                Source = ImageSource.FromResource("ERClient.Images.POSTerminal.new_ecp.png"),
                Aspect = Aspect.AspectFit,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 35,
                Opacity = 0.9
            };
            Label nameLabel = new Label
            {
                Text = "Найменування",
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 0, 0, 255),
                FontSize = 18,
                LineBreakMode = LineBreakMode.TailTruncation
            };
            // Disabled, so the name can't be typed here. Only SetDataView changes it after
            // construction.
            nameField = new Entry
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 122, 255, 255),
                HeightRequest = 40,
                HorizontalTextAlignment = TextAlignment.Start,
                Placeholder = "Введіть найменування",
                Text = PageForm.CurentWare != null ? PageForm.CurentWare.NAME : "",
                IsEnabled = false
            };
            StackLayout nameData = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = {
                nameLabel, nameField
            }
            };
            StackLayout rowName = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 15,
                Children = { nameImage, nameData }
            };

            Image codeImage = new Image
            {
                Source = ImageSource.FromResource("ERClient.Images.POSTerminal.barcode.png"),
                Aspect = Aspect.AspectFit,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 35,
                Opacity = 0.9
            };
            Label codeLabel = new Label
            {
                Text = "Штрих-код",
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 0, 0, 255),
                FontSize = 18,
                LineBreakMode = LineBreakMode.TailTruncation
            };
            codeField = new Entry
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 122, 255, 255),
                HeightRequest = 40,
                HorizontalTextAlignment = TextAlignment.Start,
                Placeholder = "Введіть штрих-код",
                Text = PageForm.CurentWare != null ? PageForm.CurentWare.CODE : "",
                IsEnabled = false
            };
            StackLayout codeData = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = {
                codeLabel, codeField
            }
            };

            StackLayout rowCode = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 15,
                Children = { codeImage, codeData }
            };

            Label amountLabel = new Label
            {
                Text = "Кількість",
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 0, 0, 255),
                FontSize = 18,
                LineBreakMode = LineBreakMode.TailTruncation,
                HorizontalOptions = LayoutOptions.StartAndExpand
            };

            // Convert.ToInt32 rounds a fractional _AMOUNT to the nearest even integer, so 2.5
            // shows as 2 and 3.5 as 4. The counter bounds are 1 to 2000, and the null fallback of
            // 1 equals MinValue.
            amountCounter = new UpDown
            {
                Value = PageForm.CurentWare != null ? Convert.ToInt32(PageForm.CurentWare._AMOUNT) : 1,
                MinValue = 1,
                MaxValue = 2000,
                HorizontalOptions = LayoutOptions.End
            };

            // Paired with the unsubscribe in Dispose. While attached, every counter change is
            // written into the current ware.
            amountCounter.ValueChanged += AmountChange;

            StackLayout amountData = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 15,
                Padding = new Thickness(0, 5),
                Children = {
                    amountLabel,
                    amountCounter
                }
            };

            Label costLabel = new Label
            {
                Text = "Ціна",
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 0, 0, 255),
                FontSize = 18,
                LineBreakMode = LineBreakMode.TailTruncation,
                HorizontalOptions = LayoutOptions.StartAndExpand
            };
            // Invariant culture keeps a dot separator on any device locale: a price of 12.5 shows
            // as "12.50".
            costField = new Entry
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 122, 255, 255),
                HeightRequest = 40,
                HorizontalTextAlignment = TextAlignment.End,
                Placeholder = "0.00",
                WidthRequest = 100,
                Text = PageForm.CurentWare != null ? PageForm.CurentWare._PRICE.ToString("F2", CultureInfo.InvariantCulture) : "",
                IsEnabled = false
            };

            StackLayout costData = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 15,
                Padding = new Thickness(0, 5),
                Children = {
                costLabel, costField
            }
            };

            Label summaTotalTitle = new Label
            {
                Text = "СУМА",
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 0, 0, 255),
                FontAttributes = FontAttributes.Bold,
                FontSize = 20,
                LineBreakMode = LineBreakMode.TailTruncation,
                HorizontalOptions = LayoutOptions.StartAndExpand
            };
            // The initial total uses _PRICECHECK, not the _PRICE shown in costField, rounded to
            // two places away from zero. For example, 1 × 0.125 gives 0.13, where default banker's
            // rounding would give 0.12.
            summaTotalLabel = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 122, 255, 255),
                FontAttributes = FontAttributes.Bold,
                FontSize = 20,
                LineBreakMode = LineBreakMode.TailTruncation,
                Text = PageForm.CurentWare != null ? Math.Round(PageForm.CurentWare._AMOUNT * PageForm.CurentWare._PRICECHECK, 2, MidpointRounding.AwayFromZero).ToString("F2", CultureInfo.InvariantCulture) : 0.ToString("F2", CultureInfo.InvariantCulture),
                HorizontalOptions = LayoutOptions.EndAndExpand
            };

            StackLayout summaTotalData = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 15,
                Padding = new Thickness(0, 5),
                Children =
                {
                    summaTotalTitle,
                    summaTotalLabel
                }
            };

            // Rows top to bottom: name, barcode, separator, quantity, price, separator, total.
            Content = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Vertical,
                Padding = new Thickness(10),
                Spacing = 20,
                Children =
                {
                    rowName,
                    rowCode,
                    MyHelpers.GetLine(1),
                    amountData,
                    costData,
                    MyHelpers.GetLine(1),
                    summaTotalData,
                }
            };
        }

        /// <summary>
        /// e is the counter's new integer value, passed by the UpDown ValueChanged event.
        /// </summary>
        private void AmountChange(object sender, int e)
        {
            // With no current ware, the counter still moves but nothing is stored and the total
            // label keeps its old text.
            if (PageForm.CurentWare != null)
            {
                // The quantity is written straight into the shared ware object, so the page sees
                // the change without any separate save step.
                PageForm.CurentWare._AMOUNT = e;
                // Same formula and rounding as the constructor's initial total, so the stored cost
                // and the first displayed total agree. For example, 3 × 0.125 = 0.375 becomes
                // 0.38.
                PageForm.CurentWare._COST = Math.Round(PageForm.CurentWare._AMOUNT * PageForm.CurentWare._PRICECHECK, 2, MidpointRounding.AwayFromZero);
                // Shows the ware's COST property rather than formatting _COST here, so the
                // displayed text follows whatever formatting that property applies.
                summaTotalLabel.Text = PageForm.CurentWare.COST;
            }
        }

        /// <summary>
        /// Reloads every field from the page's current ware. It is needed when the page switches to
        /// another ware, because the constructor reads the ware only once.
        /// </summary>
        public void SetDataView()
        {
            nameField.Text = PageForm.CurentWare != null ? PageForm.CurentWare.NAME : "";
            codeField.Text = PageForm.CurentWare != null ? PageForm.CurentWare.CODE : "";
            // Uses the same integer conversion and null fallback of 1 as the constructor.
            amountCounter.Value = PageForm.CurentWare != null ? Convert.ToInt32(PageForm.CurentWare._AMOUNT) : 1;
            // Shows an empty price with the "0.00" placeholder when there is no ware, rather than
            // a zero value.
            costField.Text = PageForm.CurentWare != null ? PageForm.CurentWare._PRICE.ToString("F2", CultureInfo.InvariantCulture) : "";
            // Uses the ware's COST property here, while the constructor computes the total itself
            // from _AMOUNT and _PRICECHECK. With no ware, both show "0.00".
            summaTotalLabel.Text = PageForm.CurentWare != null ? PageForm.CurentWare.COST : 0.ToString("F2", CultureInfo.InvariantCulture); 
        }

        /// <summary>
        /// The class does not declare IDisposable, so nothing calls this automatically. The owner
        /// has to call it when the view is no longer used.
        /// </summary>
        public void Dispose()
        {
            // After this, counter changes no longer update the ware or the total label.
            amountCounter.ValueChanged -= AmountChange;
        }
    }
}
