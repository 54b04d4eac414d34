/*
 * A bindable radio-button view with a checked state, label text, label color and an integer Id.
 * Setting Checked through the property stores the value, broadcasts "EnableNextButton" when it
 * becomes true, then notifies CheckedChanged subscribers.
 */
using System;
using Xamarin.Forms;

namespace CaptivatePrime
{
    public class CustomRadioButton : View
    {
        /// <summary>
        /// All three properties default to two-way binding; Checked starts false, Text empty and
        /// TextColor black.
        /// </summary>
        public static readonly BindableProperty CheckedProperty = BindableProperty.Create((CustomRadioButton p) => p.Checked, default(bool), BindingMode.TwoWay, null, null, null, null, null);
        public static readonly BindableProperty TextProperty = BindableProperty.Create((CustomRadioButton p) => p.Text, string.Empty, BindingMode.TwoWay, null, null, null, null, null);
        public static readonly BindableProperty TextColorProperty = BindableProperty.Create((CustomRadioButton p) => p.TextColor, Color.Black, BindingMode.TwoWay, null, null, null, null, null);

        public EventHandler<EventArgs<bool>> CheckedChanged;

        public bool Checked
        {
            get
            {
                return (bool)GetValue(CheckedProperty);
            }
            set
            {
                SetValue(CheckedProperty, value);

                // The handler is copied to a local so one removed after the null check is not
                // invoked as null. These side effects run only through this setter; a binding that
                // writes CheckedProperty directly skips them.
                var changed = CheckedChanged;
                if (value)
                {
                    MessagingCenter.Send("", "EnableNextButton");
                }
                if (changed != null)
                {
                    EventExtensions.Invoke(changed, this, value);
                }
            }
        }

        public string Text
        {
            get
            {
                return (string)GetValue(TextProperty);
            }
            set
            {
                SetValue(TextProperty, value);
            }
        }

        public Color TextColor
        {
            get
            {
                return (Color)GetValue(TextColorProperty);
            }
            set
            {
                SetValue(TextColorProperty, value);
            }
        }

        public int Id { get; set; }
    }
}
