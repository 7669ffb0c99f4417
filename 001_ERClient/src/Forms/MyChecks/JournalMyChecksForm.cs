/*
 * Shows a journal of the user's saved checks as a single list, grouped by month with a header row
 * and a total row for each month, or a single centred label when the history is empty. SetView
 * builds the page once from the constructor, and GetListItems turns
 * POSTerminalService.HistoryMyChecks into the flat row collection that one cell template renders
 * by toggling its parts. Tapping a row either opens the check or, for a check still awaiting
 * registration, fetches it from the service, replaces the stored copy and opens it. After such a
 * replacement, _needRefreshList makes OnAppearing rebuild the rows when the page shows again.
 */
using ERClient.Forms.POSTerminal;
using ERClient.Helpers;
using ERClient.Model;
using ERClient.Views;
using Language;
using Logic.POSTerminal;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Xamarin.Forms;

namespace ERClient.Forms.MyChecks
{
    public class JournalMyChecksForm : BaseContentPage
    {
        /// <summary>
        /// Created only when the history has entries at build time, so it stays null on the
        /// empty-archive page; the only code that reads it again is the refresh in OnAppearing.
        /// </summary>
        private ListView JournalListView;
        /// <summary>
        /// Set after a pending check has been replaced by its registered version, so the list is
        /// rebuilt the next time the page appears; OnAppearing clears it before rebuilding.
        /// </summary>
        private bool _needRefreshList;

        public JournalMyChecksForm()
        {
            SetView();
        }

        /// <summary>
        /// Chooses the list or the empty label once, from the history as it is at construction
        /// time; a history that fills later does not swap the empty label for a list.
        /// </summary>
        public void SetView()
        {
            SetHeaderBackButton(true);

            // A null history and an empty one both take the empty-label branch, because the
            // null-conditional comparison is false for null.
            if (POSTerminalService.HistoryMyChecks?.Count > 0)
            {
                JournalListView = new ListView
                {
                    SeparatorVisibility = SeparatorVisibility.None,
                    VerticalOptions = LayoutOptions.Start,
                    HasUnevenRows = true,
                    ItemTemplate = new DataTemplate(() =>
                    {
                        // One template serves three kinds of row: the item box, the month header
                        // box and the total box are all built for every cell, and the IsItem,
                        // IsTitle and IsTotal bindings show only the one matching the row.
                        var totalTitleLabel = new Label
                        {
                            VerticalOptions = LayoutOptions.Center,
                            HorizontalOptions = LayoutOptions.StartAndExpand,
                            TextColor = Color.FromRgba(0, 0, 0, 250),
                            FontAttributes = FontAttributes.Bold,
                            FontSize = 14
                        };
                        totalTitleLabel.SetBinding(Label.TextProperty, "Title");

                        var totalSummaLabel = new Label
                        {
                            VerticalOptions = LayoutOptions.Center,
                            HorizontalOptions = LayoutOptions.End,
                            TextColor = Color.FromRgba(0, 122, 255, 255),
                            FontAttributes = FontAttributes.Bold,
                            FontSize = 14
                        };
                        totalSummaLabel.SetBinding(Label.TextProperty, "Summa");

                        var monthTitleLabel = new Label
                        {
                            VerticalOptions = LayoutOptions.Center,
                            HorizontalOptions = LayoutOptions.CenterAndExpand,
                            TextColor = Color.FromRgba(0, 0, 0, 250),
                            FontSize = 15
                        };
                        monthTitleLabel.SetBinding(Label.TextProperty, "Title");

                        var dayMonthLabel = new Label
                        {
                            VerticalOptions = LayoutOptions.End,
                            HorizontalOptions = LayoutOptions.Center,
                            TextColor = Color.FromRgba(0, 0, 0, 250),
                            FontAttributes = FontAttributes.Bold,
                            FontSize = 14
                        };
                        dayMonthLabel.SetBinding(Label.TextProperty, "DayMonth");
                        // Weekend rows get a different colour, chosen per row in GetListItems and
                        // bound to both the day number and the weekday name.
                        dayMonthLabel.SetBinding(Label.TextColorProperty, "DayOfWeekColor");

                        var dayWeekLabel = new Label
                        {
                            VerticalOptions = LayoutOptions.Center,
                            HorizontalOptions = LayoutOptions.Center,
                            TextColor = Color.FromRgba(0, 0, 0, 200),
                            FontSize = 10
                        };
                        dayWeekLabel.SetBinding(Label.TextProperty, "DayWeek");
                        dayWeekLabel.SetBinding(Label.TextColorProperty, "DayOfWeekColor");

                        var dayTimeLabel = new Label
                        {
                            VerticalOptions = LayoutOptions.Start,
                            HorizontalOptions = LayoutOptions.Center,
                            TextColor = Color.FromRgba(0, 0, 0, 200),
                            FontSize = 10
                        };
                        dayTimeLabel.SetBinding(Label.TextProperty, "DayTime");

                        // The left column stacks day of month, weekday and time with no spacing
                        // between them.
                        var box_left = new StackLayout
                        {
                            VerticalOptions = LayoutOptions.Center,
                            Orientation = StackOrientation.Vertical,
                            Spacing = 0,
                            Padding = new Thickness(0)
                        };
                        box_left.Children.Add(dayMonthLabel);
                        box_left.Children.Add(dayWeekLabel);
                        box_left.Children.Add(dayTimeLabel);

                        var itemTitleLabel = new Label
                        {
                            VerticalOptions = LayoutOptions.Center,
                            TextColor = Color.FromRgba(0, 0, 0, 250),
                            FontAttributes = FontAttributes.Bold,
                            FontSize = 14
                        };
                        itemTitleLabel.SetBinding(Label.TextProperty, "Title");

                        var itemSubtitleLabel = new Label
                        {
                            VerticalOptions = LayoutOptions.Center,
                            TextColor = Color.FromRgba(0, 0, 0, 200),
                            FontSize = 12,
                            LineBreakMode = LineBreakMode.TailTruncation
                        };
                        itemSubtitleLabel.SetBinding(Label.TextProperty, "Subtitle");

                        var itemSummaLabel = new Label
                        {
                            VerticalOptions = LayoutOptions.Center,
                            TextColor = Color.FromRgba(0, 122, 255, 255),
                            FontSize = 12,
                            LineBreakMode = LineBreakMode.TailTruncation
                        };
                        itemSummaLabel.SetBinding(Label.TextProperty, "Summa");
                        // The amount shows only on rows that can open a detail view; pending rows
                        // set IsDetail but carry no Summa, so their amount label is empty.
                        itemSummaLabel.SetBinding(IsVisibleProperty, "IsDetail");

                        var detailImage = new Image
                        {
                            Source = ImageSource.FromResource("ERClient.Images.detail.png"),
                            Aspect = Aspect.AspectFit,
                            HorizontalOptions = LayoutOptions.End,
                            VerticalOptions = LayoutOptions.Center,
                            HeightRequest = 17
                        };
                        detailImage.SetBinding(Image.IsVisibleProperty, "IsDetail");

                        var box_item = new StackLayout
                        {
                            Padding = new Thickness(0),
                            Orientation = StackOrientation.Horizontal,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            VerticalOptions = LayoutOptions.CenterAndExpand,
                            Children =
                            {
                               box_left,

                                new StackLayout {
                                    VerticalOptions = LayoutOptions.Center,
                                    HorizontalOptions = LayoutOptions.StartAndExpand,
                                    Spacing = 0,
                                    Padding = new Thickness(10, 0),
                                    Children =
                                    {
                                        itemTitleLabel,
                                        itemSubtitleLabel
                                    }
                                },

                                itemSummaLabel,

                                detailImage
                            }
                        };
                        // Header and total rows leave IsItem false, so this box and the separator
                        // line below stay hidden for them.
                        box_item.SetBinding(StackLayout.IsVisibleProperty, "IsItem");

                        var box_title = new StackLayout
                        {
                            Padding = new Thickness(10, 13),
                            Orientation = StackOrientation.Horizontal,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            VerticalOptions = LayoutOptions.CenterAndExpand,
                            BackgroundColor = Color.FromRgba(204, 204, 204, 50),
                            Children =
                            {
                                monthTitleLabel
                            }
                        };
                        box_title.SetBinding(StackLayout.IsVisibleProperty, "IsTitle");

                        var box_total = new StackLayout
                        {
                            Padding = new Thickness(5, 10),
                            Orientation = StackOrientation.Horizontal,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            VerticalOptions = LayoutOptions.Start,
                            Children =
                            {
                                totalTitleLabel,
                                totalSummaLabel
                            }
                        };
                        box_total.SetBinding(StackLayout.IsVisibleProperty, "IsTotal");

                        // The separator is bound to IsItem like the item box, so header and total
                        // rows are drawn without it.
                        var line = MyHelpers.GetLine(1);
                        line.SetBinding(StackLayout.IsVisibleProperty, "IsItem");

                        // HasUnevenRows is on, so the rows are not held to one fixed height.
                        return new ViewCell
                        {
                            View = new StackLayout
                            {
                                BackgroundColor = Color.FromHex("#FFffffff"),
                                Spacing = 3,
                                Padding = new Thickness(10, 0),
                                Orientation = StackOrientation.Vertical,
                                Children =
                                {
                                    box_item,
                                    box_title,
                                    box_total,
                                    line
                                }
                            },
                            Height = 55
                        };
                    }),
                    ItemsSource = GetListItems()
                };
                // Row taps go to OnSelectedItem, which clears the selection and decides what to
                // open.
                JournalListView.ItemSelected += OnSelectedItem;
                JournalListView.BackgroundColor = Color.FromHex("#FFffffff");

                PageContent = new StackLayout
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Children =
                    {
                        new ContentView
                        {
                            Padding = new Thickness(0),
                            Content = JournalListView
                        }
                    }
                };
            }
            else
            {
                PageContent = new StackLayout
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Children =
                    {
                        new Label {
                            Text = "АРХІВ ПОРОЖНІЙ",
                            HorizontalOptions = LayoutOptions.Center,
                            VerticalOptions = LayoutOptions.CenterAndExpand,
                            TextColor = Color.FromRgba(0, 0, 0, 200),
                            FontSize = 16,
                            LineBreakMode = LineBreakMode.TailTruncation
                        }
                    }
                };
            }

            // Title and the enabled state are set on both branches, so they hold for the empty
            // page too.
            PageTitle = Language.POSTerminal.Menu.Archive;
            IsDisabledForm = false;
        }

        /// <summary>
        /// Builds the rows in two passes: first one row per check, then a pass that sorts them by
        /// date and inserts month headers and totals. Returns null when the history is null or
        /// empty, which leaves the list with no items.
        /// </summary>
        private ObservableCollection<MyJournaltem> GetListItems()
        {
            var list = POSTerminalService.HistoryMyChecks;

            if (!(list?.Count > 0))
            {
                return null;
            }

            var checkItems = new ObservableCollection<MyJournaltem>();
            // Ids are numbered in the order of the first sort; header and total rows keep the
            // default Id.
            int i = 0;

            // This pass sorts by DocumentDtCreate even for pending checks, whose shown date is
            // OfflineDtCreate; the final order comes from the second pass, which sorts on Date.
            foreach (var check in list.OrderByDescending(check => check.DocumentDtCreate))
            {
                // A check awaiting registration has only offline data, so its title, date and
                // weekday come from the Offline fields and it gets no amount.
                if (check.NotLoaded)
                {
                    var title = $"№ {check.OfflineTaxNum}";

                    checkItems.Add(new MyJournaltem
                    {
                        Id = i++,
                        Title = $"{title}",
                        Subtitle = "Очікується реєстрація",
                        Date = check.OfflineDtCreate,
                        DayMonth = check.OfflineDtCreate.ToString("dd"),
                        DayWeek = DateTimes.DateDayOfWeek(check.OfflineDtCreate),
                        DayTime = check.OfflineDtCreate.ToString("HH:mm"),
                        DayOfWeekColor = check.OfflineDtCreate.DayOfWeek == DayOfWeek.Saturday || check.OfflineDtCreate.DayOfWeek == DayOfWeek.Sunday
                            ? Color.FromRgba(185, 81, 102, 255) : Color.FromRgba(0, 122, 255, 255),

                        Item = check,

                        IsDetail = true,
                        IsItem = true
                    });
                }
                else
                {
                    // A registered check shows its document number and its stored total text, or
                    // "0.00" when the total is missing.
                    var title = $"№ {check.DocumentTaxNum}";
                    // Type 3 is labelled as a cash withdrawal and subtype 1 as a return. Every
                    // other type, including a missing head, is labelled as a purchase.
                    var subtitle = check.CHECKHEAD?.DOCTYPE == (int)POSCheckDocumentType.CashWithdrawal ? "Видача готівки" : check.CHECKHEAD?.DOCSUBTYPE == (int)POSCheckDocumentSubType.CheckReturn ? "Повернення товару" : "Придбання товару";

                    // IsDetail allows opening only sale and cash-withdrawal documents, matching
                    // the types OnSelectedItem navigates for.
                    checkItems.Add(new MyJournaltem
                    {
                        Id = i++,
                        Title = $"{title}",
                        Subtitle = $"{subtitle}",
                        Summa = check.CHECKTOTAL?.SUM ?? "0.00",
                        Date = check.DocumentDtCreate,
                        DayMonth = check.DocumentDtCreate.ToString("dd"),
                        DayWeek = DateTimes.DateDayOfWeek(check.DocumentDtCreate),
                        DayTime = check.DocumentDtCreate.ToString("HH:mm"),
                        DayOfWeekColor = check.DocumentDtCreate.DayOfWeek == DayOfWeek.Saturday || check.DocumentDtCreate.DayOfWeek == DayOfWeek.Sunday
                            ? Color.FromRgba(185, 81, 102, 255) : Color.FromRgba(0, 122, 255, 255),

                        Item = check,

                        IsDetail = check.CHECKHEAD?.DOCTYPE == (int)POSCheckDocumentType.SaleGoods || check.CHECKHEAD?.DOCTYPE == (int)POSCheckDocumentType.CashWithdrawal,
                        IsItem = true
                    });
                }
            }

            var items = new ObservableCollection<MyJournaltem>();

            // Starting from MinValue makes the first row open a month header for any date outside
            // January of year 1.
            DateTime checkDate = DateTime.MinValue;
            decimal checkTotal = 0.00M;

            // Because rows arrive newest first, the checks of each month are contiguous, so
            // comparing each row with the last header's month and year is enough to find month
            // boundaries.
            foreach (var item in checkItems.OrderByDescending(o => o.Date))
            {
                if (item.Item is CHECK check)
                {
                    // A change of month or year closes the previous group and opens a new one;
                    // rows within the same month only add to the running total.
                    if (item.Date.Month != checkDate.Month || item.Date.Year != checkDate.Year)
                    {
                        // The month before closes with its own total row.
                        if (items.Count > 0)
                        {
                            // The first header has no month before it, so no total is added when
                            // items is still empty. F2 with the invariant culture writes the
                            // amount with two decimals and a dot, for example 120 as "120.00",
                            // whatever the device culture.
                            items.Add(new MyJournaltem { Title = "Сума", Summa = checkTotal.ToString("F2", CultureInfo.InvariantCulture), IsTotal = true });
                        }
                        // checkDate keeps the first, newest date seen in the month, which is
                        // enough because only its month and year are compared.
                        checkDate = item.Date;

                        items.Add(new MyJournaltem
                        {
                            Title = DateTimes.MonthDateToString(item.Date),
                            IsTitle = true
                        });

                        // The running total restarts at zero for each new month, after the old
                        // month's total has been written.
                        checkTotal = 0.00M;
                    }

                    // Type 0 adds its sum, while a return (type 0, subtype 1) and type 3 subtract
                    // it. Other types, and rows with no head (such as those awaiting
                    // registration), leave the total unchanged. For example, sales of 100.00 and
                    // 50.00 with one type 3 row of 30.00 give 120.00.
                    if (check.CHECKHEAD?.DOCTYPE == (int)POSCheckDocumentType.SaleGoods && check.CHECKHEAD.DOCSUBTYPE != (int)POSCheckDocumentSubType.CheckReturn)
                    {
                        // Totals use the decimal _SUM, while the rows themselves display the SUM
                        // text.
                        checkTotal += check.CHECKTOTAL?._SUM ?? 0.0M;
                    }
                    else if (check.CHECKHEAD?.DOCTYPE == (int)POSCheckDocumentType.SaleGoods || check.CHECKHEAD?.DOCTYPE == (int)POSCheckDocumentType.CashWithdrawal)
                    {
                        checkTotal -= check.CHECKTOTAL?._SUM ?? 0.0M;
                    }
                }

                // Every check row is added after any header and after its amount has gone into the
                // month total, so each header sits above its month's rows.
                items.Add(item);
            }

            // items is never empty here because the history list had at least one entry, so
            // Last() cannot throw. The total row of the last (oldest) month is appended after all
            // rows.
            if (!items.Last().IsTotal)
            {
                // The oldest month has no later boundary to close it, so its total is written
                // here; its amount is whatever checkTotal holds after the loop.
                items.Add(new MyJournaltem
                {
                    Title = "Сума",
                    Summa = checkTotal.ToString("F2", CultureInfo.InvariantCulture),
                    IsTotal = true
                });
            }

            return items;
        }

        /// <summary>
        /// Re-enables taps each time the page shows, since returning from a pushed CheckForm lands
        /// here.
        /// </summary>
        protected override void OnAppearing()
        {
            IsDisabledForm = false;

            if (_needRefreshList)
            {
                _needRefreshList = false;

                // Rebuilds the whole collection from the service history, so a deleted pending
                // check and its saved registered copy both show up correctly.
                JournalListView.ItemsSource = GetListItems();
            }

            base.OnAppearing();
        }

        /// <summary>
        /// Ignores taps while IsDisabledForm is true. Registered sale and cash-withdrawal checks
        /// open directly; a pending check is first requested from the service by its offline
        /// registrar number and offline number; other rows do nothing.
        /// </summary>
        public void OnSelectedItem(object sender, SelectedItemChangedEventArgs e)
        {
            ((ListView)sender).SelectedItem = null;

            // Clearing SelectedItem first lets the same row be tapped again; the event that
            // clearing raises carries null, which fails the type test below and does nothing.
            if (!IsDisabledForm)
            {
                if (e.SelectedItem is MyJournaltem selectedItem)
                {
                    if (selectedItem.Item is CHECK check)
                    {
                        if (check.NotLoaded)
                        {
                            // The mask stays up until the request calls back; every branch of the
                            // callback hides it on the main thread.
                            ShowMask();

                            // The callback's UI work is all wrapped in BeginInvokeOnMainThread,
                            // because it touches the mask, messages and navigation.
                            _EnvrService.GetCheckRequest((POSTerminalResponseObjects res) =>
                            {
                                if (res.StatusCode == System.Net.HttpStatusCode.OK)
                                {
                                    if (res.Response is CHECK newCheck)
                                    {
                                        Device.BeginInvokeOnMainThread(() =>
                                        {
                                            HideMask();

                                            // A check that comes back still not loaded is not yet
                                            // registered; the stored pending entry is kept and the
                                            // server message is shown.
                                            if (!newCheck.NotLoaded)
                                            {
                                                // The pending copy is deleted and the registered one
                                                // saved with the certificate list from the response;
                                                // both completion callbacks are ignored, so a failed
                                                // delete or save does not stop the form from
                                                // opening.
                                                _EnvrService.DelMyCheck(check, (done, o) => { });

                                                newCheck.CertList = res.CertList;
                                                _EnvrService.SaveMyCheck(newCheck, (done, o) => { });

                                                // The list is rebuilt in OnAppearing after the user
                                                // returns from the check form, not right away.
                                                _needRefreshList = true;

                                                Navigation.PushAsync(new CheckForm(newCheck), true);
                                            }
                                            else
                                            {
                                                ShowMessage(message: res.Message);
                                            }
                                        });
                                    }
                                    else
                                    {
                                        Device.BeginInvokeOnMainThread(() =>
                                        {
                                            HideMask();
                                            // A successful status whose body is not a check is
                                            // reported with the generic error text.
                                            ShowMessage(message: Errors.Err);
                                        });
                                    }
                                }
                                else
                                {
                                    Device.BeginInvokeOnMainThread(() =>
                                    {
                                        HideMask();
                                        // Any non-OK status shows the message carried by the
                                        // response.
                                        ShowMessage(message: res.Message);
                                    });
                                }
                            }, check.OfflineRegistrarTaxNum, check.OfflineTaxNum);
                        }
                        else if (check.CHECKHEAD?.DOCTYPE == (int)POSCheckDocumentType.SaleGoods || check.CHECKHEAD?.DOCTYPE == (int)POSCheckDocumentType.CashWithdrawal)
                        {
                            // Registered checks of these two types open from the stored copy with
                            // no request; this matches the IsDetail rule set in GetListItems.
                            Navigation.PushAsync(new CheckForm(check), true);
                        }
                    }
                }
            }
        }
    }
}
