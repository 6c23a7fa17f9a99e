using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace DalriNor
{
    public static class DynoAnimator
    {
        /// <summary>
        /// Slides the element's translation along "x" or "y" from <paramref name="from"/> to
        /// <paramref name="to"/> in the given milliseconds, easing out with the given power. It
        /// returns at once and the element keeps the end position.
        /// </summary>
        public static void RunSlideFunction(UIElement element, double from, double to, double durationMs, string direction = "x", double power = 7.0)
        {
            TranslateTransform transform = element.RenderTransform as TranslateTransform;
            if (transform == null || transform.IsFrozen)
            {
                transform = new TranslateTransform();
                element.RenderTransform = transform;
            }
            DoubleAnimation slide = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(durationMs));
            slide.EasingFunction = new PowerEase { Power = power, EasingMode = EasingMode.EaseOut };
            transform.BeginAnimation(direction == "y" ? TranslateTransform.YProperty : TranslateTransform.XProperty, slide);
        }
    }
}
