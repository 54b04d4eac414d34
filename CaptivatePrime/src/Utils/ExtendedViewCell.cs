/*
 * A ViewCell subclass that adds one bindable SelectedBackgroundColor property, stored through
 * Xamarin.Forms' property system.
 */
using Xamarin.Forms;

namespace CaptivatePrime.Utils
{
	public class ExtendedViewCell:ViewCell
	{
		/// <summary>
		/// Defaults to Color.Default, and bindings default to two-way.
		/// </summary>
		public static readonly BindableProperty SelectedBackgroundColorProperty = BindableProperty.Create("SelectedBackgroundColor", typeof(Color), typeof(ExtendedViewCell), Color.Default, BindingMode.TwoWay, null);

		public Color SelectedBackgroundColor
		{
			get
			{
				return (Color)GetValue(SelectedBackgroundColorProperty);
			}
			set
			{
				SetValue(SelectedBackgroundColorProperty, value);
			}
		}
	}
}
