/*
 * Stand-in for the PanCardView package: ItemSwipedEventArgs, the arguments of a card swipe.
 * The app only names the type, as a command parameter.
 */
namespace PanCardView.EventArgs
{
    public class ItemSwipedEventArgs : System.EventArgs
    {
    }
}
