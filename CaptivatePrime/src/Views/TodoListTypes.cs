/*
 * The types that the to-do list page names: its page base, its view model, the task models and
 * the context it keeps. Nothing reads a member of them yet.
 */
using Xamarin.Forms;

namespace CaptivatePrime.Views
{
    public class BasePage : ContentPage
    {
    }
}

namespace CaptivatePrime.ViewModels
{
    public class ToDoDashboardViewModel
    {
    }
}

namespace CaptivatePrime.Model
{
    public class TaskListModel
    {
    }

    public class GroupedTasks
    {
    }
}

namespace CaptivatePrime.Helpers
{
    public class Context
    {
    }
}
