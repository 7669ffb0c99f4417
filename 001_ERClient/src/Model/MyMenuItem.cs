/*
 * Row model for menu and ware lists; WaresListView fills Title, Subtitle, Sum, Item and IsItem or
 * IsTotal, and its templates bind the string Sum, not the decimal Summa.
 */
using System;
using System.ComponentModel;
using Xamarin.Forms;

namespace ERClient.Model {
  public class MyMenuItem : INotifyPropertyChanged {

    public long Id { get; set; }
    public bool IsTotal { get; set; }
    public bool IsItem { get; set; }
    public DateTime Date { get; set; }
    public object Item { get; set; }
    public string Title { get; set; }
    public string Subtitle { get; set; }
    public decimal Summa { get; set; }
    public string Sum { get; set; }
    public ImageSource Icon { get; set; }
    public EventHandler<SelectedItemChangedEventArgs> Act { get; set; }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// An empty property name refreshes every binding on the row at once.
    /// </summary>
    public void OnPropertyChanged() {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(""));
    }
  }


}
