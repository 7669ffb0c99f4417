/*
 * An integer counter whose label and ValueChanged event are both driven by the Value setter. That
 * setter clamps every write into the MinValue..MaxValue range. The minus and plus buttons only
 * decrement or increment Value. Changing either bound re-assigns the current value, so it is
 * clamped again at once.
 */
using System;
using Xamarin.Forms;

namespace ERClient.Components
{
    /// <summary>
    /// Целочисленный счётчик с кнопками "-" и "+". Value всегда лежит в пределах MinValue..MaxValue,
    /// каждое изменение Value сообщается через ValueChanged.
    /// </summary>
    public class UpDown : ContentView
    {
        public event EventHandler<int> ValueChanged;

        /// <summary>
        /// Created in the constructor before any write to Value, so the setter can always update
        /// it.
        /// </summary>
        readonly Label valueLabel;
        /// <summary>
        /// Starts at 0, which matches the label's initial "0" text and the default minimum.
        /// </summary>
        int _Value;
        int _MinValue = 0;
        int _MaxValue = int.MaxValue;

        public int Value
        {
            get
            {
                return _Value;
            }
            set
            {
                // Clamps the value. With Min 0 and Max 5, setting 7 stores 5 and setting -1 stores
                // 0. If Min exceeds Max, Min wins because Math.Max is applied last: Min 5, Max 3
                // and value 4 give 5.
                int newValue = Math.Max(_MinValue, Math.Min(_MaxValue, value));
                // The label is rewritten even when the value does not change, but the event fires
                // only on a real change. Clicking minus while already at the minimum raises
                // nothing.
                valueLabel.Text = newValue.ToString();
                if (newValue != _Value)
                {
                    _Value = newValue;
                    ValueChanged?.Invoke(this, _Value);
                }
            }
        }

        public int MinValue
        {
            get
            {
                return _MinValue;
            }
            set
            {
                // Re-assigning the current value re-runs the clamp against the new bound and
                // raises ValueChanged if the value moved. For example, Value 10 followed by
                // MaxValue = 8 reports 8.
                _MinValue = value;
                Value = _Value;
            }
        }

        public int MaxValue
        {
            get
            {
                return _MaxValue;
            }
            set
            {
                _MaxValue = value;
                Value = _Value;
            }
        }

        public UpDown()
        {
            var minusButton = new Button { Text = "-", WidthRequest = 40 };
            minusButton.Clicked += (s, e) => Value--;
            var plusButton = new Button { Text = "+", WidthRequest = 40 };
            plusButton.Clicked += (s, e) => Value++;
            valueLabel = new Label
            {
                Text = "0",
                VerticalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                WidthRequest = 50,
                FontSize = 18
            };
            Content = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Children = { minusButton, valueLabel, plusButton }
            };
        }
    }
}
