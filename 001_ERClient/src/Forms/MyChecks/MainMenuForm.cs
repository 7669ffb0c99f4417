/*
 * Builds the start menu, a list of three items whose actions either push a form or run the cashier
 * login chain. Actions set IsDisabledForm, and OnSelectedItem ignores taps while it is set, so one
 * action cannot start twice. Every branch of the login chain that ends without navigation clears
 * the flag again. The chain is asynchronous: the key password is checked locally, AuthCert reports
 * back, then the tax objects and the chosen registrar's state are fetched. Each callback moves to
 * the main thread before touching the page. The chosen cashbox is copied into POSTerminalService
 * statics before the register menu opens.
 */
using Core;
using CryptoIO;
using ERClient.Helpers;
using ERClient.Model;
using ERClient.Views;
using Logic.POSTerminal;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using Xamarin.Forms;
using Menu = Language.POSTerminal.Menu;

namespace ERClient.Forms.MyChecks
{
    /// <summary>
    /// Главное меню: вход кассира ключом КЕП и выбор кассы, добавление чека по QR-коду, архив чеков.
    /// </summary>
    public class MainMenuForm : BaseContentPage
    {
        ListView MainMenuView;
        public MainMenuForm()
        {
            SetHeaderBackButton(false);
            MainMenuView = new ListView
            {
                SeparatorVisibility = SeparatorVisibility.None,
                VerticalOptions = LayoutOptions.Start,
                HasUnevenRows = true,
                ItemTemplate = new DataTemplate(() =>
                {
                    Label nameLabel = new Label
                    {
                        VerticalOptions = LayoutOptions.Center,
                        TextColor = Color.FromRgba(0, 0, 0, 250),
                        FontSize = 16
                    };
                    nameLabel.SetBinding(Label.TextProperty, "Title");
                    // Each row is a label bound to MyMenuItem.Title, wrapped in the shared cell
                    // helper. Selection dispatches on the item's Act, not on its Id.
                    return MyHelpers.GetViewCell(new StackLayout { Padding = new Thickness(10, 15), Children = { nameLabel } });
                }),
                ItemsSource = new ObservableCollection<MyMenuItem>
                {
                    new MyMenuItem() { Id = 1, Title = Menu.POS_terminal, Act = ClickPOSTerminal },
                    new MyMenuItem() { Id = 2, Title = Menu.Addcheck, Act = (s, e) => Push(new AddCheckForm()) },
                    new MyMenuItem() { Id = 3, Title = Menu.Archive, Act = (s, e) => Push(new JournalMyChecksForm()) },
                }
            };
            MainMenuView.ItemSelected += OnSelectedItem;
            PageTitle = "ПРРО Чек";
            PageContent = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children = { MainMenuView }
            };
        }

        public void OnSelectedItem(object sender, SelectedItemChangedEventArgs e)
        {
            ((ListView)sender).SelectedItem = null;
            // The selection was cleared just above so the same row can be tapped again. That reset
            // raises ItemSelected once more with a null item, which the as-cast below turns into a
            // no-op. While IsDisabledForm is set, taps are swallowed.
            if (IsDisabledForm) return;
            MyMenuItem menu = e.SelectedItem as MyMenuItem;
            if (menu != null)
            {
                menu.Act?.Invoke(sender, e);
            }
        }

        void Push(Page page)
        {
            // PushAsync is not awaited. The form is disabled as soon as the push starts, so a
            // second tap during the transition is ignored.
            Navigation.PushAsync(page, true);
            IsDisabledForm = true;
        }

        /// <summary>
        /// Пароль ключа, вход кассира (ключ становится ключом подписи Crypto.Cert), затем выбор кассы.
        /// </summary>
        private async void ClickPOSTerminal(object sender, SelectedItemChangedEventArgs e)
        {
            // Set before the first await because the method shows dialogs; each early return below
            // clears it again.
            IsDisabledForm = true;
            // ключи читаются из папки сертификатов при старте (Config.init -> Crypto.Init)
            if (Crypto.Certificates.Count == 0)
            {
                IsDisabledForm = false;
                ShowMessage("Увага!", "Ключ КЕП не знайдено. Покладіть сертифікат і ключ у теку " + Config.PlatformInfo.CertFolder);
                return;
            }
            // A null reply means the prompt was cancelled. Any other string, empty included, goes
            // on to the key check.
            string pass = await DisplayPromptAsync(Menu.EDS, "Введіть пароль ключа");
            if (pass == null)
            {
                IsDisabledForm = false;
                return;
            }
            // ключ, который открывает этот пароль, становится ключом подписи Crypto.Cert
            KeyItem key = Crypto.KeyCheck(pass) == KeyItem.CheckResult.OK ? Crypto.Cert : null;
            if (key == null)
            {
                IsDisabledForm = false;
                ShowMessage("Помилка!", Language.Desktop.Authentication.WrongKeyPass);
                return;
            }
            // The callback's UI work is marshalled to the main thread. errCode 0 means success;
            // any other code shows msg and re-enables the form.
            Authentication.AuthCert(key, pass, (errCode, msg) =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (errCode != 0)
                    {
                        IsDisabledForm = false;
                        ShowMessage("Помилка!", msg as string);
                        return;
                    }
                    // The mask stays up through the objects request. ChooseCashRegister hides it
                    // first, on every outcome.
                    ShowMask();
                    _EnvrService.GetObjects(resObjects => Device.BeginInvokeOnMainThread(() => ChooseCashRegister(resObjects)));
                });
            });
        }

        /// <summary>
        /// Кассы налогоплательщика (всех его торговых точек) от фискального сервера: кассир выбирает
        /// одну, её состояние читается с сервера, и открывается меню кассы.
        /// </summary>
        private async void ChooseCashRegister(POSTerminalResponseObjects resObjects)
        {
            HideMask();
            var objects = resObjects.Response as ResponseObjects;
            // Both a non-OK status and a Response of another type end here. Message holds the text
            // that POSTerminalService.Run set, such as the no-connection text or the server's
            // error.
            if (resObjects.StatusCode != HttpStatusCode.OK || objects == null)
            {
                IsDisabledForm = false;
                ShowMessage("Помилка!", resObjects.Message);
                return;
            }
            // Flattens each tax object's registrars into one list of object-registrar pairs,
            // treating a null array at either level as empty. For example, two outlets with 2 and
            // 1 registrars give 3 choices.
            var cashboxes = (objects.TaxObjects ?? new TaxObjectItem[0])
                .SelectMany(o => (o.TransactionsRegistrars ?? new TransactionsRegistrarItem[0]).Select(r => new { TaxObject = o, Registrar = r }))
                .ToList();
            if (cashboxes.Count == 0)
            {
                IsDisabledForm = false;
                ShowMessage("Увага!", Menu.NoOutlets);
                return;
            }
            var names = cashboxes.Select(c => Menu.Cashbox + " № " + c.Registrar.NumLocal + ", " + c.TaxObject.Name).ToArray();
            // The sheet returns the chosen title, so its position in names gives the index.
            // Cancelling returns a string that is not in names, and IndexOf then gives -1.
            int index = Array.IndexOf(names, await DisplayActionSheet(Menu.Cashboxes, "Скасувати", null, names));
            if (index < 0)
            {
                IsDisabledForm = false;
                return;
            }
            var cashbox = cashboxes[index];
            ShowMask();
            // The registrar is looked up by its fiscal number, passed after the callback.
            _EnvrService.GetRegistrarState(resState =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    HideMask();
                    var state = resState.Response as RequestStatusRRO;
                    if (resState.StatusCode != HttpStatusCode.OK || state == null)
                    {
                        IsDisabledForm = false;
                        ShowMessage("Помилка!", resState.Message);
                        return;
                    }
                    // MakeCheck reads TaxObject and CashRegisterItem, and numbering starts from
                    // NextLocalNum, so these must be set before any document form opens. These
                    // properties write through to the offline session object, so its register and
                    // state change too.
                    POSTerminalService.TaxObject = cashbox.TaxObject;
                    POSTerminalService.CashRegisterItem = cashbox.Registrar;
                    POSTerminalService.RROState = state;
                    POSTerminalService.NextLocalNum = state.NextLocalNum;
                    // The register menu is told whether the server reports the shift as already
                    // open.
                    Navigation.PushAsync(new CashRegisterMenuForm(state.ShiftState == CashRegisterState.Opened), true);
                });
            }, cashbox.Registrar.NumFiscal);
        }
    }
}
