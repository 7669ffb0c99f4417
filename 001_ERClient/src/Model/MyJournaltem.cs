/*
 * Row model for a journal list: display strings, an icon, day fields, a handler slot Act and flags
 * that mark an item, title or total row.
 */
using Xamarin.Forms;

using System;
using System.ComponentModel;

namespace ERClient.Model {
    public class MyJournaltem : INotifyPropertyChanged {

        public Int32 Id { get; set; }
        public DateTime Date { get; set; }
        public object Item { get; set; }
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public string Summa { get; set; }
        public ImageSource Icon { get; set; }
        public bool IsDetail { get; set; }
        public string DayMonth { get; set; }
        public string DayWeek { get; set; }
        public string DayTime { get; set; }
        public Color DayOfWeekColor { get; set; }
        public EventHandler<SelectedItemChangedEventArgs> Act { get; set; }
        public bool IsItem { get; set; }
        public bool IsTitle { get; set; }
        public bool IsTotal { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Setters raise nothing, so callers must call this after changing values; the empty
        /// property name tells bindings that every property changed.
        /// </summary>
        public void OnPropertyChanged() {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(""));
        }
    }
}
