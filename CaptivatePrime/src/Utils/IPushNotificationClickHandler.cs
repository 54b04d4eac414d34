// this interface is used in order to perform the appropriate action when the user clicks the notification bar items.


namespace CaptivatePrime.Utils
{
	public interface IPushNotificationClickHandler
	{
		/// <summary>
		/// Receives the raw payload string; parsing and routing belong to the implementation.
		/// </summary>
		void HandleClick(string pushData);

        void UserSignout();
	}
}
