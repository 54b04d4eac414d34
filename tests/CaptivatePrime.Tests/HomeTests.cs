/*
 * The classic home screen after sign-in: the greeting with the user's first name, the enrolled
 * learning with its progress, the next page loaded when the last row shows, and the new-user
 * empty state of a learner with nothing enrolled.
 */
using System.Linq;
using System.Threading;

using CaptivatePrime.Resources;
using Xunit;

namespace CaptivatePrime.Tests
{
    [Collection("app")]
    public class HomeTests
    {
        readonly AppFixture app;

        public HomeTests(AppFixture app)
        {
            this.app = app;
        }

        [Fact]
        public void The_classic_home_greets_the_user_and_lists_their_learning_page_by_page()
        {
            app.SignOutThroughTheApp();
            var phone = app.SignIn("alex.morgan@example.com", "Northwind Learning");
            phone.WaitFor("Hi Alex");
            // Eleven enrolments at ten a page: the last row of the first page loads the second.
            var screen = phone.WaitFor("Writing Clear Emails · 90% Completed", 30);
            Assert.Contains("Workplace Safety Basics · 33% Completed", screen);
            Assert.Contains("Giving Effective Feedback · 50% Completed", screen);
            Assert.DoesNotContain(Strings.NewUserLearner, screen);

            var home = Assert.IsType<HomeScreen>(phone.CurrentPage).ViewModel;
            Assert.Equal("Alex", home.UserObjInfo.FirstName);
            Assert.Equal(11, home.ListItemSource.Count);
            Assert.Equal(11, home.ListItemSource.Select(lo => lo.Id).Distinct().Count());
            Assert.Null(home.PaginatedLO.Next);
            Assert.False(home.IsEmptyStateForNewUser);
        }

        [Fact]
        public void A_learner_with_nothing_enrolled_sees_the_new_user_empty_state()
        {
            app.SignOutThroughTheApp();
            var phone = app.SignIn("new.starter@example.com");
            var screen = phone.WaitFor(Strings.NewUserLearner);
            Assert.Contains("Hi Jordan", phone.WaitFor("Hi Jordan"));

            var home = Assert.IsType<HomeScreen>(phone.CurrentPage).ViewModel;
            Assert.True(home.IsEmptyStateForNewUser);
            Assert.Empty(home.ListItemSource);
            Assert.DoesNotContain("% Completed", screen);
        }
    }
}
