/*
 * Builds the journal page for the current cash register. It filters the stored checks and Z
 * reports by the register's fiscal number, orders them newest first, and shows them in one list
 * grouped into shifts, each shift followed by a sales total. SetView does all of the building and
 * can be called again to replace the page content; the constructor calls it for a shortened list.
 * Every row is a MyJournaltem whose flags decide which part of one shared cell template is
 * visible. OnSelectedItem turns a tap into navigation to a check or Z report form, or into a
 * rebuild with the full list, gated by IsDisabledForm.
 */
using ERClient.Helpers;
using ERClient.Model;
using ERClient.Views;
using Language;
using Logic.POSTerminal;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Menu = Language.POSTerminal.Menu;

namespace ERClient.Forms
{
    public class JournalForm : BaseContentPage
    {
        /// <summary>
        /// Cap on how many checks the first build shows; Z reports are not counted against it. With
        /// 250 checks for this register, the newest 100 by ORDERNUM are shown and a row to load the
        /// rest is appended.
        /// </summary>
        const int ItemsToLoad = 100;
        /// <summary>
        /// Id given to the load-full row. Document rows get ids counting up from 0, so -1 never
        /// collides with them, and OnSelectedItem tells this row apart by it.
        /// </summary>
        const int LoadFullButtonId = -1;
        /// <summary>
        /// Assigned a new ListView on every build that finds checks. It stays null when the journal
        /// is empty, which ChangeSelectedItem allows for.
        /// </summary>
        ListView _journalListView;
        public JournalForm()
        {
            // The first view is always the shortened list; the full one is only built after the
            // user taps the load-full row.
            SetView(false);
        }



        #region PUBLIC METHODS

        /// <summary>
        /// Rebuilds PageContent from the service's history each time it is called. loadFull drops
        /// the ItemsToLoad cap, and nothing else changes between the two modes.
        /// </summary>
        public void SetView(bool loadFull = false)
        {
            SetHeaderBackButton(true);

            // Records are matched to this register by the fiscal number as a string, while the
            // page title further down shows the local number.
            var cashRegisterNum = POSTerminalService.CashRegisterItem.NumFiscal.ToString();
            // If HistoryChecks is null, checks is null and the null-conditional count test below
            // fails, so the page shows the empty-journal label. Checks whose CHECKHEAD is null
            // never match.
            var checks = POSTerminalService.HistoryChecks?.FindAll(obj => obj.CHECKHEAD?.CASHREGISTERNUM == cashRegisterNum);
            if (checks?.Count > 0)
            {
                ObservableCollection<MyJournaltem> items = new ObservableCollection<MyJournaltem>();

                // Running id for document rows. It keeps counting through the Z reports, so every
                // document row gets a distinct id that is 0 or higher.
                int i = 0;
                // Sorting by ORDERNUM descending puts the newest document first. The Z report
                // insertion below depends on this order.
                var checksOrdered = checks.OrderByDescending(check => check.CHECKHEAD.ORDERNUM).ToList();
                List<CHECK> checksToLoad = loadFull || checksOrdered.Count <= ItemsToLoad
                    ? checksOrdered.ToList()
                    : checksOrdered.Take(ItemsToLoad).ToList();

                foreach (CHECK check in checksToLoad)
                {
                    var title = "№ " + check.CHECKHEAD.ORDERTAXNUM;

                    string subtitle;
                    // Opening and closing documents take localized subtitles from Menu. All other
                    // document types get a fixed subtitle chosen by DOCSUBTYPE, and any subtype
                    // not listed falls to the sale text.
                    switch (check.CHECKHEAD.DOCTYPE)
                    {
                        case (int)POSCheckDocumentType.OpenShift:
                            subtitle = Menu.OpeningShift;
                            break;
                        case (int)POSCheckDocumentType.CloseShift:
                            subtitle = Menu.ClosingShift;
                            break;
                        default:
                            switch (check.CHECKHEAD.DOCSUBTYPE)
                            {
                                case (int)POSCheckDocumentSubType.CheckReturn:
                                    subtitle = "Повернення товару";
                                    break;
                                case (int)POSCheckDocumentSubType.ServiceDeposit:
                                    subtitle = "Службове внесення";
                                    break;
                                case (int)POSCheckDocumentSubType.ServiceIssue:
                                    subtitle = "Службова видача";
                                    break;
                                default:
                                    subtitle = "Продаж товару";
                                    break;
                            }

                            break;
                    }

                    // Each check becomes a document row. IsDetail is true only for sale documents,
                    // and it shows both the amount and the arrow image. Weekend dates get a
                    // different color for the day labels.
                    items.Add(new MyJournaltem()
                    {
                        Id = i++,
                        Title = title,
                        Subtitle = subtitle,
                        Summa = check.CHECKTOTAL?.SUM ?? "0.00",
                        Date = check.CHECKHEAD.DtCreate,
                        DayMonth = check.CHECKHEAD.DtCreate.ToString("dd"),
                        DayWeek = Language.DateTimes.DateDayOfWeek(check.CHECKHEAD.DtCreate),
                        DayTime = check.CHECKHEAD.DtCreate.ToString("HH:mm"),
                        DayOfWeekColor = (check.CHECKHEAD.DtCreate.DayOfWeek == DayOfWeek.Saturday || check.CHECKHEAD.DtCreate.DayOfWeek == DayOfWeek.Sunday)
                            ? Color.FromRgba(185, 81, 102, 255)
                            : Color.FromRgba(0, 122, 255, 255),
                        Item = check,

                        IsDetail = check.CHECKHEAD.DOCTYPE == (int)POSCheckDocumentType.SaleGoods,
                        IsItem = true
                    });
                }
                // The Z reports of this register take their place among the documents by ORDERNUM.
                foreach (ZREP zrep in POSTerminalService.HistoryZReps.FindAll(z => z.ZREPHEAD.CASHREGISTERNUM == cashRegisterNum && z.ZREPHEAD.ORDERNUM > checksToLoad.Last().CHECKHEAD.ORDERNUM))
                {
                    // The insert index is the number of rows with a larger ORDERNUM. Because the
                    // rows are ordered descending, the report lands in its place. With ORDERNUMs
                    // 10, 9, 7, 6 and a report numbered 8, two rows are larger and the result is
                    // 10, 9, 8, 7, 6. Rows inserted earlier are counted too, so the order holds
                    // for each report.
                    items.Insert(items.Count(o => ((o.Item as CHECK)?.CHECKHEAD.ORDERNUM ?? (o.Item as ZREP).ZREPHEAD.ORDERNUM) > zrep.ZREPHEAD.ORDERNUM), new MyJournaltem()
                    {
                        Id = i++,
                        Title = "№ " + zrep.ZREPHEAD.ORDERTAXNUM,
                        Subtitle = Menu.Z_report,
                        Summa = zrep.ZREPREALIZ?.SUM ?? "0.00",
                        Date = zrep.ZREPHEAD.DtCreate,
                        DayMonth = zrep.ZREPHEAD.DtCreate.ToString("dd"),
                        DayWeek = Language.DateTimes.DateDayOfWeek(zrep.ZREPHEAD.DtCreate),
                        DayTime = zrep.ZREPHEAD.DtCreate.ToString("HH:mm"),
                        Item = zrep,
                        IsDetail = true,
                        IsItem = true
                    });
                }


                // Final list of document rows, shift headers, total rows and an optional load-full
                // row, in display order.
                ObservableCollection<MyJournaltem> groupedItems = new ObservableCollection<MyJournaltem>();


                // If the newest document is a closing document, the loop below adds its header
                // itself. In every other case, including a Z report, the shift at the top is still
                // open and needs a header added here.
                var newestDocument = items.OrderByDescending(o => o.Date).ToList().First().Item;
                if (newestDocument is CHECK && ((CHECK)newestDocument).CHECKHEAD.DOCTYPE != (int)POSCheckDocumentType.CloseShift || !(newestDocument is CHECK))
                {
                    groupedItems.Add(new MyJournaltem()
                    {
                        Title = "Зміна " + items.First().Date.ToString("dd.MM.yyyy"),
                        IsTitle = true
                    });
                }
                // Running sum of the shift being walked. It is written out and reset when the walk
                // reaches that shift's opening document.
                decimal paymentsSum = 0;
                // The walk goes from newest to oldest by date. Inside a shift, the closing
                // document therefore comes first and the opening document last.
                foreach (MyJournaltem item in items.OrderByDescending(o => o.Date))
                {
                    var check = item.Item as CHECK;
                    if (check != null)
                    {
                        // A closing document starts a new group at the top of its shift, so its
                        // header is placed right before it.
                        if (check.CHECKHEAD.DOCTYPE == (int)POSCheckDocumentType.CloseShift)
                        {
                            groupedItems.Add(new MyJournaltem()
                            {
                                Title = "Зміна " + item.Date.ToString("dd.MM.yyyy"),
                                IsTitle = true
                            });
                        }
                        // Calc payments
                        if (check.CHECKHEAD.DOCTYPE == (int)POSCheckDocumentType.SaleGoods && check.CHECKHEAD.DOCSUBTYPE < 2)
                        {
                            // The total is the shift's sales (DOCSUBTYPE 0) less its returns (1).
                            // Service cash-in and cash-out share DOCTYPE 0 but are no sales, and
                            // opening and closing documents are not counted.
                            paymentsSum += check.CHECKHEAD.DOCSUBTYPE == (int)POSCheckDocumentSubType.CheckReturn ? -check.CHECKTOTAL._SUM : check.CHECKTOTAL._SUM;
                        }

                        // The document row comes after its header and before any total, so the
                        // total always follows the opening document it belongs to.
                        groupedItems.Add(item);

                        // The opening document is the oldest in its shift during this walk. Its
                        // total row ends the group. For example, a sale of 100.00 and a return of
                        // 30.00 give 70.00.
                        if (check.CHECKHEAD.DOCTYPE == (int)POSCheckDocumentType.OpenShift)
                        {
                            groupedItems.Add(new MyJournaltem()
                            {
                                Title = "Сума",
                                Summa = paymentsSum.ToString("F2", CultureInfo.InvariantCulture),
                                IsTotal = true
                            });
                            // Reset here so the next, older shift starts its sum at zero.
                            paymentsSum = 0;
                        }
                    }
                    else
                    {
                        // Z report rows and rows of any other type are only placed in order. They
                        // add nothing to the sum.
                        groupedItems.Add(item);
                    }
                }
                // When the list is cut off in the middle of a shift, or the oldest shift has no
                // opening document in history, the group is left without a total. This closes it
                // with the sum gathered so far.
                if (!groupedItems.Last().IsTotal)
                {
                    groupedItems.Add(new MyJournaltem()
                    {
                        Title = "Сума",
                        Summa = paymentsSum.ToString("F2", CultureInfo.InvariantCulture),
                        IsTotal = true
                    });
                }
                // The load-full row is shown only when the cap cut off some checks. It has no date
                // or amount, and IsDetail stays false, so the cell shows just its title.
                if (checksToLoad.Count < checksOrdered.Count)
                {
                    groupedItems.Add(new MyJournaltem()
                    {
                        Id = LoadFullButtonId,
                        Title = "Показати повний перелік",
                        IsItem = true
                    });
                }


                items = groupedItems;

                // One template serves every row kind. Each of the four sections binds IsVisible to
                // its own flag: IsItem for the document and load-full rows, IsTitle for shift
                // headers and IsTotal for sums. A row therefore shows only the sections it has
                // flagged.
                _journalListView = new ListView
                {
                    SeparatorVisibility = SeparatorVisibility.None,
                    HasUnevenRows = true,
                    VerticalOptions = LayoutOptions.Start,
                    ItemTemplate = new DataTemplate(() =>
                    {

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

                        var shiftTitleLabel = new Label
                        {
                            VerticalOptions = LayoutOptions.Center,
                            HorizontalOptions = LayoutOptions.CenterAndExpand,
                            TextColor = Color.FromRgba(0, 0, 0, 250),
                            FontSize = 15
                        };
                        shiftTitleLabel.SetBinding(Label.TextProperty, "Title");

                        var dayMonthLabel = new Label
                        {
                            VerticalOptions = LayoutOptions.End,
                            HorizontalOptions = LayoutOptions.Center,
                            TextColor = Color.FromRgba(0, 0, 0, 250),
                            FontAttributes = FontAttributes.Bold,
                            FontSize = 14
                        };
                        dayMonthLabel.SetBinding(Label.TextProperty, "DayMonth");
                        dayMonthLabel.SetBinding(Label.TextColorProperty, "DayOfWeekColor");

                        var dayWeekLabel = new Label
                        {
                            VerticalOptions = LayoutOptions.Center,
                            HorizontalOptions = LayoutOptions.Center,
                            TextColor = Color.FromRgba(0, 0, 0, 200),
                            FontSize = 10,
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

                        var dateStack = new StackLayout
                        {
                            VerticalOptions = LayoutOptions.Center,
                            Orientation = StackOrientation.Vertical,
                            Spacing = 0,
                            Padding = new Thickness(0),
                            Children = { dayMonthLabel, dayWeekLabel, dayTimeLabel }
                        };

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
                        // Headers, totals and the load-full row leave IsDetail false, so they show
                        // neither the amount nor the arrow.
                        itemSummaLabel.SetBinding(Label.IsVisibleProperty, "IsDetail");

                        var detailImage = new Image
                        {
                            Source = ImageSource.FromResource("ERClient.Images.detail.png"),
                            Aspect = Aspect.AspectFit,
                            HorizontalOptions = LayoutOptions.End,
                            VerticalOptions = LayoutOptions.Center,
                            HeightRequest = 17
                        };
                        detailImage.SetBinding(Image.IsVisibleProperty, "IsDetail");

                        var itemStack = new StackLayout
                        {
                            Padding = new Thickness(0),
                            Orientation = StackOrientation.Horizontal,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            VerticalOptions = LayoutOptions.CenterAndExpand,
                            Children =
                            {
                                dateStack,
                                new StackLayout
                                {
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
                        // The IsVisible property referenced through Label is the one every view
                        // inherits, so the binding works on a StackLayout too.
                        itemStack.SetBinding(Label.IsVisibleProperty, "IsItem");

                        var titleStack = new StackLayout
                        {
                            Padding = new Thickness(10, 13),
                            Orientation = StackOrientation.Horizontal,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            VerticalOptions = LayoutOptions.CenterAndExpand,
                            BackgroundColor = Color.FromRgba(204, 204, 204, 50),
                            Children =
                            {
                                shiftTitleLabel
                            }
                        };
                        titleStack.SetBinding(Label.IsVisibleProperty, "IsTitle");

                        var totalStack = new StackLayout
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
                        totalStack.SetBinding(Label.IsVisibleProperty, "IsTotal");

                        var line = MyHelpers.GetLine(1);
                        // The separator line follows IsItem, so headers and totals have no line
                        // under them.
                        line.SetBinding(Label.IsVisibleProperty, "IsItem");

                        return new ViewCell
                        {
                            Height = 55,
                            View = new StackLayout
                            {
                                BackgroundColor = Color.FromHex("#FFffffff"),
                                Spacing = 3,
                                Padding = new Thickness(10, 0),
                                Orientation = StackOrientation.Vertical,
                                Children =
                                {
                                    itemStack,
                                    titleStack,
                                    totalStack,
                                    line
                                }
                            },
                        };
                    })
                };

                // The grouped list is only set as the source once it is complete.
                _journalListView.ItemsSource = items;

                // The handler is attached to the new ListView built by this call; any older list
                // view is replaced together with PageContent below.
                _journalListView.ItemSelected += OnSelectedItem;
                _journalListView.BackgroundColor = Color.FromHex("#FFffffff");
                var mainLayout = new ContentView
                {
                    Padding = new Thickness(0),
                    Content = _journalListView
                };

                PageContent = new StackLayout
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Children = { mainLayout }
                };
            }
            else
            {
                // Reached when this register has no checks. Z reports alone do not fill the
                // journal.
                PageContent = new StackLayout
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Children =
                    {
                        new Label
                        {
                            Text = "ЖУРНАЛ КАСИ ПОРОЖНІЙ",
                            HorizontalOptions = LayoutOptions.Center,
                            VerticalOptions = LayoutOptions.CenterAndExpand,
                            TextColor = Color.FromRgba(0, 0, 0, 200),
                            FontSize = 16,
                            LineBreakMode = LineBreakMode.TailTruncation
                        }
                    }
                };
            }

            PageTitle = Menu.Journal + ", " + Menu.Cashbox + " № " + POSTerminalService.CashRegisterItem.NumLocal.ToString();
            // Clears the gate after each build, so a rebuild from the load-full row leaves the
            // list selectable.
            IsDisabledForm = false;
        }
        #endregion


        protected override void OnAppearing()
        {
            // Coming back to the page clears the gate, in case an earlier tap set it.
            IsDisabledForm = false;
            ChangeSelectedItem();
            base.OnAppearing();
        }

        public void ChangeSelectedItem()
        {
            // The type test also fails when the field is null, as it is after an empty-journal
            // build.
            if (_journalListView is ListView && _journalListView.SelectedItem != null)
            {
                _journalListView.SelectedItem = null;
            }
        }

        /// <summary>
        /// Clearing the selection at once lets the same row be tapped again. It also fires
        /// ItemSelected a second time with a null item, and the null check below ignores that call.
        /// </summary>
        public void OnSelectedItem(object sender, SelectedItemChangedEventArgs e)
        {
            (sender as ListView).SelectedItem = null;

            if (!IsDisabledForm)
            {
                var selectedItem = e.SelectedItem as MyJournaltem;
                if (selectedItem != null)
                {
                    // The load-full row rebuilds the page with every check and does nothing else.
                    if (selectedItem.Id == LoadFullButtonId)
                    {
                        SetView(true);
                        return;
                    }

                    if (selectedItem.Item is ZREP)
                    {
                        Navigation.PushAsync(new ZReportForm(selectedItem.Item as ZREP), true);
                    }
                    else
                    {
                        var selectedCheck = selectedItem.Item as CHECK;
                        // Only sale documents open a detail form. Opening and closing documents,
                        // service cash-in and cash-out, and header or total rows are ignored when
                        // tapped.
                        if (selectedCheck is CHECK && selectedCheck.CHECKHEAD.DOCTYPE == (int)POSCheckDocumentType.SaleGoods)
                        {
                            Navigation.PushAsync(new ERClient.Forms.POSTerminal.CheckForm(selectedCheck), true);
                        }
                    }
                    // This type test runs after the navigation branch. When it matches, the form
                    // stays gated until the page appears again or the list is rebuilt.
                    if (selectedItem.Item is TransactionsRegistrarItem)
                    {
                        IsDisabledForm = true;
                        return;
                    }
                    IsDisabledForm = false;
                }

            }
        }
    }
}
