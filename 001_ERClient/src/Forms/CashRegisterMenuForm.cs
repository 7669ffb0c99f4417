/*
 * Shows the cash register's action menu as a list whose items depend on whether a shift is open,
 * and runs the action of the tapped item. SetView builds the list and the header once, and GetMenu
 * picks the items from ShiftIsOpen. The open and close actions flip that flag and then rebuild
 * both the header and the list. Taps pass through OnSelectedItem, which ignores them while
 * IsDisabledForm is set. Every action sets that flag, and it is cleared when the page appears
 * again or when a dialog or server call ends. Closing a shift registers a Z report first and sends
 * the close request only after that, with the local receipt number advanced between the two calls.
 */
using ERClient.Forms.POSTerminal;
using ERClient.Helpers;
using ERClient.Model;
using ERClient.Views;
using Logic;
using Logic.POSTerminal;
using System;
using System.Collections.ObjectModel;
using System.Net;
using Xamarin.Forms;

namespace ERClient.Forms
{
    /// <summary>
    /// Page that owns one list of menu items; the header, mask, message dialogs, IsDisabledForm and
    /// _EnvrService come from BaseContentPage.
    /// </summary>
    public class CashRegisterMenuForm : BaseContentPage
    {
        /// <summary>
        /// The list control that GetMenu fills; SetMenu replaces its ItemsSource whenever the shift
        /// state changes.
        /// </summary>
        ListView CashRegisterMenuView;
        /// <summary>
        /// Drives both the item set in GetMenu and the header text; only the open and close shift
        /// callbacks change it after construction.
        /// </summary>
        bool ShiftIsOpen;
        /// <summary>
        /// The caller passes the current shift state, so the first menu and title already match it
        /// before the page is shown.
        /// </summary>
        public CashRegisterMenuForm(bool shiftIsOpen)
        {
            ShiftIsOpen = shiftIsOpen;
            SetView();
        }
        /// <summary>
        /// Builds the whole page, so it must run before SetMenu or any action touches
        /// CashRegisterMenuView.
        /// </summary>
        public void SetView()
        {
            SetHeaderBackButton(true);
            // Uneven rows let each cell size itself to its icon and label rather than use a fixed
            // row height.
            CashRegisterMenuView = new ListView
            {
                SeparatorVisibility = SeparatorVisibility.None,
                VerticalOptions = LayoutOptions.Start,
                HasUnevenRows = true,
                ItemTemplate = new DataTemplate(() =>
                {
                    // The row template runs once per item, so every row gets its own label and
                    // images bound to that row's MyMenuItem.
                    Label nameLabel = new Label
                    {
                        VerticalOptions = LayoutOptions.Center,
                        TextColor = Color.FromRgba(0, 0, 0, 250),
                        FontSize = 16
                    };
                    // Binds to MyMenuItem.Title, which GetMenu fills from language resources or
                    // fixed strings.
                    nameLabel.SetBinding(Label.TextProperty, "Title");
                    // The fixed source here is replaced by the Icon binding below as soon as the
                    // row receives its item.
                    var imageMenu = new Image
                    {
                        Source = ImageSource.FromResource("ERClient.Images.detail.png"),
                        Aspect = Aspect.AspectFit,
                        HorizontalOptions = LayoutOptions.Start,
                        VerticalOptions = LayoutOptions.Center,
                        HeightRequest = 34,
                        WidthRequest = 34,
                    };
                    // Each item's Icon is an ImageSource loaded from an embedded resource in
                    // GetMenu.
                    imageMenu.SetBinding(Image.SourceProperty, "Icon");
                    // The row is laid out as icon, then the title with 10 units of side padding,
                    // then a second 17-unit image pushed to the end; that last image is not bound,
                    // so it is the same on every row.
                    var stackContainer = new StackLayout()
                    {
                        VerticalOptions = LayoutOptions.CenterAndExpand,
                        Padding = new Thickness(0),
                        Orientation = StackOrientation.Horizontal,
                        Children = {
                            imageMenu,
                            new StackLayout() {
                                VerticalOptions = LayoutOptions.Center,
                                HorizontalOptions = LayoutOptions.StartAndExpand,
                                Spacing = 0,
                                Padding = new Thickness(10, 0),
                                Children = {
                                    nameLabel
                                }
                            },
                            new Image
                            {
                                Source = ImageSource.FromResource("ERClient.Images.detail.png"),
                                Aspect = Aspect.AspectFit,
                                HorizontalOptions = LayoutOptions.End,
                                VerticalOptions = LayoutOptions.Center,
                                HeightRequest = 17,
                            }
                        }
                    };
                    // The horizontal layout is handed to the shared helper, which returns the cell
                    // used for each row.
                    return MyHelpers.GetViewCell(stackContainer);
                })
            };
            // The items are set before the selection handler is attached, so filling the list does
            // not route through OnSelectedItem.
            SetMenu();
            // Every tap goes through OnSelectedItem, which dispatches to the item's Act delegate.
            CashRegisterMenuView.ItemSelected += OnSelectedItem;
            CashRegisterMenuView.BackgroundColor = Color.FromHex("#FFffffff");
            // The list is wrapped in a zero-padding ContentView so it sits flush inside the page
            // content stack.
            ContentView MaincontentView = new ContentView
            {
                Padding = new Thickness(0),
                Content = CashRegisterMenuView
            };
            // The title needs POSTerminalService.CashRegisterItem to be set; its NumLocal is read
            // here.
            SetHeaderTitle();
            PageContent = new StackLayout()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children = {
                    MaincontentView
                }
            };
            // Building finishes with the form enabled so the first tap is accepted.
            IsDisabledForm = false;
        }
        void SetHeaderTitle()
        {
            // The title shows the register's local number followed by a shift-state text chosen by
            // ShiftIsOpen.
            PageTitle = Language.POSTerminal.Menu.Cashbox + " № " + POSTerminalService.CashRegisterItem.NumLocal.ToString() + ", " + (!ShiftIsOpen ? Language.POSTerminal.Menu.CloseShift : Language.POSTerminal.Menu.OpenShift);
        }
        /// <summary>
        /// Navigating back from a pushed form shows this page again, so clearing the flag here
        /// re-enables the menu that the action disabled when it pushed the form.
        /// </summary>
        protected override void OnAppearing()
        {
            IsDisabledForm = false;
            base.OnAppearing();
        }
        protected override bool OnBackButtonPressed()
        {
            return base.OnBackButtonPressed();
        }
        /// <summary>
        /// The item's own handler receives the same sender and event arguments, so it can clear the
        /// ListView selection itself.
        /// </summary>
        public void OnSelectedItem(object sender, SelectedItemChangedEventArgs e)
        {
            ((ListView)sender).SelectedItem = null;
            // Selection is cleared before this check, so even an ignored tap does not leave a row
            // highlighted.
            if (IsDisabledForm) return;
            // Clearing SelectedItem raises ItemSelected again with a null item; the as-cast and
            // null check make that second event do nothing.
            MyMenuItem menu = e.SelectedItem as MyMenuItem;
            if (menu != null)
            {
                // An item without an Act does nothing when tapped.
                menu.Act?.Invoke(sender, e);
            }
        }
        /// <summary>
        /// Returns a new collection on every call, so SetMenu swaps the whole list instead of
        /// editing the old one; Ids are numbered from 1 within each branch.
        /// </summary>
        public ObservableCollection<MyMenuItem> GetMenu()
        {
            ObservableCollection<MyMenuItem> menuItems = new ObservableCollection<MyMenuItem>();
            // Open shift gives six items: new check, return, cash in, cash out, close shift and
            // journal.
            if (ShiftIsOpen)
            {
                menuItems.Add(new MyMenuItem()
                {
                    Id = 1,
                    Title = Language.POSTerminal.Menu.Newcheck,
                    Icon = ImageSource.FromResource("ERClient.Images.POSTerminal.zp.png"),
                    Act = ClickNewcheck
                });
                menuItems.Add(new MyMenuItem()
                {
                    Id = 2,
                    Title = "Повернення товару",
                    Icon = ImageSource.FromResource("ERClient.Images.POSTerminal.taxpay.png"),
                    Act = ClicExpenseCheck
                });
                menuItems.Add(new MyMenuItem()
                {
                    Id = 3,
                    Title = "Службове внесення",
                    Icon = ImageSource.FromResource("ERClient.Images.POSTerminal.plat_to.png"),
                    Act = ClicServiceIntroduction
                });
                menuItems.Add(new MyMenuItem()
                {
                    Id = 4,
                    Title = "Службова видача",
                    Icon = ImageSource.FromResource("ERClient.Images.POSTerminal.plat_from.png"),
                    Act = ClicServiceIssue
                });
                menuItems.Add(new MyMenuItem()
                {
                    Id = 5,
                    Title = Language.POSTerminal.Menu.CloseTheShift,
                    Icon = ImageSource.FromResource("ERClient.Images.POSTerminal.unlocked.png"),
                    Act = CloseShift
                });
                menuItems.Add(new MyMenuItem()
                {
                    Id = 6,
                    Title = Language.POSTerminal.Menu.Journal,
                    Icon = ImageSource.FromResource("ERClient.Images.POSTerminal.journal.png"),
                    Act = ClickSaleshistory
                });
            }
            else
            {
                // Closed shift gives only two items: open shift and journal, with Ids 1 and 2.
                menuItems.Add(new MyMenuItem()
                {
                    Id = 1,
                    Title = Language.POSTerminal.Menu.OpenTheShift,
                    Icon = ImageSource.FromResource("ERClient.Images.POSTerminal.locked.png"),
                    Act = OpenShift
                });
                menuItems.Add(new MyMenuItem()
                {
                    Id = 2,
                    Title = Language.POSTerminal.Menu.Journal,
                    Icon = ImageSource.FromResource("ERClient.Images.POSTerminal.journal.png"),
                    Act = ClickSaleshistory
                });
            }
            return menuItems;
        }
        /// <summary>
        /// Called at build time and again after the shift is opened or closed, so the list always
        /// matches ShiftIsOpen.
        /// </summary>
        public void SetMenu()
        {
            CashRegisterMenuView.ItemsSource = GetMenu();
        }
        /// <summary>
        /// Opens NewCheckForm with false; the return item opens the same form with true.
        /// </summary>
        private void ClickNewcheck(object sender, SelectedItemChangedEventArgs e)
        {
            ((ListView)sender).SelectedItem = null;
            Navigation.PushAsync(new NewCheckForm(false), true);
            // The flag is set after the push starts, which blocks further taps until OnAppearing
            // runs on return.
            IsDisabledForm = true;
        }
        /// <summary>
        /// Same flow as ClickNewcheck, but NewCheckForm receives true.
        /// </summary>
        private void ClicExpenseCheck(object sender, SelectedItemChangedEventArgs e)
        {
            ((ListView)sender).SelectedItem = null;
            Navigation.PushAsync(new NewCheckForm(true), true);
            IsDisabledForm = true;
        }
        /// <summary>
        /// Pushes the cash-in form and blocks the menu until the page reappears.
        /// </summary>
        private void ClicServiceIntroduction(object sender, SelectedItemChangedEventArgs e)
        {
            ((ListView)sender).SelectedItem = null;
            Navigation.PushAsync(new ServiceIntroductionForm(), true);
            IsDisabledForm = true;
        }
        /// <summary>
        /// Pushes the cash-out form and blocks the menu until the page reappears.
        /// </summary>
        private void ClicServiceIssue(object sender, SelectedItemChangedEventArgs e)
        {
            ((ListView)sender).SelectedItem = null;
            Navigation.PushAsync(new ServiceIssueForm(), true);
            IsDisabledForm = true;
        }

        /// <summary>
        /// Closes the shift in two server steps, Z report first and then the close request; each
        /// failure path hides the mask and re-enables the form.
        /// </summary>
        private void CloseShift(object sender, SelectedItemChangedEventArgs e)
        {
            ((ListView)sender).SelectedItem = null;
            // This repeats the guard in OnSelectedItem so a second tap during the confirmation
            // dialog is dropped.
            if (IsDisabledForm) return;
            IsDisabledForm = true;
            ShowMessageYesNo("Увага!", Language.POSTerminal.Menu.FormZReportAndCloseTheShift, (resultDialog, value) =>
            {
                // Any answer other than Yes only re-enables the form, in the else branch below.
                if (resultDialog == Core.DialogResultType.Yes)
                {
                    // The mask stays up through both server calls and is hidden only in the final
                    // callbacks.
                    ShowMask();
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // The Z report is registered with the current NextLocalNum as the receipt
                        // number.
                        _EnvrService.RegisterZRep((resRegisterZREP) =>
                        {
                            // A non-200 status skips the close request entirely and shows the
                            // server's message.
                            if (resRegisterZREP.StatusCode == HttpStatusCode.OK)
                            {
                                // A 200 response whose body is not a TICKET goes to the generic
                                // error branch, and the shift stays open.
                                var resultZrep = (resRegisterZREP.Response as TICKET);
                                if (resultZrep != null)
                                {
                                    // заполняем реквизит зрепа ORDERTAXNUM для того, чтобы выжать его локально
                                    var req = resRegisterZREP.RequestDocument as ZREP;
                                    if (req != null)
                                    {
                                        req.ZREPHEAD.ORDERTAXNUM = resultZrep.ORDERTAXNUM; // дополнение пары в зрепе реквизитом ORDERTAXNUM, если от сервера получен ответ 200
                                        _EnvrService.SaveZRep(req, (o, o1) => { });
                                    }
                                    // The next number is taken from the Z report reply, not from
                                    // the old counter; for example ORDERNUM 41 sets NextLocalNum
                                    // to 42.
                                    POSTerminalService.NextLocalNum = Convert.ToInt64(resultZrep.ORDERNUM) + 1;
                                    // The last argument is read when this call is made, after the
                                    // update above, so the close request carries the number just
                                    // derived (42 in that example).
                                    _EnvrService.CloseShift((resClose) =>
                                    {
                                        // The close result changes the page, so it is handled
                                        // through BeginInvokeOnMainThread, the same as every other
                                        // result here.
                                        Device.BeginInvokeOnMainThread(() =>
                                        {
                                            HideMask();
                                            if (resClose.StatusCode == HttpStatusCode.OK)
                                            {
                                                var resultClose = (resClose.Response as TICKET);
                                                // As with the Z report, a 200 response whose body is
                                                // not a TICKET is treated as a failed close.
                                                if (resultClose == null)
                                                {
                                                    IsDisabledForm = false;
                                                    ShowMessage("Помилка!", "Сталася помилка. Спробуйте ще!", null);
                                                    return;
                                                }
                                                POSTerminalService.NextLocalNum = Convert.ToInt64(resultClose.ORDERNUM) + 1; // после успешного закрытия смены зрепом увеличиваем кол-во чеков, так как на сервере они также сгенерированы после ответа
                                                // The shift state changes only inside this message's
                                                // callback, after the fiscalization notice is
                                                // confirmed.
                                                ShowMessage(null, Language.POSTerminal.Menu.FiscalizationconfirmedGFSU + " " + Language.POSTerminal.Menu.TheShiftClosed, (closedDialogResult, closedDialogValue) =>
                                                {
                                                    if (closedDialogResult == Core.DialogResultType.Yes)
                                                    {
                                                        // After a successful close, ShiftIsOpen becomes
                                                        // false. This switches the menu to the two-item list
                                                        // (open shift and journal) and updates the header
                                                        // text. It happens only when the cashier confirms
                                                        // the message with Yes.
                                                        ShiftIsOpen = false;
                                                        SetHeaderTitle();
                                                        SetMenu();
                                                        IsDisabledForm = false;
                                                        var reqCheck = resClose.RequestDocument as CHECK;
                                                        if (reqCheck != null)
                                                        {
                                                            reqCheck.CHECKHEAD.ORDERTAXNUM = resultClose.ORDERTAXNUM;
                                                            _EnvrService.SaveCheck(reqCheck, (d, o) => { });
                                                        }
                                                    }
                                                });
                                            }
                                            else
                                            {
                                                // A non-200 close leaves ShiftIsOpen true even
                                                // though the Z report above was already registered.
                                                IsDisabledForm = false;
                                                ShowMessage("Увага!", resClose.Message, null);
                                            }
                                        });
                                    }, null, POSTerminalService.NextLocalNum);
                                }
                                else
                                {
                                    // Reached when the Z report reply is not a TICKET; no close
                                    // request is sent.
                                    Device.BeginInvokeOnMainThread(() =>
                                    {
                                        HideMask();
                                        IsDisabledForm = false;
                                        ShowMessage("Помилка!", "Сталася помилка. Спробуйте ще!", null);
                                    });
                                }
                            }
                            else
                            {
                                // Reached on a non-200 Z report status; the server's message is
                                // shown as the error text.
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    HideMask();
                                    IsDisabledForm = false;
                                    ShowMessage("Помилка!", resRegisterZREP.Message, null);
                                });
                            }
                        }, null, POSTerminalService.NextLocalNum);
                    });
                }
                else
                {
                    // The cashier declined, so nothing was sent and the menu is usable again.
                    IsDisabledForm = false;
                }
            });
        }
        /// <summary>
        /// Opens the journal in both shift states; it does not clear the selection itself because
        /// OnSelectedItem already did.
        /// </summary>
        private void ClickSaleshistory(object sender, SelectedItemChangedEventArgs e)
        {
            Navigation.PushAsync(new JournalForm(), true);
            IsDisabledForm = true;
        }
        /// <summary>
        /// Opens a shift after confirmation and, on success, switches the page to the open-shift
        /// menu.
        /// </summary>
        private void OpenShift(object sender, SelectedItemChangedEventArgs e)
        {
            // Same double-tap guard as in CloseShift, since the dialog is asynchronous.
            if (IsDisabledForm) return;
            IsDisabledForm = true;
            // The mask covers the page only while the dialog is up; it is hidden when the dialog
            // answers, before the server call.
            ShowMask();
            ShowMessageYesNo("Увага!", Language.POSTerminal.Menu.OpenTheShiftDialog, (resultDialog, value) =>
            {
                HideMask();
                if (resultDialog == Core.DialogResultType.Yes)
                {
                    // The open request carries the current NextLocalNum as its receipt number.
                    _EnvrService.OpenShift((resultOpenShift) =>
                    {
                        // All page updates after the reply are posted to the main thread.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            if (resultOpenShift.StatusCode == HttpStatusCode.OK)
                            {
                                var resultOpen = (resultOpenShift.Response as TICKET);
                                // A 200 response whose body is not a TICKET is treated as a failed
                                // open.
                                if (resultOpen == null)
                                {
                                    IsDisabledForm = false;
                                    ShowMessage("Помилка!", "Сталася помилка. Спробуйте ще!", null);
                                    return;
                                }
                                POSTerminalService.NextLocalNum = Convert.ToInt64(resultOpen.ORDERNUM) + 1; //в случаии ответа чекового от сервера на запрос OPENSHIFT увеличиваем локальный номер чека
                                // With the shift open, GetMenu shows the sale, return, cash in/out,
                                // close and journal items.
                                ShiftIsOpen = true;
                                SetHeaderTitle();
                                SetMenu();
                                IsDisabledForm = false;
                                // The request document is saved with the ORDERTAXNUM from the
                                // reply only when it is a CHECK; the save callback ignores its
                                // result.
                                var req = resultOpenShift.RequestDocument as CHECK;
                                if (req != null)
                                {
                                    req.CHECKHEAD.ORDERTAXNUM = resultOpen.ORDERTAXNUM;
                                    _EnvrService.SaveCheck(req, (d, o) => { });
                                }
                            }
                            else
                            {
                                // A failed open leaves ShiftIsOpen unchanged, so the open-shift
                                // item stays available.
                                IsDisabledForm = false;
                                ShowMessage("Помилка!", resultOpenShift.Message, null);
                            }
                        });
                    }, null, POSTerminalService.NextLocalNum);
                }
                else
                {
                    // Declining the dialog sends nothing and only re-enables the form.
                    IsDisabledForm = false;
                }
            });
        }
    }
}
