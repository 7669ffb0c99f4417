/*
 * Picks a ware for a new check, either by reading a barcode with the camera or by typing a name or
 * a barcode prefix into one of two search fields. Both paths search
 * POSTerminalService.NomenclatureWares. Both hand the owning NewCheckForm a clone of the chosen
 * ware through CurentWare, with amount 1 and check price copied from its price. The form's
 * IsDisabledForm flag is shared state: the focus and search handlers set it while a text search is
 * active, and OnScan drops results while it is true. BuildView must run before the fields exist,
 * and Dispose detaches the handlers that the constructor and BuildView attach.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Core;
using static Core.Events;
using ERClient.Components;
using ERClient.Forms;
using ERClient.Helpers;
using ERClient.Model;
using Logic.POSTerminal;
using Xamarin.Forms;
using ZXing;
using ZXing.Net.Mobile.Forms;

namespace ERClient.Views.POSTerminal
{
  public class ScannerView : ContentView
  {
    public Autocomplete CodeAutocompleteField;
    /// <summary>
    /// Holds the camera view and its overlay. It is hidden while either search field has focus, and
    /// shown again when the focus leaves or ClearDataView runs.
    /// </summary>
    private readonly Grid grid;
    public Autocomplete NameAutocompleteField;
    public ZXingDefaultOverlay overlay;
    private readonly NewCheckForm PageForm;
    public ListView SearchResultList;
    /// <summary>
    /// A new collection replaces this one on every search instead of being cleared, so ItemsSource
    /// has to be pointed at it again after each replacement, as the search methods do.
    /// </summary>
    private ObservableCollection<MyMenuItem> SearchResultSource;
    public ZXingScannerView zxing;

    public ScannerView(NewCheckForm page)
    {
      PageForm = page;
      HorizontalOptions = LayoutOptions.FillAndExpand;
      VerticalOptions = LayoutOptions.FillAndExpand;
      zxing = new ZXingScannerView
      {
        HorizontalOptions = LayoutOptions.FillAndExpand,
        VerticalOptions = LayoutOptions.FillAndExpand
      };
      // OnScan is the only path from the camera to the form; Dispose removes this handler.
      zxing.OnScanResult += OnScan;
      overlay = new ZXingDefaultOverlay
      {
        TopText = "Тримайте телефон над кодом товару",
        BottomText = "Сканування відбудеться автоматично",
        ShowFlashButton = true
      };
      overlay.BindingContext = overlay;
      overlay.FlashButtonClicked += FlashClick;
      grid = new Grid
      {
        VerticalOptions = LayoutOptions.FillAndExpand,
        HorizontalOptions = LayoutOptions.FillAndExpand
      };
      // Both children are added with no row or column, so they share one cell, and the overlay,
      // added second, is drawn over the camera picture.
      grid.Children.Add(zxing);
      grid.Children.Add(overlay);
      SearchResultSource = new ObservableCollection<MyMenuItem>();
      // The list starts hidden and is shown only while a search has matches.
      SearchResultList = new ListView
      {
        SeparatorVisibility = SeparatorVisibility.None,
        IsVisible = false,
        HasUnevenRows = true,
        ItemTemplate = new DataTemplate(() =>
        {
          var icon = new Image
          {
            Aspect = Aspect.AspectFit,
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Center,
            HeightRequest = 15,
            WidthRequest = 15
          };
          // The bound names are MyMenuItem properties. The search methods fill them with a radio
          // icon, the ware name, the ware code and the price.
          icon.SetBinding(Image.SourceProperty, "Icon");
          var title = new Label
          {
            VerticalOptions = LayoutOptions.Center,
            TextColor = Color.FromRgba(0, 0, 0, 250),
            FontSize = 16
          };
          title.SetBinding(Label.TextProperty, "Title");
          var afterTitle = new Label
          {
            VerticalOptions = LayoutOptions.Center,
            TextColor = Color.FromRgba(0, 0, 0, 200),
            FontSize = 12,
            LineBreakMode = LineBreakMode.TailTruncation
          };
          afterTitle.SetBinding(Label.TextProperty, "Subtitle");
          var sum = new Label
          {
            VerticalOptions = LayoutOptions.Center,
            TextColor = Color.FromRgba(0, 122, 255, 255),
            FontSize = 14
          };
          sum.SetBinding(Label.TextProperty, "Sum");
          var layout = new StackLayout
          {
            VerticalOptions = LayoutOptions.CenterAndExpand,
            Padding = new Thickness(0),
            Orientation = StackOrientation.Horizontal,
            Children =
            {
              icon,
              new StackLayout
              {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Spacing = 0,
                Padding = new Thickness(10, 0),
                Children =
                {
                  title,
                  afterTitle
                }
              },
              sum
            }
          };
          return MyHelpers.GetViewCell(layout);
        })
      };
      SearchResultList.ItemsSource = SearchResultSource;
      SearchResultList.ItemSelected += OnSelectedItem;
      SearchResultList.BackgroundColor = Color.FromHex("#FFffffff");
      // BuildView creates the search fields and sets Content, so scanning is switched on only
      // after the layout exists.
      BuildView();
      // IsScanning runs the camera and IsAnalyzing decodes its frames; OnScan pauses decoding by
      // clearing only IsAnalyzing while the camera stays on.
      zxing.IsScanning = true;
      zxing.IsAnalyzing = true;
    }

    /// <summary>
    /// Can be called more than once. Earlier fields lose their handlers and are disposed first, so
    /// they can no longer call into this view. Content is then rebuilt with fresh fields and the
    /// same list and scanner grid.
    /// </summary>
    public void BuildView()
    {
      if (NameAutocompleteField != null)
      {
        NameAutocompleteField.TextChanged -= NameAutocompleteTextChanged;
        NameAutocompleteField.OnFocus -= NameAutocompleteFocused;
        NameAutocompleteField.Dispose();
        NameAutocompleteField = null;
      }

      if (CodeAutocompleteField != null)
      {
        CodeAutocompleteField.TextChanged -= CodeAutocompleteTextChanged;
        CodeAutocompleteField.OnFocus -= CodeAutocompleteFocused;
        CodeAutocompleteField.Dispose();
        CodeAutocompleteField = null;
      }
      NameAutocompleteField = new Autocomplete
      {
        HorizontalOptions = LayoutOptions.FillAndExpand
      };
      NameAutocompleteField.TextChanged += NameAutocompleteTextChanged;
      NameAutocompleteField.Entry.Placeholder = "Введіть найменування";
      NameAutocompleteField.OnFocus += NameAutocompleteFocused;

      // The code field gets a barcode icon and a numeric keyboard; its matches come from
      // SetCodeSearchList.
      CodeAutocompleteField = new Autocomplete
      {
        HorizontalOptions = LayoutOptions.FillAndExpand,
        CountCharsStartAutocomplite = 1
      };
      CodeAutocompleteField.TextChanged += CodeAutocompleteTextChanged;
      CodeAutocompleteField.OnFocus += CodeAutocompleteFocused;
      CodeAutocompleteField.InfoImage.Source = ImageSource.FromResource("ERClient.Images.Components.barcode.png");
      CodeAutocompleteField.Entry.Placeholder = "Введіть штрих-код";
      CodeAutocompleteField.Entry.Keyboard = Keyboard.Numeric;
      // Top to bottom: the two search fields, the result list, then the camera area.
      Content = new StackLayout
      {
        HorizontalOptions = LayoutOptions.FillAndExpand,
        VerticalOptions = LayoutOptions.FillAndExpand,
        Children =
          {
            new StackLayout
            {
              HorizontalOptions = LayoutOptions.FillAndExpand,
              Padding = new Thickness(10),
              Spacing = 10,
              Children =
              {
                NameAutocompleteField,
                CodeAutocompleteField
              }
            },
            SearchResultList,
            grid
          }
      };
    }

    private void FlashClick(Button sender, EventArgs e)
    {
      // Flips the torch each time the overlay's flash button is pressed.
      zxing.IsTorchOn = !zxing.IsTorchOn;
    }

    /// <summary>
    /// События при сканировании
    /// </summary>
    /// <param name="result"></param>
    private void OnScan(Result result)
    {
      // All work is queued on the main thread because it changes views and form state.
      Device.BeginInvokeOnMainThread(() =>
      {
        // IsDisabledForm works as a gate. A result that arrives while a text search is focused, or
        // while an earlier scan is still being handled, is dropped.
        if (!PageForm.IsDisabledForm)
        {
          PageForm.ShowMask();
          // Analyzing is stopped and the flag is set before the lookup, so that a following frame
          // cannot start a second lookup.
          zxing.IsAnalyzing = false;
          PageForm.IsDisabledForm = true;
          var text    = result.Text;
          // In both failure branches, analyzing and the form come back only in the message
          // callback. The scanner therefore stays paused until the cashier closes the message.
          if (string.IsNullOrWhiteSpace(text))
          {
            Device.BeginInvokeOnMainThread(() =>
            {
              PageForm.HideMask();
              PageForm.ShowMessage("Увага!", "Неможливо розпізнати штрих-код, спробуйте ще.",
                (e, o) =>
                {
                  zxing.IsAnalyzing     = true;
                  PageForm.IsDisabledForm = false;
                });
            });
            return;
          }
          CHECKBODY ware = null;
          // The code and the scanned text are both uppercased before comparing. The first ware
          // with an equal code wins; later duplicates are ignored.
          if (POSTerminalService.NomenclatureWares != null)
            foreach (var w in POSTerminalService.NomenclatureWares)
              if (!string.IsNullOrWhiteSpace(w.CODE) && w.CODE.ToUpper() == text.ToUpper())
              {
                ware = w;
                break;
              }
          // Reached when no ware has a non-blank code equal to the scanned text, including when
          // the ware list is null.
          if (ware == null) //Товар не найден
          {
            PageForm.HideMask();
            PageForm.ShowMessage("Увага!", "Товар не знайдено, спробуйте ще.",
              (e, o) =>
              {
                zxing.IsAnalyzing     = true;
                PageForm.IsDisabledForm = false;
              });
            return;
          }

          // On success IsAnalyzing stays false and this method does not turn it back on. The form
          // is re-enabled and switched to the AddWares view with the new current ware.
          Device.BeginInvokeOnMainThread(() =>
          {
            zxing.IsAnalyzing         = false;
            PageForm.HideMask();
            PageForm.IsDisabledForm     = false;
            PageForm.CurentWare       = ware.Clone();
            // A scanned ware enters the receipt as a copy of the catalogue ware, with amount 1 and
            // the check price taken from its list price.
            PageForm.CurentWare._AMOUNT = 1;
            PageForm.CurentWare._PRICECHECK = PageForm.CurentWare._PRICE;
            PageForm.viewMode         = NewCheckForm.TypeView.AddWares;
          });
        }
      });
    }

    /// <summary>
    /// Событие центра экрана на фокус выбора товара
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void NameAutocompleteFocused(object sender, bool e)
    {
      // The header button is hidden on both focus gain and focus loss; only OnSelectedItem shows
      // it again.
      PageForm.SetHeaderButtonVisible(false);
      if (e)
      {
        // While the name field has focus, the camera area and the code field are hidden.
        // IsDisabledForm is set, so any scan is ignored.
        grid.IsVisible = false;
        CodeAutocompleteField.IsVisible = false;
        SearchResultList.IsVisible = !string.IsNullOrWhiteSpace(NameAutocompleteField.Text);
        PageForm.IsDisabledForm = true;
        // When the field regains focus with text still in it, the list is rebuilt from that text.
        if (!string.IsNullOrWhiteSpace(NameAutocompleteField.Text)) SetNameSearchList(NameAutocompleteField.Text);
      }
      else
      {
        grid.IsVisible = true;
        CodeAutocompleteField.IsVisible = true;
        SearchResultList.IsVisible = false;
        PageForm.IsDisabledForm = false;
      }
    }

    /// <summary>
    /// Изменение строки поиска товара
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void NameAutocompleteTextChanged(object sender, TextChangedEventArgs e)
    {
      // The sender is cast to string, so this handler treats the sender as the field's new text.
      if (string.IsNullOrWhiteSpace((string)sender))
      {
        //Если пустая строка
        SearchResultSource = new ObservableCollection<MyMenuItem>();
        // For empty text the list gets an empty collection and is hidden. IsDisabledForm is left
        // as it is; the focus handler clears it when focus leaves.
        SearchResultList.ItemsSource = SearchResultSource;
         PageForm.SetHeaderButtonVisible(false);
        SearchResultList.IsVisible = false;
      }
      else
      {
        // This collection is replaced again at the start of SetNameSearchList.
        SearchResultSource = new ObservableCollection<MyMenuItem>();
        SearchResultList.IsVisible = true;
        SetNameSearchList((string)sender);
        PageForm.IsDisabledForm = true;
      }

      NameAutocompleteField.Animate = false;
    }

    /// <summary>
    /// Установка найденых значений товара
    /// </summary>
    /// <param name="searchStr"> строка для поиска</param>
    public void SetNameSearchList(string searchStr)
    {
      // Matches names case-insensitively anywhere in the name, in name order. Ids run from 1 over
      // matches only. Example: with Bread, Milk and Milk chocolate, the search "MILK" gives Milk
      // id 1 and Milk chocolate id 2.
      SearchResultSource = new ObservableCollection<MyMenuItem>();
      var id = 1;
      foreach (var item in POSTerminalService.NomenclatureWares.OrderBy(o => o.NAME))
        if (!string.IsNullOrWhiteSpace(item.NAME) && item.NAME.ToLower().Contains(searchStr.ToLower()))
        {
          SearchResultSource.Add(new MyMenuItem
          {
            Id = id,
            Title = item.NAME,
            Sum = item.PRICE,
            Subtitle = item.CODE,
            Item = item,
            Icon = ImageSource.FromResource("ERClient.Images.Components.radio-button-noactive.png"),
          });
          id++;
        }

      SearchResultList.ItemsSource = SearchResultSource;
      // With no matches the list hides itself, even after the caller has made it visible.
      SearchResultList.IsVisible = SearchResultSource.Count > 0;
    }

    #region разное

    /// <summary>
    /// Событие центра экрана на фокус выбора товара
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void CodeAutocompleteFocused(object sender, bool e)
    {
      // Mirrors NameAutocompleteFocused: the name field is hidden instead of the code field, and
      // the list is filled by code prefix.
      PageForm.SetHeaderButtonVisible(false);
      if (e)
      {
        grid.IsVisible = false;
        NameAutocompleteField.IsVisible = false;
        SearchResultList.IsVisible = !string.IsNullOrWhiteSpace(CodeAutocompleteField.Text);
        PageForm.IsDisabledForm = true;
        if (!string.IsNullOrWhiteSpace(CodeAutocompleteField.Text)) SetCodeSearchList(CodeAutocompleteField.Text);
      }
      else
      {
        grid.IsVisible = true;
        NameAutocompleteField.IsVisible = true;
        SearchResultList.IsVisible = false;
        PageForm.IsDisabledForm = false;
      }
    }

    /// <summary>
    /// Изменение строки поиска товара по штрих коду
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void CodeAutocompleteTextChanged(object sender, TextChangedEventArgs e)
    {
      // Same text-as-sender cast as in the name handler. Unlike that handler, the non-empty branch
      // leaves the collection to SetCodeSearchList to replace.
      if (string.IsNullOrWhiteSpace((string)sender))
      {
        //Если пустая строка
        SearchResultSource = new ObservableCollection<MyMenuItem>();
        SearchResultList.ItemsSource = SearchResultSource;
         PageForm.SetHeaderButtonVisible(false);
        SearchResultList.IsVisible = false;
      }
      else
      {
        // Shown before the search runs; SetCodeSearchList hides it again if nothing matches.
        SearchResultList.IsVisible = true;
        SetCodeSearchList((string)sender);
        PageForm.IsDisabledForm = true;
      }

      CodeAutocompleteField.Animate = false;
    }

    /// <summary>
    /// Установка найденых значений товара по штрих-коду
    /// </summary>
    /// <param name="searchStr"> строка для поиска</param>
    public void SetCodeSearchList(string searchStr)
    {
      // Keeps wares whose code starts with the text, ignoring case, still ordered by name rather
      // than by code. Example: codes 4820001 (Tea) and 4820099 (Coffee) with the search "482" list
      // Coffee id 1, then Tea id 2.
      SearchResultSource = new ObservableCollection<MyMenuItem>();
      var id = 1;
      foreach (var item in POSTerminalService.NomenclatureWares.OrderBy(o => o.NAME))
        if (!string.IsNullOrWhiteSpace(item.CODE) && item.CODE.StartsWith(searchStr.ToLower(),
          StringComparison.CurrentCultureIgnoreCase))
        {
          SearchResultSource.Add(new MyMenuItem
          {
            Id = id,
            Title = item.NAME,
            Sum = item.PRICE,
            Subtitle = item.CODE,
            Item = item,
            Icon = ImageSource.FromResource("ERClient.Images.Components.radio-button-noactive.png"),
          });
          id++;
        }

      SearchResultList.ItemsSource = SearchResultSource;
      SearchResultList.IsVisible = SearchResultSource.Count > 0;
    }

    #endregion

    /// <summary>
    /// Событие найденого товара в сисске
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public void OnSelectedItem(object sender, SelectedItemChangedEventArgs e)
    {
      ((ListView)sender).SelectedItem = null;
      // Clearing SelectedItem just above raises ItemSelected again with null, and this type test
      // drops that call. The clearing also lets the same row be picked twice in a row.
      if (e.SelectedItem is MyMenuItem item)
        if (SearchResultSource != null)
        {
          // Ids restart at 1 for each search and are unique within one list, so exactly one row
          // gets the active radio icon.
          foreach (MyMenuItem o in SearchResultList.ItemsSource)
          {
            if (o.Id != item.Id)
              o.Icon = ImageSource.FromResource("ERClient.Images.Components.radio-button-noactive.png");
            else
              o.Icon = ImageSource.FromResource("ERClient.Images.Components.radio-button-active.png");

            // Called after each icon change so that the bound row can show the new image.
            o.OnPropertyChanged();
          }
          // Picking a row sets a copy of the ware with amount 1 and its list price, as a scan does.
          PageForm.CurentWare = (item.Item as CHECKBODY).Clone();
          PageForm.CurentWare._AMOUNT = 1;
          PageForm.CurentWare._PRICECHECK = PageForm.CurentWare._PRICE;
          // Unlike a scan, picking a row does not change viewMode; it only shows the form's header
          // button.
          PageForm.SetHeaderButtonVisible(true);
        }
    }

    /// <summary>
    /// Сброс вида поиска
    /// </summary>
    public void ClearDataView()
    {
      // Puts the view back in scanning layout: camera and both fields visible, list hidden.
      grid.IsVisible = true;
      CodeAutocompleteField.IsVisible = true;
      NameAutocompleteField.IsVisible = true;
      SearchResultList.IsVisible = false;

      // Both texts are emptied and both fields lose focus, so the next search starts from a blank
      // field.
      NameAutocompleteField.Text = "";
      CodeAutocompleteField.Text = "";
      NameAutocompleteField.Unfocus();
      CodeAutocompleteField.Unfocus();
    }

    /// <summary>
    /// Очистка объекта
    /// </summary>
    public void Dispose()
    {
      // Removes the constructor's handlers for scan results, the flash button and row selection,
      // and disposes both search fields after detaching their handlers.
      zxing.OnScanResult -= OnScan;
      overlay.FlashButtonClicked -= FlashClick;
      NameAutocompleteField.Dispose();
      NameAutocompleteField.TextChanged -= NameAutocompleteTextChanged;
      NameAutocompleteField.OnFocus -= NameAutocompleteFocused;
      CodeAutocompleteField.Dispose();
      CodeAutocompleteField.TextChanged -= CodeAutocompleteTextChanged;
      CodeAutocompleteField.OnFocus -= CodeAutocompleteFocused;
      SearchResultList.ItemSelected -= OnSelectedItem;
    }
  }
}
