/*
 * Stand-in for the XamForms.Controls.Calendar package: Calendar, the month view whose
 * SelectedDate the app reads in its date-clicked handler, and the special days it marks. Both are
 * kept and bindable.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace XamForms.Controls
{
    public class Calendar : ContentView
    {
        public static readonly BindableProperty SelectedDateProperty =
            BindableProperty.Create(nameof(SelectedDate), typeof(DateTime?), typeof(Calendar), null, BindingMode.TwoWay);

        public DateTime? SelectedDate
        {
            get { return (DateTime?)GetValue(SelectedDateProperty); }
            set { SetValue(SelectedDateProperty, value); }
        }

        public static readonly BindableProperty SpecialDatesProperty =
            BindableProperty.Create(nameof(SpecialDates), typeof(IList<SpecialDate>), typeof(Calendar), null);

        public IList<SpecialDate> SpecialDates
        {
            get { return (IList<SpecialDate>)GetValue(SpecialDatesProperty); }
            set { SetValue(SpecialDatesProperty, value); }
        }
    }
}
