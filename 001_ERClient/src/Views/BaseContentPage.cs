/*
 * Base page that draws its own header bar (a back image, a title and a right-hand button) and a
 * loading overlay in place of the system navigation bar. The constructor builds the header and
 * shows it alone. Assigning a non-null PageContent rebuilds Content as a grid holding the header,
 * the page content and the overlay. IsLoadingMask, ShowMask and HideMask drive the overlay, so
 * PageContent must be set before them. IsDisabledForm blocks repeated back taps until OnAppearing
 * clears it. The dialog helpers wrap DisplayAlert and report the answer through a
 * DialogResultDelegate.
 */
using System;

using Core;
using static Core.Events;
using ERClient.Forms.MyChecks;
using ERClient.Helpers;
using Logic.POSTerminal;
using Xamarin.Forms;

namespace ERClient.Views
{
    public class BaseContentPage : ContentPage
    {
        /// <summary>
        /// Assigned once in the constructor from POSTerminalService.Instance(); public so derived
        /// pages can reach the terminal service.
        /// </summary>
        public POSTerminalService _EnvrService;
        /// <summary>
        /// Set to true by the back tap and by OnBackButtonPressed, and cleared in OnAppearing;
        /// while it is true the header back tap does nothing.
        /// </summary>
        public bool IsDisabledForm { set; get; }
        bool _IsLoadingMask;
        public bool IsLoadingMask
        {
            get
            {
                return _IsLoadingMask;
            }
            set
            {
                // activity and gridProgress exist only after PageContent has been given a non-null
                // value, so setting this earlier dereferences null fields.
                _IsLoadingMask = value;
                activity.IsRunning = _IsLoadingMask;
                gridProgress.IsVisible = _IsLoadingMask;
            }
        }
        string _PageTitle;
        public string PageTitle
        {
            get
            {
                return _PageTitle;
            }
            set
            {
                _PageTitle = value;
                if (titleLabel != null)
                {
                    titleLabel.Text = _PageTitle;
                }
            }
        }

        StackLayout _PageContent;
        public StackLayout PageContent
        {
            get
            {
                return _PageContent;
            }
            set
            {
                // A null value is stored, but the page keeps showing whatever Content it had
                // before.
                _PageContent = value;
                // отображаем содержимое
                if (_PageContent != null)
                {
                    // headerView is the same instance on every assignment; each non-null value
                    // moves it into a new stack and creates a new overlay and indicator, which
                    // replace the ones the IsLoadingMask setter updates.
                    StackLayout content = new StackLayout
                    {
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        Children =
                                {
                                    // панель с заголовком
                                    headerView,
                                    _PageContent,
                                }
                    };
                    // With no row or column definitions both children go into cell 0,0, so the
                    // overlay added later covers the whole content.
                    Grid mainContentGrid = new Grid();
                    mainContentGrid.Children.Add(content);                            

                    // индикатор загрузки
                    gridProgress = new Grid
                    {
                        BackgroundColor = Color.FromHex("#50000000"),
                        Padding = new Thickness(50),
                    };
                    // The rows are Star, Auto, Star: rows 0 and 2 split the leftover height
                    // equally and row 1 takes the indicator's own height, which centres the
                    // indicator vertically.
                    gridProgress.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                    gridProgress.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
                    gridProgress.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                    // Copies the current mask state to the new overlay. The new indicator always
                    // starts running, but it stays hidden with its grid while the mask is off.
                    gridProgress.IsVisible = IsLoadingMask;

                    // индикатор
                    activity = new ActivityIndicator
                    {
                        IsEnabled = true,
                        IsVisible = true,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        IsRunning = true,
                        Color = Color.White,
                    };
                    // Column 0, row 1 is the middle Auto row.
                    gridProgress.Children.Add(activity, 0, 1);

                    // Added after the content, so it is drawn on top and covers it while visible.
                    mainContentGrid.Children.Add(gridProgress);
                    Content = mainContentGrid;
                }
            }
        }

        ActivityIndicator activity;
        Grid gridProgress;

        readonly Image backButton;
        readonly ContentView contentBack;
        readonly Label titleLabel;
        readonly Button headerButton;
        readonly ContentView headerView;

        public BaseContentPage()
        {
            _EnvrService = POSTerminalService.Instance();

            BackgroundColor = Color.FromHex("#FFffffff");

            // The system back button and bar are hidden; the custom header below takes their
            // place.
            NavigationPage.SetHasBackButton(this, false);
            NavigationPage.SetHasNavigationBar(this, false);


            contentBack = new ContentView
            {
                HeightRequest = 50,
                WidthRequest = 30,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.CenterAndExpand,
            };

            backButton = new Image
            {
                Source = ImageSource.FromResource("ERClient.Images.back.png"),
                Aspect = Aspect.AspectFit,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 30,
                WidthRequest = 30,
            };

            contentBack.Content = backButton;

            // событие клика назад
            var tapGestureRecognizerBack = new TapGestureRecognizer();
            // The flag is set before the back call, so a second tap is ignored until OnAppearing
            // runs again.
            tapGestureRecognizerBack.Tapped += (s, e) =>
            {
                if (!IsDisabledForm)
                {
                    IsDisabledForm = true;
                    OnBackButtonPressed();
                }
            };

            contentBack.GestureRecognizers.Add(tapGestureRecognizerBack);

            // Заголовок
            titleLabel = new Label
            {
                TextColor = Color.FromRgba(255, 255, 255, 255),
                FontSize = 20,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.Center,
            };

            headerButton = new Button
            {
                Text = "Готово",
                FontAttributes = FontAttributes.Bold,
                FontSize = 14,
                BackgroundColor = Color.FromRgba(0, 122, 255, 235),
                TextColor = Color.FromRgba(255, 255, 255, 255),
                BorderColor = Color.FromRgba(0, 122, 255, 135),
                BorderWidth = 1,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                IsVisible = false,
                WidthRequest = 90,
            };
            // The button is dimmed to 0.5 on each click; the base HeaderButtonClick sets it back
            // to 1, so an override that skips base leaves it dimmed.
            headerButton.Clicked += (object s, EventArgs e) =>
            {
                headerButton.Opacity = 0.5;
                HeaderButtonClick();
            };

            headerView = new ContentView
            {
                Padding = new Thickness(10, 0, 5, 0),
                HeightRequest = 50,
                MinimumHeightRequest = 50,
                BackgroundColor = Color.FromRgba(0, 78, 152, 255),
                VerticalOptions = LayoutOptions.Start,
                Content = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    VerticalOptions = LayoutOptions.Center,
                    Spacing = 10,
                    Children = { contentBack, titleLabel, headerButton }
                }
            };

            // Replaces the height and padding set in the initializer. On iOS the header is 60 high
            // with 10 top padding; on Android and other platforms it is 50 high with no top
            // padding. The left padding on every platform becomes 15.
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    headerView.HeightRequest = 60;
                    headerView.Padding = new Thickness(15, 10, 5, 0);
                    break;
                case Device.Android:
                    headerView.HeightRequest = 50;
                    headerView.Padding = new Thickness(15, 0, 5, 0);
                    break;
                default:
                    headerView.HeightRequest = 50;
                    headerView.Padding = new Thickness(15, 0, 5, 0);
                    break;
            }

            // Until PageContent is assigned, the page shows only the header and has no overlay.
            Content = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children =
                    {
                        headerView
                    }
            };

        }

        protected override void OnAppearing()
        {
            // Clears the flag each time the page comes into view, for example after a page pushed
            // on top of it is popped, so the back tap works again.
            IsDisabledForm = false;
            base.OnAppearing();
        }

        protected override bool OnBackButtonPressed()
        {
            // The pop is started without awaiting it. This path sets the flag but does not check
            // it, so the device back button is not blocked by it. Reporting the back as handled
            // keeps NavigationPage from popping a second page; on the first page it is not
            // handled, so the device back leaves the app.
            IsDisabledForm = true;
            bool handled = Navigation.NavigationStack.Count > 1;
            Navigation.PopAsync();

            return handled;
        }

        /// <summary>
        /// Обработчик клика по правовй кнопке
        /// </summary>
        protected virtual void HeaderButtonClick()
        {
            // Restores the opacity that the Clicked handler lowered to 0.5.
            headerButton.Opacity = 1;
        }

        /// <summary>
        /// Установить текст правой кнопки
        /// </summary>
        /// <param name="title">текст кнопки</param>
        public void SetHeaderButtonText(string title)
        {
            if (headerButton != null)
            {
                headerButton.Text = title;
            }
        }

        /// <summary>
        /// Показать скрыть правую кнопку
        /// </summary>
        /// <param name="isVisible">видимость</param>
        public void SetHeaderButtonVisible(bool isVisible)
        {
            if (headerButton != null)
            {
                headerButton.IsVisible = isVisible;
            }
        }

        /// <summary>
        /// Показать скрыть левую кнопку
        /// </summary>
        /// <param name="isVisible">видимость</param>
        public void SetHeaderBackButton(bool isVisible = true)
        {
            if (contentBack != null)
            {
                contentBack.IsVisible = isVisible;
            }
        }

        #region Работа с сообщениями
        /// <summary>
        /// Goes through IsLoadingMask, so PageContent must already be set.
        /// </summary>
        public void ShowMask()
        {
            IsLoadingMask = true;
        }

        public void HideMask()
        {
            IsLoadingMask = false;
        }
        /// <summary>
        /// async void, so the caller cannot await the answer and gets it only through the callback.
        /// The accept button "ТАК" gives Yes; any false result gives No. The second argument is
        /// always null.
        /// </summary>
        public async void ShowMessageYesNo(string title, string descr, DialogResultDelegate callback)
        {
            var result = await DisplayAlert(title, descr, "ТАК", "НІ");
          
            if (result == true)
            {
                callback?.Invoke(DialogResultType.Yes, null);
            }
            else {

                callback?.Invoke(DialogResultType.No, null);
            }
        }

        public async void ShowMessage(string title = null, string message = null, DialogResultDelegate callback = null)
        {
            // With a null accept text, only the cancel button "OK" is offered, and pressing it
            // makes DisplayAlert return false; that false is reported to the callback as Yes.
            var result = await DisplayAlert(title, message, null, "OK");

            if (result == false)
            {
                callback?.Invoke(DialogResultType.Yes, null);
            }
        }
        #endregion
    }
}
