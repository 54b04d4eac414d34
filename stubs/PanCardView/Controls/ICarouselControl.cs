/*
 * Stand-in for the PanCardView package: what the carousel tells a control laid over it each
 * time its items or position change.
 */
namespace PanCardView.Controls
{
    interface ICarouselControl
    {
        void Update(CarouselView carousel);
    }
}
