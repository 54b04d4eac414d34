/*
 * Scan page view model adding no members beyond BaseViewModel's.
 */
namespace CaptivatePrime.ViewModels
{
    public class CustomScanPageViewModel : BaseViewModel
    {
        public CustomScanPageViewModel()
        {
        }
    }
}
