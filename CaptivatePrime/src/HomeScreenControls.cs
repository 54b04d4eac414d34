/*
 * Controls that HomeScreen.xaml names in their own namespaces: the round image of the refresh
 * spinner and the empty state, the trigger action that animates a view property, and the
 * behavior that reports an image's loading steps as events.
 */
using System;
using System.Collections.Generic;
using FFImageLoading.Forms;
using Xamarin.Forms;

namespace CaptivatePrime.CustomControls
{
    /// <summary>
    /// An image drawn as a circle of CircleSize (0: the view's size) with a border; the platform
    /// renderer reads these values.
    /// </summary>
    public class CustomCircleImage : Image
    {
        public static readonly BindableProperty BorderColorProperty =
            BindableProperty.Create(nameof(BorderColor), typeof(Color), typeof(CustomCircleImage), Color.Transparent);

        public static readonly BindableProperty BorderWidthProperty =
            BindableProperty.Create(nameof(BorderWidth), typeof(double), typeof(CustomCircleImage), 0d);

        public static readonly BindableProperty CircleSizeProperty =
            BindableProperty.Create(nameof(CircleSize), typeof(double), typeof(CustomCircleImage), 0d);

        public Color BorderColor
        {
            get { return (Color)GetValue(BorderColorProperty); }
            set { SetValue(BorderColorProperty, value); }
        }

        public double BorderWidth
        {
            get { return (double)GetValue(BorderWidthProperty); }
            set { SetValue(BorderWidthProperty, value); }
        }

        public double CircleSize
        {
            get { return (double)GetValue(CircleSizeProperty); }
            set { SetValue(CircleSizeProperty, value); }
        }
    }
}

namespace CaptivatePrime.CustomControls.Behaviors
{
    /// <summary>
    /// Animates the view property named by Animation (e.g. Rotation) from Start to StaticValue
    /// over Length milliseconds with Easing; Repeat -1 repeats until the next animation starts.
    /// </summary>
    public class GenericAnimation : TriggerAction<VisualElement>
    {
        public const string Rotation = nameof(VisualElement.Rotation);

        public const string Scale = nameof(VisualElement.Scale);

        public const string Opacity = nameof(VisualElement.Opacity);

        static readonly Dictionary<string, BindableProperty> properties = new Dictionary<string, BindableProperty>
        {
            { Rotation, VisualElement.RotationProperty },
            { Scale, VisualElement.ScaleProperty },
            { Opacity, VisualElement.OpacityProperty }
        };

        public string Animation { get; set; } = Rotation;

        public double Start { get; set; }

        public double StaticValue { get; set; }

        public uint Length { get; set; } = 250;

        public int Repeat { get; set; }

        public Easing Easing { get; set; } = Easing.Linear;

        protected override void Invoke(VisualElement sender)
        {
            var property = properties[Animation];
            sender.AbortAnimation(nameof(GenericAnimation));
            var animation = new Animation(v => sender.SetValue(property, v), Start, StaticValue, Easing);
            animation.Commit(sender, nameof(GenericAnimation), length: Length, repeat: () => Repeat < 0);
        }
    }
}

namespace CaptivatePrime.Behaviors
{
    /// <summary>
    /// Raises LoadingStarted when the image starts loading, then LoadingSuccessful (or
    /// LoadingFailed when it has no source left) and LoadingEnded when it stops.
    /// </summary>
    public class ImageLoadingListenerBehavior : Behavior<CachedImage>
    {
        public event EventHandler LoadingStarted;

        public event EventHandler LoadingSuccessful;

        public event EventHandler LoadingFailed;

        public event EventHandler LoadingEnded;

        protected override void OnAttachedTo(CachedImage bindable)
        {
            base.OnAttachedTo(bindable);
            bindable.PropertyChanged += OnImagePropertyChanged;
        }

        protected override void OnDetachingFrom(CachedImage bindable)
        {
            bindable.PropertyChanged -= OnImagePropertyChanged;
            base.OnDetachingFrom(bindable);
        }

        void OnImagePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != Image.IsLoadingProperty.PropertyName)
            {
                return;
            }
            var image = (CachedImage)sender;
            if (image.IsLoading)
            {
                LoadingStarted?.Invoke(image, EventArgs.Empty);
                return;
            }
            if (image.Source != null)
            {
                LoadingSuccessful?.Invoke(image, EventArgs.Empty);
            }
            else
            {
                LoadingFailed?.Invoke(image, EventArgs.Empty);
            }
            LoadingEnded?.Invoke(image, EventArgs.Empty);
        }
    }
}
