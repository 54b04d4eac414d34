/*
 * Stand-in for IActivatable of older ReactiveUI: the marker of a view that WhenActivated may
 * activate. ReactiveUI 20 activates views through IActivatableView, which every IViewFor is, so
 * the marker needs no members.
 */
namespace ReactiveUI
{
    public interface IActivatable
    {
    }
}
