/*
 * Animates a ScrollViewer's vertical offset, which cannot be animated directly. It animates a
 * private attached double property instead, and that property's change callback calls
 * ScrollToVerticalOffset on every frame.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace ZalmeVex
{
    public static class SmoothScrollBehavior
    {
        private static readonly DependencyProperty AnimatedOffsetProperty =
            DependencyProperty.RegisterAttached("AnimatedOffset", typeof(double), typeof(SmoothScrollBehavior), new PropertyMetadata(0.0, OnAnimatedOffsetChanged));

        public static void ScrollBy(ScrollViewer viewer, double delta)
        {
            var from = viewer.VerticalOffset;
            // The target is clamped to the scrollable range: offset 50 with delta -120 animates to
            // 0. Because each call starts from the current offset, and BeginAnimation replaces a
            // running animation, a call made mid-scroll carries on smoothly.
            var to = Math.Clamp(from + delta, 0, viewer.ScrollableHeight);
            var animation = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(180))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            viewer.BeginAnimation(AnimatedOffsetProperty, animation);
        }

        private static void OnAnimatedOffsetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ScrollViewer viewer)
            {
                viewer.ScrollToVerticalOffset((double)e.NewValue);
            }
        }
    }
}
