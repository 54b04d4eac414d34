namespace CaptivatePrime.Views
{
    using CaptivatePrime.Helpers;
    using CaptivatePrime.Services;
    using CaptivatePrime.ViewModels;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;
    using FFImageLoading.Forms;

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TodoListHeader : ContentView
    {       
        /// <summary>
        /// Has no initializer, so it is null until assigned.
        /// </summary>
        public TodoListPage ParentView { get; set; }
    }
}
