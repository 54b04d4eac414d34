/*
 * Declares registering, unregistering and sign-out handling for notifications.
 */
namespace CaptivatePrime
{
    public interface INotificationService
    {
        void Register();

        void Unregister();

        void UserSignout();
    }
}
