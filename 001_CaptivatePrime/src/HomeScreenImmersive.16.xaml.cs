using CaptivatePrime.Model;
using CaptivatePrime.ViewModels;
using ReactiveUI;
using Xamarin.Forms;

namespace CaptivatePrime
{
    public partial class HomeScreenImmersive : CustomBrandingPage, IViewFor<HomeScreenImmersiveViewModel>
    {
        #region Post item layout
        /// <summary>
        /// Builds the view for one discussion post. The factory passed to DataTemplate runs once
        /// per created item, so each post gets its own fresh set of controls.
        /// </summary>
        private static DataTemplate CreatePostItemTemplate()
        {
            return new DataTemplate(() =>
            {
                var postLayout = new StackLayout();
                // Binding the context to "." makes the post itself the context of the whole entry.
                postLayout.SetBinding(BindableObject.BindingContextProperty, ".");

                var authorAvatarImage = new Image();
                // A null CreatedBy yields no image or name instead of an error.
                authorAvatarImage.SetBinding(Image.SourceProperty, nameof(Post.CreatedBy) + "." + nameof(UserInfo.AvatarUrl));

                var authorNameLabel = new Label();
                authorNameLabel.SetBinding(Label.TextProperty, nameof(Post.CreatedBy) + "." + nameof(UserInfo.Name));

                var dateUpdatedLabel = new Label();
                dateUpdatedLabel.SetBinding(Label.TextProperty, nameof(Post.DateUpdated));

                var postTextLabel = new Label();
                postTextLabel.SetBinding(Label.TextProperty, nameof(Post.Text));

                // Children stack vertically in insertion order: avatar, name, date, text.
                postLayout.Children.Add(authorAvatarImage);
                postLayout.Children.Add(authorNameLabel);
                postLayout.Children.Add(dateUpdatedLabel);
                postLayout.Children.Add(postTextLabel);
                return postLayout;
            });
        }
        #endregion
    }
}
