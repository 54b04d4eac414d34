/*
 * Hosts the legal page's markup and connects it to its view model. A view model assigned through
 * either property is stored in a bindable property and then made the page's binding context, so
 * the link texts and tap commands bound in the markup come from it.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using CaptivatePrime.ViewModels;
using ReactiveUI;
using System.Reactive.Disposables;
using System.Reactive.Linq;
namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LegalPage : CustomContentPage, IViewFor<LegalPageViewModel>, IActivatable
    {
        public static readonly BindableProperty ViewModelProperty = BindableProperty.Create(
            propertyName: "ViewModel",
            returnType: typeof(LegalPageViewModel),
            declaringType: typeof(LegalPage),
            defaultValue: default(LegalPageViewModel), defaultBindingMode: BindingMode.OneWay);

        public LegalPage()
        {
            InitializeComponent();
        }

        public LegalPageViewModel ViewModel
        {
            get { return (LegalPageViewModel)GetValue(ViewModelProperty); }
            set
            {
                SetValue(ViewModelProperty, value);
                // Only this setter updates BindingContext, so a value set straight through
                // ViewModelProperty leaves the markup's bindings on the old context.
                BindingContext = ViewModel;
            }
        }
        object IViewFor.ViewModel
        {
            get { return ViewModel; }
            // A null passes the cast, but an object of another type throws InvalidCastException.
            set { ViewModel = (LegalPageViewModel)value; }
        }
    }
}
