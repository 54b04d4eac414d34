/* The service layer that ProfilePage's PreInit/Init resolve through IoC: a plain type registry
   plus the service contracts those calls name. Nothing in this app registers them, so
   IoC.Resolve throws and the page's try/catch keeps its own view model. */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace CaptivatePrime
{
    public static class IoC
    {
        static readonly Dictionary<Type, Func<object>> _factories = new Dictionary<Type, Func<object>>();

        public static void Register<T>(Func<T> factory)
        {
            _factories[typeof(T)] = () => factory();
        }

        public static T Resolve<T>()
        {
            Func<object> factory;
            if (!_factories.TryGetValue(typeof(T), out factory))
            {
                throw new InvalidOperationException("No registration for " + typeof(T).FullName);
            }
            return (T)factory();
        }
    }
}

namespace CaptivatePrime.Services.Login
{
    public interface ILoginService
    {
        Task Logout();
    }
}

namespace CaptivatePrime.Services.CatchupService
{
    public interface ICatchupService
    {
        Task<double> ReadCatchUpCompletion(string userId);
    }
}

namespace CaptivatePrime.Services.UserService
{
    public interface IUserService
    {
        Task<int> GetCombinedScore();
    }
}

namespace CaptivatePrime.Services.UserPreferences
{
    public interface IUserPreferencesService
    {
        UserProfile UserProfile { get; }
    }

    public class UserProfile
    {
        public string userId { get; set; }
    }
}

namespace CaptivatePrime.Services.ProfilePage
{
    public interface IProfilePageService
    {
    }
}

namespace CaptivatePrime.Views
{
    public class LoginPage : ContentPage
    {
    }

    /// <summary>
    /// A navigation page around root; the flag says whether root shows the navigation bar.
    /// </summary>
    public class TransparentNavigationPage : NavigationPage
    {
        public TransparentNavigationPage(Page root, bool hasNavigationBar) : base(root)
        {
            SetHasNavigationBar(root, hasNavigationBar);
        }
    }
}
