/*
 * Paints a two-color linear gradient behind a CustomGradientView's children by filling a full-size
 * rectangle before the base class draws them. OnElementChanged captures the element and its start
 * and end colors when the renderer first attaches. DispatchDraw reads those values on every draw,
 * so it relies on that capture having taken place. Color changes made on the element afterwards
 * are not picked up.
 */
using System;

using Android.Content;
using Android.Graphics;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace CaptivatePrime.Droid
{
    public class CustomGradientViewRenderer : VisualElementRenderer<StackLayout>
    {
        /// <summary>
        /// Assigned only in OnElementChanged. It is null before that, or when the element is not a
        /// CustomGradientView.
        /// </summary>
        private CustomGradientView Stack;

        public CustomGradientViewRenderer(Context context)
            : base(context)
        {
            
        }
        Xamarin.Forms.Color StartColor { get; set; }
        Xamarin.Forms.Color EndColor { get; set; }

        protected override void DispatchDraw(Canvas canvas)
        {
            using (var path = new Path ())
            {
                using (var paint = new Paint () { Dither = true, AntiAlias = true })
                {
                    using (Path.Direction direction = Path.Direction.Cw)
                    {
                        using (var rectangle = new RectF (0, 0, canvas.Width, canvas.Height))
                        {
                            LinearGradient linearGradientBrush;
                            // Vertical stacks shade from top to bottom across Height, and
                            // horizontal ones from left to right across Width. Mirror tiling
                            // reflects the gradient beyond those ends.
                            if (Stack.Direction == StackOrientation.Vertical)
                            {
                                linearGradientBrush = new LinearGradient (0, 0, 0, Height, StartColor.ToAndroid (), EndColor.ToAndroid (), Shader.TileMode.Mirror);
                            }
                            else
                            {
                                linearGradientBrush = new LinearGradient(0, 0, Width, 0, StartColor.ToAndroid(), EndColor.ToAndroid(), Shader.TileMode.Mirror);
                            }
                            path.AddRect(rectangle, direction);
                            paint.SetShader(linearGradientBrush);
                            canvas.DrawPath(path, paint);
                        }
                    }
                }
            }
            // The base class draws the children after the gradient, so they appear on top of it.
            base.DispatchDraw(canvas);
        }
        
        protected override void OnElementChanged(ElementChangedEventArgs<StackLayout> e)
        {
            base.OnElementChanged(e);
            // Skips re-targeting from an old element and detaching, so the colors are captured
            // only on the first attach.
            if (e.OldElement != null || Element == null)
                return;

            try
            {
                // For any other StackLayout, as yields null and the next line throws. The
                // exception is caught, and the colors keep their default values.
                Stack = e.NewElement as CustomGradientView;
                StartColor = Stack.StartColor;
                EndColor = Stack.EndColor;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("CustomGradientView Excep");
            }
        }
    }
}
