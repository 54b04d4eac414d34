/*
 * The helpful-courses, workloads and teams parts of the immersive home page. Nothing in the app
 * provides their data, so their lists stay empty; each page opened from them is bound to the item
 * or shows the tab it was given.
 */
using Xamarin.Forms;

namespace CaptivatePrime
{
    public class Course
    {
    }

    public class Workload
    {
    }

    public class Slots
    {
    }

    public class CourseDetailsPage : ContentPage
    {
        public CourseDetailsPage(Course course)
        {
            BindingContext = course;
        }
    }

    public class WorkLoadDetails : ContentPage
    {
        public WorkLoadDetails(Workload workload)
        {
            BindingContext = workload;
        }
    }

    public class MyTeamUpdated : ContentPage
    {
        public MyTeamUpdated(Slots team)
        {
            BindingContext = team;
        }
    }

    /// <summary>
    /// The teams (tab 1) or the team members (tab 0).
    /// </summary>
    public class TeamsOrMemberTab : ContentPage
    {
        public TeamsOrMemberTab(int selectedTab = 0)
        {
            SelectedTab = selectedTab;
        }

        public int SelectedTab { get; }
    }

    /// <summary>
    /// The helpful courses (tab 0) or the workloads (tab 1).
    /// </summary>
    public class HelpfulCourse : ContentPage
    {
        public HelpfulCourse(int selectedTab)
        {
            SelectedTab = selectedTab;
        }

        public int SelectedTab { get; }
    }
}
