/*
 * Stand-in for the ZXing.Net.Mobile.Forms package: the default overlay drawn over the scanner,
 * a grid with a text line at the top, one at the bottom and a flash button between them. A tap
 * on the flash button raises FlashButtonClicked.
 */
using System;
using Xamarin.Forms;

namespace ZXing.Net.Mobile.Forms
{
    public class ZXingDefaultOverlay : Grid
    {
        private readonly Label topText;
        private readonly Label bottomText;
        private readonly Button flash;

        public event EventHandler FlashButtonClicked;

        public ZXingDefaultOverlay()
        {
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            topText = new Label { HorizontalTextAlignment = TextAlignment.Center };
            bottomText = new Label { HorizontalTextAlignment = TextAlignment.Center };
            flash = new Button { Text = "Flash", IsVisible = false, HorizontalOptions = LayoutOptions.End };
            flash.Clicked += (sender, e) => FlashButtonClicked?.Invoke(flash, e);
            Children.Add(topText, 0, 0);
            Children.Add(flash, 0, 1);
            Children.Add(bottomText, 0, 2);
        }

        public string TopText
        {
            get { return topText.Text; }
            set { topText.Text = value; }
        }

        public string BottomText
        {
            get { return bottomText.Text; }
            set { bottomText.Text = value; }
        }

        public bool ShowFlashButton
        {
            get { return flash.IsVisible; }
            set { flash.IsVisible = value; }
        }
    }
}
