/*
 * The base of the search page that its Android renderer reads: the account whose brand colours the
 * action bar (accountInfo, from CustomContentPage) and the command the renderer runs when the query
 * is submitted from the native search field (SearchCommand).
 */
using System.Windows.Input;

namespace CaptivatePrime
{
    public class CustomSearchPage : CustomContentPage
    {
        /// <summary>
        /// Run after the submitted text has been put into the view model.
        /// </summary>
        public ICommand SearchCommand { get; set; }
    }
}
