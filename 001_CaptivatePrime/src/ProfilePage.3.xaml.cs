namespace CaptivatePrime {
    
    
    /// <summary>
    /// ProfilePage
    /// </summary>
    public partial class ProfilePage : CustomContentPage, global::ReactiveUI.IViewFor<CaptivatePrime.ViewModels.ProfilePageViewModel> {
        
        /// <summary>
        /// Bindable backing store for the ViewModel property; its default is null and it binds one
        /// way, so setting ViewModel from code does not flow back to any source the page is bound
        /// to.
        /// </summary>
        public static readonly global::Xamarin.Forms.BindableProperty ViewModelProperty = global::Xamarin.Forms.BindableProperty.Create(
                "ViewModel",
                typeof(CaptivatePrime.ViewModels.ProfilePageViewModel),
                typeof(ProfilePage),
                default(CaptivatePrime.ViewModels.ProfilePageViewModel),
                defaultBindingMode: global::Xamarin.Forms.BindingMode.OneWay);
        
        /// <summary>
        /// Loads the page's markup first, then resolves each named element; a FindByName call made
        /// before LoadFromXaml would find nothing.
        /// </summary>
        private void __InitComponentRuntime() {
            global::Xamarin.Forms.Xaml.Extensions.LoadFromXaml(this, typeof(ProfilePage));
            // Each name must match an x:Name in the markup exactly, otherwise the field is left
            // null.
            this.parent = this.FindByName<global::Xamarin.Forms.StackLayout>("parent");
            this.badgeList = this.FindByName<global::CaptivatePrime.CustomListView>("badgeList");
            this.skills = this.FindByName<global::Xamarin.Forms.StackLayout>("skills");
            this.skilllist = this.FindByName<global::CaptivatePrime.CustomListView>("skilllist");
            this.gamification = this.FindByName<global::Xamarin.Forms.StackLayout>("gamification");
            this.EmptyState = this.FindByName<global::Xamarin.Forms.StackLayout>("EmptyState");
            this.Loading = this.FindByName<global::Xamarin.Forms.ActivityIndicator>("Loading");
            this.toastView = this.FindByName<global::Xamarin.Forms.ContentView>("toastView");
            this.toastMessagePopupFrame = this.FindByName<global::Xamarin.Forms.Frame>("toastMessagePopupFrame");
            this.toastdialog = this.FindByName<global::Xamarin.Forms.StackLayout>("toastdialog");
            this.toastMessage = this.FindByName<global::Xamarin.Forms.Label>("toastMessage");
        }
    }
}
