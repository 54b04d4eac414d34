/*
 * Stand-in for the Acr.UserDialogs package: UserDialogs.Instance asks the user through the
 * Xamarin.Forms main page (DisplayAlert), on the main thread, and answers when the user has
 * closed the dialog.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Acr.UserDialogs
{
    public interface IUserDialogs
    {
        Task AlertAsync(string message, string title = null, string okText = null);

        Task<bool> ConfirmAsync(string message, string title = null, string okText = null, string cancelText = null);
    }

    public static class UserDialogs
    {
        public static IUserDialogs Instance { get; set; } = new FormsUserDialogs();
    }

    public class FormsUserDialogs : IUserDialogs
    {
        public Task AlertAsync(string message, string title = null, string okText = null)
        {
            return Device.InvokeOnMainThreadAsync(() => MainPage().DisplayAlert(title, message, okText ?? "Ok"));
        }

        public Task<bool> ConfirmAsync(string message, string title = null, string okText = null, string cancelText = null)
        {
            return Device.InvokeOnMainThreadAsync(() => MainPage().DisplayAlert(title, message, okText ?? "Ok", cancelText ?? "Cancel"));
        }

        /// <summary>
        /// Acr.UserDialogs shows native platform dialogs and needs no Forms main page, while this
        /// stub shows a Forms page alert and throws when no main page is set.
        /// </summary>
        private static Page MainPage()
        {
            var page = Application.Current?.MainPage;
            if (page == null)
            {
                throw new InvalidOperationException("UserDialogs needs Application.Current.MainPage to show a dialog.");
            }
            return page;
        }
    }
}
