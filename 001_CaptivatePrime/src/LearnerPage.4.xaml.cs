using FFImageLoading.Svg.Forms;
using FFImageLoading.Transformations;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Reactive.Linq;
using CaptivatePrime.Helpers;
using System.Reactive.Threading.Tasks;
using ReactiveUI;
using CaptivatePrime.Resources.Services;

namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LearnerPage : CustomBrandingPage, IViewFor<ViewModels.LearnerPageViewModel>
    {
        // Item layout for a learning object: name, icons and the download indicator with its progress.
        private View CreateLearningObjectView()
        {
            var nameLabel = new Label();
            // nameof supplies only the property name; every binding resolves against the list
            // item's BindingContext when the view is used.
            nameLabel.SetBinding(Label.TextProperty, nameof(Model.LearningObject.Name));

            var jobAidIcon = new SvgCachedImage();
            jobAidIcon.SetBinding(SvgCachedImage.SourceProperty, nameof(Model.LearningObject.JobAidIcon));

            var downloadIcon = new SvgCachedImage();
            downloadIcon.SetBinding(SvgCachedImage.SourceProperty, nameof(Model.LearningObject.DownloadIcon));

            var downloadProgressBar = new ProgressBar();
            downloadProgressBar.SetBinding(VisualElement.IsVisibleProperty, nameof(Model.LearningObject.DownloadIndicatorVisible));
            // ProgressBar takes the same 0 to 1 fraction that the label formats, so the bar and
            // the label stay in step.
            downloadProgressBar.SetBinding(ProgressBar.ProgressProperty, nameof(Model.LearningObject.DownloadPercentageProgress));

            var downloadProgressLabel = new Label();
            // P0 multiplies by 100 and rounds, so the bound value is a fraction of 0 to 1: 0.425
            // shows as about "43 %", in the format of the current culture.
            downloadProgressLabel.SetBinding(Label.TextProperty, nameof(Model.LearningObject.DownloadPercentageProgress), stringFormat: "{0:P0}");

            var downloadIndicator = new StackLayout
            {
                Children = { downloadProgressBar, downloadProgressLabel }
            };
            downloadIndicator.SetBinding(VisualElement.IsVisibleProperty, nameof(Model.LearningObject.DownloadIndicatorVisible));

            // Children are stacked in this order: job-aid icon, name, download icon, then the
            // indicator.
            return new StackLayout
            {
                Children = { jobAidIcon, nameLabel, downloadIcon, downloadIndicator }
            };
        }
    }
}
