using Microsoft.Xaml.Behaviors;
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace CALTETIX.IxlaTro.Toast.Behaviors
{
    /// <summary>
    /// 表示時に画面端の方向（offset、vertical なら縦）からスライドイン、SlideOut でその方向へスライドアウトする
    /// </summary>
    public class SlideBehavior : Behavior<Window>
    {
        private static readonly Duration SlideDuration = new Duration(TimeSpan.FromMilliseconds(400));
        private readonly double _Offset;
        private readonly bool _Vertical;
        private readonly TranslateTransform _Transform = new TranslateTransform();

        public SlideBehavior(double offset, bool vertical)
        {
            _Offset = offset;
            _Vertical = vertical;
        }

        private DependencyProperty Axis => _Vertical ? TranslateTransform.YProperty : TranslateTransform.XProperty;

        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.Loaded += OnLoaded;
        }

        protected override void OnDetaching()
        {
            AssociatedObject.Loaded -= OnLoaded;
            base.OnDetaching();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (AssociatedObject.Content is UIElement content)
            {
                content.RenderTransform = _Transform;
            }
            _Transform.BeginAnimation(Axis, new DoubleAnimation(_Offset, 0, SlideDuration) { EasingFunction = new CubicEase() });
        }

        public void SlideOut()
        {
            _Transform.BeginAnimation(Axis, new DoubleAnimation(0, _Offset, SlideDuration) { EasingFunction = new CubicEase() });
        }
    }
}
