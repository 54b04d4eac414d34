/*
 * A XAML-compiled ResourceDictionary whose code-behind only loads its markup. Unlike
 * GlobalDataTemplates, it builds no templates in code and has no lookup helper, so every entry it
 * holds comes from its XAML.
 */
namespace CaptivatePrime
{
	using Xamarin.Forms;
	using Xamarin.Forms.Xaml;
	using CaptivatePrime.ViewModels;
	using CaptivatePrime.Views;
	using CaptivatePrime.Views.Annoucement;
	using CaptivatePrime.Views.Assessment;
	using CaptivatePrime.views.Badge;
	using CaptivatePrime.Views.Catalog;
	using CaptivatePrime.Views.Certification;
	using CaptivatePrime.Views.Course;
	using CaptivatePrime.Views.Dashboard;
	using CaptivatePrime.Views.Events;
	using CaptivatePrime.Views.ILT;
	using CaptivatePrime.Views.Leaderboard;
	using CaptivatePrime.Views.Learningpath;
	using CaptivatePrime.Views.Leaderboard;
	using CaptivatePrime.Views.MyLearning;
	using CaptivatePrime.Views.TaskList;
	using CaptivatePrime.Views.Onboarding;
	using CaptivatePrime.Views.Profile;
	using CaptivatePrime.Views.Search;
	using CaptivatePrime.Views.Webinar;
	using CaptivatePrime.Model;
	using CaptivatePrime.Views.Curriculum;
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ClassicDataTemplates : ResourceDictionary
	{
		public ClassicDataTemplates()
		{
			// Fills the dictionary from the compiled XAML; none of its entries can be looked up
			// until this has run.
			InitializeComponent();			
		}
	}
}
