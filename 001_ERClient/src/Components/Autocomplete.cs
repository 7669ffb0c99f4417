/*
 * Wraps an Entry and an icon in a horizontal row and re-raises the entry's events in its own form.
 * Each edit goes through EntryTextChanged, which gives listeners the current text as sender once
 * it reaches the length threshold. Focus and loss of focus become a boolean OnFocus. Dispose
 * detaches the three handlers that the constructor attached.
 */
using System;
using Xamarin.Forms;

namespace ERClient.Components
{
    /// <summary>
    /// Поле поиска с иконкой. TextChanged передаёт в sender сам текст поля (а не контрол), как только
    /// введено не меньше CountCharsStartAutocomplite символов; более короткий текст передаётся как "".
    /// OnFocus сообщает получение (true) и потерю (false) фокуса.
    /// </summary>
    public class Autocomplete : ContentView
    {
        public event EventHandler<TextChangedEventArgs> TextChanged;
        public event EventHandler<bool> OnFocus;

        public Entry Entry { get; }
        public Image InfoImage { get; }
        /// <summary>
        /// Compared with the text length: with the default 2, "a" is reported as "" and "ab" as
        /// "ab". A value of zero or less passes every text through unchanged.
        /// </summary>
        public int CountCharsStartAutocomplite { get; set; } = 2;
        public bool Animate { get; set; }

        public string Text
        {
            get
            {
                return Entry.Text;
            }
            set
            {
                Entry.Text = value;
            }
        }

        public Autocomplete()
        {
            Entry = new Entry { HorizontalOptions = LayoutOptions.FillAndExpand };
            InfoImage = new Image { HeightRequest = 25, WidthRequest = 25, VerticalOptions = LayoutOptions.Center };
            Entry.TextChanged += EntryTextChanged;
            Entry.Focused += EntryFocused;
            Entry.Unfocused += EntryUnfocused;
            Content = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Children = { Entry, InfoImage }
            };
        }

        void EntryTextChanged(object sender, TextChangedEventArgs e)
        {
            // A null NewTextValue, as when the field is cleared, is treated as empty, so listeners
            // never get a null sender.
            string text = e.NewTextValue ?? "";
            TextChanged?.Invoke(text.Length >= CountCharsStartAutocomplite ? text : "", e);
        }

        void EntryFocused(object sender, FocusEventArgs e)
        {
            OnFocus?.Invoke(this, true);
        }

        void EntryUnfocused(object sender, FocusEventArgs e)
        {
            OnFocus?.Invoke(this, false);
        }

        /// <summary>
        /// Declared with new, so it hides the base Unfocus instead of overriding it. A call made
        /// through a base-typed reference runs the base method, not the one that unfocuses the
        /// inner Entry.
        /// </summary>
        public new void Unfocus()
        {
            Entry.Unfocus();
        }

        public void Dispose()
        {
            Entry.TextChanged -= EntryTextChanged;
            Entry.Focused -= EntryFocused;
            Entry.Unfocused -= EntryUnfocused;
        }
    }
}
