/*
 * Shows the wares of the check being built as a list with a total row, plus buttons to clear the
 * list or add a ware. The view reads the ware list from the owning NewCheckForm and drives the
 * form by setting its CurentWare and viewMode. SetDataView rebuilds the rows from that list,
 * adding one row per ware and a closing total, and must be called again after the list changes.
 * Each cell holds both an item layout and a total layout, and the IsItem and IsTotal flags pick
 * which one shows. Dispose unhooks the selection handler.
 */
using ERClient.Forms;
using ERClient.Helpers;
using ERClient.Model;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using Xamarin.Forms;

namespace ERClient.Views.POSTerminal {
    public class WaresListView : ContentView {
        /// <summary>
        /// The owning form is shared state: its WaresList is the data source, and its CurentWare
        /// and viewMode are written from this view.
        /// </summary>
        private readonly NewCheckForm PageForm;
        public ListView WaresList;
        /// <summary>
        /// SetDataView replaces this collection with a new instance on every call, so a reference
        /// kept from earlier stops reflecting the list.
        /// </summary>
        public ObservableCollection<MyMenuItem> WaresListSource;

        public WaresListView(NewCheckForm page) {
            PageForm = page; //page заполняется при создании обьекта класса WaresListView

            WaresListSource = new ObservableCollection<MyMenuItem>();

            WaresList = new ListView() {
                SeparatorVisibility = SeparatorVisibility.None,
                HasUnevenRows = true,
                ItemTemplate = new DataTemplate(() => {

                    // labelTotalTitle
                    Label labelTotalTitle = new Label {
                        VerticalOptions = LayoutOptions.Center,
                        HorizontalOptions = LayoutOptions.StartAndExpand,
                        TextColor = Color.FromRgba(0, 0, 0, 250),
                        FontAttributes = FontAttributes.Bold,
                        FontSize = 20,
                    };
                    labelTotalTitle.SetBinding(Label.TextProperty, "Title");

                    // labelTotalSum
                    Label labelTotalSum = new Label {
                        VerticalOptions = LayoutOptions.Center,
                        HorizontalOptions = LayoutOptions.End,
                        TextColor = Color.FromRgba(0, 122, 255, 255),
                        FontAttributes = FontAttributes.Bold,
                        FontSize = 20,
                    };
                    // Both the total sum and the item sum bind to Sum: for ware rows that is the
                    // ware's COST text, and for the total row it is the formatted grand total.
                    labelTotalSum.SetBinding(Label.TextProperty, "Sum");

                    // labeltitle
                    Label labeltitle = new Label {
                        VerticalOptions = LayoutOptions.Center,
                        TextColor = Color.FromRgba(0, 0, 0, 250),
                        FontSize = 15,
                        LineBreakMode = LineBreakMode.TailTruncation,
                    };

                    labeltitle.SetBinding(Label.TextProperty, "Title");

                    // labeltitlesub;

                    Label labeltitlesub = new Label {
                        VerticalOptions = LayoutOptions.Center,
                        TextColor = Color.FromRgba(0, 122, 255, 255),
                        FontSize = 13,
                        LineBreakMode = LineBreakMode.TailTruncation,
                    };

                    labeltitlesub.SetBinding(Label.TextProperty, "Subtitle");

                    // labelSum
                    Label labelSum = new Label {
                        VerticalOptions = LayoutOptions.Center,
                        TextColor = Color.FromRgba(0, 122, 255, 255),
                        FontSize = 14,
                    };
                    labelSum.SetBinding(Label.TextProperty, "Sum");

                    // stackViewCell
                    StackLayout stackViewCell = new StackLayout {
                        VerticalOptions = LayoutOptions.CenterAndExpand,
                        Padding = new Thickness(0),
                        Orientation = StackOrientation.Horizontal,
                        Children =
                        {
                               new StackLayout
                               {
                                   VerticalOptions = LayoutOptions.Center,
                                   HorizontalOptions = LayoutOptions.StartAndExpand,
                                   Spacing=0,
                                   Padding= new Thickness(5, 0),
                                   Children =
                                   {
                                       labeltitle,
                                       labeltitlesub
                                   }

                               },
                               labelSum,
                               new Image {
                                   Source =  ImageSource.FromResource("ERClient.Images.detail.png"),
                                   Aspect = Aspect.AspectFit,
                                   HorizontalOptions = LayoutOptions.End,
                                   VerticalOptions = LayoutOptions.Center,
                                   HeightRequest=17
                               }
                        }
                    };

                    // The item layout and the separator below it are visible only on ware rows.
                    stackViewCell.SetBinding(VisualElement.IsVisibleProperty, "IsItem");

                    // stackViewTotal
                    StackLayout stackViewTotal = new StackLayout {
                        Padding = new Thickness(5, 10),
                        Orientation = StackOrientation.Horizontal,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.Start,
                        Children =
                            {
                                labelTotalTitle,
                                labelTotalSum,
                            }
                    };

                    // The total layout is visible only on the closing total row.
                    stackViewTotal.SetBinding(VisualElement.IsVisibleProperty, "IsTotal");

                    // viewWareBorder;
                    ContentView viewWareBorder = MyHelpers.GetLine();
                    // Because the separator binds to IsItem, the total row has no line under it.
                    viewWareBorder.SetBinding(VisualElement.IsVisibleProperty, "IsItem");

                    return new ViewCell() {
                        Height = 55,
                        View = new StackLayout {
                            BackgroundColor = Color.FromHex("#FFffffff"),
                            Spacing = 3,
                            Padding = new Thickness(10, 0),
                            Orientation = StackOrientation.Vertical,
                            Children =
                            {
                                stackViewCell,
                                stackViewTotal,
                                viewWareBorder
                            }
                        }
                    };
                })
            };
            // Starts with an empty collection; SetDataView later swaps in a filled one.
            WaresList.ItemsSource = WaresListSource;
            WaresList.ItemSelected += OnSelectedItem;
            WaresList.BackgroundColor = Color.FromHex("#FFffffff");

            Image imageTrash = new Image {
                WidthRequest = 50,
                HeightRequest = 50,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Source = ImageSource.FromResource("ERClient.Images.totrash.png")
            };

            imageTrash.GestureRecognizers.Add(new TapGestureRecognizer {
                Command = new Command((o) => {

                    // The callback runs after the dialog closes, and only a Yes answer does
                    // anything.
                    PageForm.ShowMessageYesNo("Увага!", "Ви дійсно бажаєте видалити весь список товарів?", (resultDialog, value) => {
                        if (resultDialog == Core.DialogResultType.Yes) {
                            // In order, the form is marked disabled, its ware list is emptied, the
                            // form is disposed, and then the page is popped off the navigation
                            // stack.
                            PageForm.IsDisabledForm = true;
                            PageForm.WaresList.Clear();
                            PageForm.Dispose();
                            Navigation.PopAsync();
                        }
                    });

                })
            });

            Image imageAdd = new Image {
                WidthRequest = 50,
                HeightRequest = 50,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Source = ImageSource.FromResource("ERClient.Images.addproduct.png")
            };

            imageAdd.GestureRecognizers.Add(new TapGestureRecognizer {
                Command = new Command((o) => {
                    // Adding a ware only switches the form's view mode to ScanStart; no row is
                    // added here.
                    PageForm.viewMode = NewCheckForm.TypeView.ScanStart;
                })
            });

            StackLayout stackBtn = new StackLayout {
                VerticalOptions = LayoutOptions.End,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(0, 0, 0, 25),
                Children = { imageTrash, imageAdd },
            };

            Content = new StackLayout {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Vertical,
                Children = { WaresList, stackBtn },
            };
        }

        /// <summary>
        /// Opens the tapped ware for editing by passing it to the form and switching the form to
        /// EditWares.
        /// </summary>
        public void OnSelectedItem(object sender, SelectedItemChangedEventArgs e) {

            ListView listView = (ListView)sender;
            // Clearing the selection lets the same row be tapped again, and it raises ItemSelected
            // once more with a null item, which the check below ignores.
            listView.SelectedItem = null;
            MyMenuItem item = e.SelectedItem as MyMenuItem;
            if(item != null) {
                // Only ware rows carry a CHECKBODY in Item; the total row has no Item, so tapping
                // it does nothing.
                if(item.Item is Logic.POSTerminal.CHECKBODY ware) {
                    PageForm.CurentWare = ware;
                    PageForm.viewMode = NewCheckForm.TypeView.EditWares;
                }
            }
        }

        /// <summary>
        /// Rebuilds all rows from the form's current ware list and recomputes the grand total.
        /// </summary>
        public void SetDataView() {
            decimal fullPrice = 0;
            WaresListSource = new ObservableCollection<MyMenuItem>();

            // If the form has no list, the ListView keeps its previous source.
            if(PageForm.WaresList != null) {
                // Ware rows are numbered from 1, and the total row uses Id 0.
                int i = 1;
                foreach(Logic.POSTerminal.CHECKBODY ware in PageForm.WaresList) {
                    WaresListSource.Add(new MyMenuItem() {
                        Id = i,
                        Title = ware.NAME,
                        Subtitle = ware._PRICECHECK.ToString() + " грн. х " + ware.AMOUNT,
                        Sum = ware.COST,
                        Item = ware,
                        IsItem = true
                    });
                    i++;
                    // Each line is rounded to two decimals before it is added, with midpoints
                    // rounded away from zero; for example, 3 × 1.335 = 4.005 adds 4.01. Because of
                    // this, the total can differ from rounding the unrounded sum once at the end.
                    fullPrice = fullPrice + Math.Round(ware._AMOUNT * ware._PRICECHECK, 2, MidpointRounding.AwayFromZero);
                }
                // The total row is added only when there is at least one ware, so an empty list
                // shows no rows at all.
                if(WaresListSource.Count > 0) {
                    // F2 with the invariant culture always gives two decimals and a dot separator;
                    // for example, 12.5 becomes "12.50".
                    WaresListSource.Add(new MyMenuItem() { Id = 0, Title = "СУМА", Sum = fullPrice.ToString("F2", CultureInfo.InvariantCulture), IsTotal = true });
                }
                // The ListView must be pointed at the new collection, because the old instance it
                // was bound to is no longer updated.
                WaresList.ItemsSource = WaresListSource;
            }
        }

        public void Dispose() {
            // Only the selection handler is removed; the tap commands on the two buttons stay
            // attached.
            WaresList.ItemSelected -= OnSelectedItem;
        }
    }
}
