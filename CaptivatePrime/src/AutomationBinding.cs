/*
 * Lets XAML set an element's AutomationId through an attached string property, and its change
 * callback copies the value onto the element.
 */
using Xamarin.Forms;

namespace CaptivatePrime
{
	public class AutomationBinding
	{
		public static readonly BindableProperty AutomationIdProperty =
			BindableProperty.CreateAttached(
				"AutomationIdProperty",
				typeof(string),
				typeof(AutomationBinding),
				string.Empty,
				propertyChanged: OnAutomationIdChanged);

		public static string GetAutomationId(BindableObject target)
		{
			return (string)target.GetValue(AutomationIdProperty);
		}

		public static void SetAutomationId(BindableObject target, string value)
		{
			target.SetValue(AutomationIdProperty, value);
		}

		static void OnAutomationIdChanged(BindableObject bindable, object oldValue, object newValue)
		{
			var element = bindable as Element;

			var automationId = null == newValue ? "" : newValue.ToString();

			// The callback only fills an unset id. It leaves the element unchanged if the element
			// already has an AutomationId, if the target is not an Element, or if the value is
			// null or empty.
			if (element != null && element.AutomationId == null
				&& !string.IsNullOrEmpty(automationId))
			{
				element.AutomationId = automationId;
			}
		}
	}
}
