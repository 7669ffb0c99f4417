/*
 * Walks a cashier through building a receipt on one page: scan, review the chosen item, keep a
 * list of lines, edit a line, send the list for fiscalization and show the resulting check.
 * Assigning viewMode calls SetView, which swaps the page content between four child views. Those
 * views are built once and receive this page, so they share WaresList, CurentWare and Check with
 * it. HeaderButtonClick moves forward from the current mode and OnBackButtonPressed moves back.
 * IsExpense picks which service call sends the list, and a successful reply advances
 * POSTerminalService.NextLocalNum for the next receipt.
 */
using ERClient.Forms.POSTerminal;
using ERClient.Helpers;
using ERClient.Views;
using ERClient.Views.POSTerminal;
using Logic;
using Logic.POSTerminal;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Net;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ERClient.Forms
{
    public class NewCheckForm : BaseContentPage
    {
        /// <summary>
        /// Each value picks the child view SetView shows, the header button label, and the branch
        /// that HeaderButtonClick and OnBackButtonPressed take.
        /// </summary>
        public enum TypeView
        {
            ScanStart,
            AddWares,
            List,
            EditWares,
            CheckHTML
        }
        /// <summary>
        /// Left at its default, the first member ScanStart, so the constructor's SetView call opens
        /// the scanner.
        /// </summary>
        private TypeView _viewMode;

        /// <summary>
        /// The four child views are created once per page and reused; SetView only wraps them in a
        /// new layout each time.
        /// </summary>
        private readonly CheckView checkView;
        public ScannerView scanerView;
        private readonly WaresListView waresListView;
        private readonly EditWaresView editWaresView;
        /// <summary>
        /// Set only by the constructor here; when true, the list goes to SendExpenseCheck instead
        /// of SendFiscalCheck, with one more trailing null argument.
        /// </summary>
        public bool IsExpense = false;
        /// <summary>
        /// Lines of the receipt being built; the add step merges by CODE and the edit step rewrites
        /// an amount. Dispose sets it to null, after which both steps leave the list alone.
        /// </summary>
        public List<CHECKBODY> WaresList;
        /// <summary>
        /// The item being added or edited. Its CODE is read whenever the header button is pressed
        /// in AddWares or EditWares with a non-null list, so it must be set before then.
        /// </summary>
        public CHECKBODY CurentWare = null;
        /// <summary>
        /// Assigned only after the cashier confirms the fiscalization dialog, at the same time as
        /// checkView.Check.
        /// </summary>
        public CHECK Check;

        public NewCheckForm(bool isExpense = false)
        {
            IsExpense = isExpense;
            WaresList = new List<CHECKBODY>();
           
            scanerView = new ScannerView(this);
            waresListView = new WaresListView(this);
            editWaresView = new EditWaresView(this);
            // The receipt view starts without a check; the fiscalized one is handed to it after the
            // server confirms.
            checkView = new CheckView(this, null);
            // Called directly because no viewMode assignment happens in the constructor.
            SetView();
        }

        public TypeView viewMode {
            get {
                return _viewMode;
            }
            // Both branches call SetView, so assigning the mode that is already showing still
            // rebuilds the page and refreshes its child view.
            set {
                if (_viewMode != value)
                {
                    _viewMode = value;
                    SetView();
                }
                else
                {
                    SetView();
                }
            }
        }

        /// <summary>
        /// Every call resets the header back button and re-enables the form, then wraps the current
        /// mode's child view in a new StackLayout and sets the title and header button. AddWares
        /// and EditWares show the same editor; only the button label differs, and HeaderButtonClick
        /// applies different merge rules to the two modes.
        /// </summary>
        public void SetView()
        {
            SetHeaderBackButton();
            IsDisabledForm = false;
            switch (viewMode)
            {
                case TypeView.ScanStart:
                    // кнопка сканировать
                    SetHeaderButtonText(Language.Buttons.Done);
                    SetHeaderButtonVisible(false);
                    // Analysis is switched back on each time the scanner screen is shown,
                    // including after Back from AddWares or List.
                    scanerView.zxing.IsAnalyzing = true;
                    base.PageTitle = "Пошук товара";
                    base.PageContent = new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        Children = {
                            scanerView
                        }
                    };
                    break;
                case TypeView.AddWares:
                    // The editor reloads its data before it is shown, so it reflects the current
                    // item.
                    editWaresView.SetDataView();
                    SetHeaderButtonText(Language.Buttons.Add);
                    SetHeaderButtonVisible(true);
                    base.PageTitle = "Товар";
                    base.PageContent = new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        Children = {
                            editWaresView
                        }
                    };
                    break;
                case TypeView.EditWares:
                    editWaresView.SetDataView();
                    SetHeaderButtonText(Language.Buttons.Done);
                    SetHeaderButtonVisible(true);
                    base.PageTitle = "Товар";
                    base.PageContent = new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        Children = {
                            editWaresView
                        }
                    };
                    break;
                case TypeView.List:
                    // Reloaded on every visit so merged and edited amounts appear.
                    waresListView.SetDataView();
                    SetHeaderButtonText(Language.Buttons.Fiscal);
                    SetHeaderButtonVisible(true);
                    base.PageTitle = "Список товарів";
                    base.PageContent = new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        Children = {
                            waresListView
                        }
                    };
                    break;
                // checkView gets its check and data in HeaderButtonClick before this mode is
                // assigned, so here it is only shown.
                case TypeView.CheckHTML:
                    SetHeaderButtonText(Language.Buttons.Done);
                    SetHeaderButtonVisible(true);
                    base.PageTitle = "Чек";
                    base.PageContent = new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        Children = {
                            checkView
                        }
                    };
                    break;
            }
        }


        protected override void OnAppearing()
        {
            // The form is re-enabled on every appearance of the page.
            IsDisabledForm = false;
            base.OnAppearing();
        }
        protected override void HeaderButtonClick()
        {
            // The base handler runs first; the scan, add and edit branches below then end by
            // assigning viewMode, which rebuilds the page through SetView.
            base.HeaderButtonClick();
            switch (viewMode)
            {
                // кнопка сканировать начать
                case TypeView.ScanStart:
                    // кнопка сканировать начать
                    scanerView.ClearDataView();
                    // The scanner is cleared and rebuilt before the editor is shown.
                    scanerView.BuildView();
                    viewMode = TypeView.AddWares;
                    break;
                // кнопка добавление
                case TypeView.AddWares:
                    // кнопка добавление
                    if (WaresList != null) {
                        // Merges by CODE: the first list line with the same CODE gets the current
                        // amount added and the loop stops. Example: the list holds CODE X with
                        // amount 2 and the current item is X with amount 3; that line becomes 5
                        // and nothing is appended. With no match the current item object itself is
                        // appended.
                        var isDobavlka = false;
                        foreach (var item in WaresList)
                        {
                            if (item.CODE == CurentWare.CODE)
                            {
                                item._AMOUNT += CurentWare._AMOUNT;
                                isDobavlka = true;
         
                                break;
                            }
                        }

                        if (!isDobavlka)
                        {
                            WaresList.Add(CurentWare);
                        }
                    }
                    viewMode = TypeView.List;
                    break;
              
                // кнпока лист товаров редактирования
                case TypeView.EditWares:
                    // кнпока лист товаров редактирования
                    if (WaresList != null)
                    {
                        foreach (var item in WaresList)
                        {
                            // Editing replaces the amount rather than adding to it, e.g. 5 becomes
                            // 3; when no line has the CODE, the list is unchanged.
                            if (item.CODE == CurentWare.CODE)
                            {
                                item._AMOUNT = CurentWare._AMOUNT;
                                break;
                            }
                        }
                    }
                    viewMode = TypeView.List;
                    break;
                case TypeView.List:
                    // кнпока лист товаров Фискализации
                    this.ShowMask();
                    if (!IsExpense)
                    {
                        // The reply is handled inside BeginInvokeOnMainThread because the steps in
                        // it update the page and show dialogs.
                        _EnvrService.SendFiscalCheck((resFiscalCheck) => {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                if (resFiscalCheck.StatusCode == System.Net.HttpStatusCode.OK)
                                {
                                    this.HideMask();
                                    var tiket = resFiscalCheck.Response as TICKET;
                                    // The next local number is the server's order number plus one,
                                    // e.g. ORDERNUM 41 gives 42. This needs Response to be a
                                    // TICKET and ORDERNUM to convert to Int64.
                                    POSTerminalService.NextLocalNum = Convert.ToInt64(tiket.ORDERNUM) + 1;
                                    var check = resFiscalCheck.RequestDocument as CHECK;
                                    if (check != null)
                                    {
                                        // The tax number from the reply is written into the sent
                                        // check before it is saved, so the stored copy carries it.
                                        check.CHECKHEAD.ORDERTAXNUM = tiket.ORDERTAXNUM;
                                        // Saving is not awaited; a failed save shows its own
                                        // message, and the confirmation dialog is shown straight
                                        // away.
                                        _EnvrService.SaveCheck(check, (eventType, obj) =>
                                        {
                                            if (eventType)
                                                ShowMessage("Помилка!", "Чек не збережено на пристрої");
                                        });
                                    }
                                    // Shown on success whether or not the check was found; only a
                                    // Yes answer moves on to the receipt.
                                    ShowMessage(null, Language.POSTerminal.Menu.FiscalizationconfirmedGFSU, (resultDialog, value) =>
                                    {
                                        if (resultDialog == Core.DialogResultType.Yes)
                                        {
                                            // Check is set and the receipt view switched to only
                                            // after the user confirms the dialog.
                                            Check = checkView.Check = check;
                                            checkView.SetDataView();
                                            viewMode = TypeView.CheckHTML;
                                        }
                                    });
                                }
                                else
                                {
                                    // On failure the mask is removed, the server message is shown
                                    // and the list is left as it was, so the button can be pressed
                                    // again.
                                    this.HideMask();
                                    ShowMessage("Помилка!", resFiscalCheck.Message);
                    }
                            });
                        }, null, POSTerminalService.NextLocalNum, WaresList, null);

                    } else{
                        // Same flow as the sale branch, sent through SendExpenseCheck.
                        _EnvrService.SendExpenseCheck((resFiscalCheck) => {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                if (resFiscalCheck.StatusCode == System.Net.HttpStatusCode.OK)
                                {
                                    this.HideMask();
                                    var tiket = resFiscalCheck.Response as TICKET;
                                    // Same counter rule: order number plus one.
                                    POSTerminalService.NextLocalNum = Convert.ToInt64(tiket.ORDERNUM) + 1;
                                    var check = resFiscalCheck.RequestDocument as CHECK;
                                    if (check != null)
                                    {
                                        check.CHECKHEAD.ORDERTAXNUM = tiket.ORDERTAXNUM;
                                        _EnvrService.SaveCheck(check, (eventType, obj) =>
                                        {
                                            if (eventType)
                                                ShowMessage("Помилка!", "Чек не збережено на пристрої");
                                        });
                                    }
                                    ShowMessage(null, Language.POSTerminal.Menu.FiscalizationconfirmedGFSU, (resultDialog, value) =>
                                    {
                                        if (resultDialog == Core.DialogResultType.Yes)
                                        {
                                            Check = checkView.Check = check;
                                            checkView.SetDataView();
                                            viewMode = TypeView.CheckHTML;
                                        }
                                    });
                                }
                                else
                                {
                                    this.HideMask();
                                    ShowMessage("Помилка!", resFiscalCheck.Message);
                    }
                            });
                        }, null, POSTerminalService.NextLocalNum, WaresList, null, null);
                    }
                    break;
                // промотр чека
                case TypeView.CheckHTML:
                    // кнопка завершить закрыть
                    Dispose();
                    base.OnBackButtonPressed();
                    break;
            }
        }

        /// <summary>
        /// Back goes up one step inside the page; it leaves the page only from the scan and receipt
        /// screens, and returning true keeps it open.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            switch (viewMode)
            {
                case TypeView.ScanStart:
                    // Leaving from the scanner clears the shared state and child views first.
                    Dispose();
                    return base.OnBackButtonPressed();
                case TypeView.AddWares:
                    // The item under review is not added to the list; the cashier goes back to
                    // scanning.
                    viewMode = TypeView.ScanStart;
                    return true;
                case TypeView.EditWares:
                    // Returns to the list without the amount update that the header button would
                    // apply.
                    viewMode = TypeView.List;
                    return true;
                case TypeView.List:
                    // The list is kept, so scanning again adds to it.
                    viewMode = TypeView.ScanStart;
                    return true;
                case TypeView.CheckHTML:
                    Dispose();
                   return base.OnBackButtonPressed();
                default:
                    Dispose();
                    return  base.OnBackButtonPressed();
            }
        }
        /// <summary>
        /// Clears the shared fields and disposes three child views; after this the add and edit
        /// branches skip the list because of their null checks.
        /// </summary>
        public void Dispose()
        {
            CurentWare = null;
            WaresList = null;
            Check = null;
            scanerView?.Dispose();
            editWaresView?.Dispose();
            waresListView?.Dispose();
        }
    }
}
