using Microsoft.Xaml.Behaviors;
using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace CALTETIX.IxlaTro.Toast.Behaviors
{
    /// <summary>
    /// 表示時にフェードイン、FadeOut でフェードアウトする
    /// </summary>
    public class FadeBehavior : Behavior<Window>
    {
        private static readonly Duration FadeDuration = new Duration(TimeSpan.FromMilliseconds(400));

        public event EventHandler FadeOutCompleted;

        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.Opacity = 0;
            AssociatedObject.Loaded += OnLoaded;
        }

        protected override void OnDetaching()
        {
            AssociatedObject.Loaded -= OnLoaded;
            base.OnDetaching();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            AssociatedObject.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, FadeDuration));
        }

        public void FadeOut()
        {
            var fade = new DoubleAnimation(AssociatedObject.Opacity, 0, FadeDuration);
            fade.Completed += (sender, args) => FadeOutCompleted?.Invoke(this, EventArgs.Empty);
            AssociatedObject.BeginAnimation(UIElement.OpacityProperty, fade);
        }
    }
}
