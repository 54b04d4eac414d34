using CaptivatePrime.Model;
using CaptivatePrime.ViewModels;
using FFImageLoading.Forms;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CaptivatePrime
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class HomeScreenImmersive : CustomBrandingPage, IViewFor<HomeScreenImmersiveViewModel>
	{
		#region Templates

		internal static DataTemplate CreateLearningObjectTemplate()
		{
			// The factory runs once per realised item, so each tile gets its own controls;
			// bindings resolve against that item's LearningObject as the binding context.
			return new DataTemplate(() =>
			{
				var tile = new Grid();
				// The colour is on the outer grid so it fills the whole tile behind the image.
				tile.SetBinding(VisualElement.BackgroundColorProperty, nameof(LearningObject.TileColor));

				// AspectFill crops the cover rather than leaving bars.
				var image = new CachedImage { Aspect = Aspect.AspectFill };
				image.SetBinding(CachedImage.SourceProperty, nameof(LearningObject.ImageUrl));

				var nameLabel = new Label();
				nameLabel.SetBinding(Label.TextProperty, nameof(LearningObject.Name));

				var descriptionLabel = new Label();
				descriptionLabel.SetBinding(Label.TextProperty, nameof(LearningObject.Description));

				tile.Children.Add(new StackLayout
				{
					Children = { image, nameLabel, descriptionLabel }
				});

				return tile;
			});
		}

		#endregion
	}
}
