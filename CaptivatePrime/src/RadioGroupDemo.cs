/*
 * The course feedback's choice of a rating: a group of CustomRadioButtons built from
 * RadioGroupDemoViewModel's five choices, of which one at a time is checked (by a tap or through
 * SelectedIndex); `button` is the one checked last.
 */
using System;
using System.Linq;
using Xamarin.Forms;

namespace CaptivatePrime
{
    /// <summary>Wraps a value in the arguments of an event.</summary>
    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }

    public class BindableRadioGroup : StackLayout
    {
        public static readonly BindableProperty SelectedIndexProperty = BindableProperty.Create(nameof(SelectedIndex), typeof(int), typeof(BindableRadioGroup), -1,
            BindingMode.TwoWay, propertyChanged: (b, o, n) => ((BindableRadioGroup)b).Select((int)n));

        /// <summary>Raised with the button that became checked.</summary>
        public event EventHandler<EventArgs<CustomRadioButton>> Selected;

        public BindableRadioGroup(RadioGroupDemoViewModel choices)
        {
            foreach (var choice in choices.MyList.OrderBy(c => c.Key))
            {
                var radio = new CustomRadioButton { Id = choice.Key, Text = choice.Value };
                var tap = new TapGestureRecognizer();
                tap.Tapped += (s, e) => radio.Checked = true;
                radio.GestureRecognizers.Add(tap);
                radio.CheckedChanged += (s, e) =>
                {
                    if (e.Value)
                    {
                        SelectedIndex = radio.Id;
                        Selected?.Invoke(this, new EventArgs<CustomRadioButton>(radio));
                    }
                };
                Children.Add(radio);
            }
        }

        public int SelectedIndex
        {
            get { return (int)GetValue(SelectedIndexProperty); }
            set { SetValue(SelectedIndexProperty, value); }
        }

        /// <summary>Checks the button at the index and unchecks the others; -1 unchecks all.</summary>
        void Select(int index)
        {
            foreach (var radio in Children.OfType<CustomRadioButton>())
            {
                if ((radio.Id == index) != radio.Checked)
                {
                    radio.Checked = radio.Id == index;
                }
            }
        }
    }

    public class RadioGroupDemo : ContentView
    {
        public BindableRadioGroup bindableRadiogroup;

        /// <summary>The button checked last (still checked unless unchecked since).</summary>
        public View button;

        public RadioGroupDemo()
        {
            bindableRadiogroup = new BindableRadioGroup(new RadioGroupDemoViewModel());
            bindableRadiogroup.Selected += (s, e) => button = e.Value;
            Content = bindableRadiogroup;
        }
    }
}
