using Xamarin.Forms;
using CaptivatePrime.Helpers;
using Xamarin.Forms.Xaml;
using CaptivatePrime.ViewModels;
using CaptivatePrime.Services;
using CaptivatePrime.Model;
using PanCardView;
using Microsoft.AppCenter.Analytics;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using System.Net.Http;
using DLToolkit.Forms.Controls;
using FFImageLoading.Forms;
using static System.Net.Mime.MediaTypeNames;
using TabbedPage = Xamarin.Forms.TabbedPage;

namespace CaptivatePrime.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TodoListPage : BasePage
    {
        public bool Swipeup = false;
        FlowListView taskList;
        bool ispending = false, iscompleted = false;
        ToDoDashboardViewModel ToDoViewModel;
        bool firstScroll = true, isTodoSelected = false, isTaskSelected = true;
        private double cardCurrentY, prevCardCurrentY, cardMinAbsoluteY, prevCardAbsoluteY, cardAbsoluteY;
        TaskListModel taskAction = null;
        GroupedTasks npend;
        readonly Context context = new Context();
        TabbedPage tabbedPage;
        bool check = false;

        /// <summary>
        /// Only stores the given TabbedPage. Every other field keeps its initializer or default:
        /// all flags are false except firstScroll and isTaskSelected, which start true. The
        /// positions are zero, and the references are null apart from the new Context.
        /// </summary>
        public TodoListPage(TabbedPage tabbedPage)            
        {
            this.tabbedPage = tabbedPage;
        }
    }
}
