/*
 * Borderless, transparent, always-on-top toast window that the themes derive from. ShowToast
 * attaches fade and slide behaviors, hooks Loaded and blocks in ShowDialog. On Loaded the subclass
 * sizes itself, the window is placed on the primary screen's working area, and a timer counts down
 * Duration seconds. Either the timer (TimeOut) or a left click (Activated) ends the toast through
 * CloseToast, which animates out and closes once fading finishes, and ShowToast then returns the
 * recorded result. Win32 style bits and a window-procedure hook control the system menu,
 * click-through and Alt+F4.
 */
using Microsoft.Xaml.Behaviors;
using CALTETIX.IxlaTro.Toast.Behaviors;
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;


namespace CALTETIX.IxlaTro.Toast
{
    public class ToastLayeredWindow : Window
    {
        /// <summary>
        /// Holds the two strings a toast shows; the line-count properties read them through
        /// ViewModel.
        /// </summary>
        public class Model
        {
            public string Title { get; set; }
            public string Comment { get; set; }
        }

        /// <summary>
        /// Null when DataContext is not a Model, and TitleLines and CommentLines dereference it, so
        /// a Model must be the DataContext before the window loads.
        /// </summary>
        protected Model ViewModel { get { return DataContext as Model; } }
        public ToastPositions Position { get; set; }
        /// <summary>
        /// Seconds on screen; zero or negative keeps the interval the timer already has, five
        /// seconds from construction.
        /// </summary>
        public int Duration { get; set; } = 5;

        protected double TextBlockWidth; // コメントを表示するコントロールの表示幅。継承先でセットすること

        private const double Offset = 6; // トーストと画面端の間隔
        private DispatcherTimer _Timer;
        /// <summary>
        /// Stays Failed unless the timer or a click records TimeOut or Activated before the window
        /// closes.
        /// </summary>
        private ToastResultCodes _Result = ToastResultCodes.Failed;

        public ToastLayeredWindow()
        {
            this.WindowStyle = WindowStyle.None;
            this.AllowsTransparency = true;
            this.Background = new SolidColorBrush(Colors.Transparent);
            this.Topmost = true;
            this.ShowInTaskbar = false;
            this.ResizeMode = ResizeMode.NoResize;
            // Initializers run before this body, so Duration is still its default here; OnLoaded
            // applies any value set later.
            _Timer = new DispatcherTimer() { Interval = new TimeSpan(0, 0, 0, Duration, 0) };
            _Timer.Tick += (sender, args) => {
                // Stopped first so the tick does not repeat while the exit animation plays.
                _Timer.Stop();
                _Result = ToastResultCodes.TimeOut;
                this.CloseToast();
            };
        }

        public ToastResultCodes ShowToast()
        {
            // The behaviors must be attached before showing, and before CloseToast, which finds
            // them with First().
            SetToastAnimation();
            this.Loaded += this.OnLoaded;
            ShowDialog();
            return _Result;
        }

        protected void OnLoaded(object sender, EventArgs args)
        {
            // Sizing comes first because the position formulas use Height and Width.
            this.SetWindowSize();
            this.SetToastPosition(this.Position);
            if (Duration > 0)
            {
                _Timer.Interval = new TimeSpan(0, 0, 0, Duration, 0);
            }
            _Timer.Start();
        }

        public void CloseToast()
        {
            var behaviors = Interaction.GetBehaviors(this);
            // First() throws when no behavior of that type is attached, so closing relies on
            // ShowToast having added them.
            var fade = behaviors.OfType<FadeBehavior>().First();
            var slide = behaviors.OfType<SlideBehavior>().First();
            fade.FadeOut();
            slide.SlideOut();
            // Close waits for the fade-out to finish so the exit animation is seen.
            EventHandler action = (sender, args) => {
                this.Close();
            };
            fade.FadeOutCompleted += action;
        }

        // タイトル・コメントの行数を返す
        public int TitleLines
        {
            // Counts 0 for a blank title, 2 when its unwrapped width in a semibold 15-point face
            // exceeds TextBlockWidth, else 1; never more than 2.
            get
            {
                if (!String.IsNullOrWhiteSpace(ViewModel.Title))
                {
                    if (this.TextWidth(ViewModel.Title, new Typeface(new FontFamily("Yu Gothic"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal), 15) > TextBlockWidth)
                    {
                        return 2;
                    }
                    return 1;
                }
                return 0;
            }
        }
        public int CommentLines
        { 
            get
            {
                if (!String.IsNullOrWhiteSpace(ViewModel.Comment))
                {
                    // Unwrapped width divided by the available width, rounded up: 430 / 200 = 2.15
                    // gives 3 lines.
                    return (int)Math.Ceiling(this.TextWidth(ViewModel.Comment, new Typeface(new FontFamily("Yu Gothic"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), 15) / TextBlockWidth); 
                }
                return 0;
            }
        }

        /// <summary>
        /// テキストを描画するのに必要な幅を返す(単位は Device Independent Pixel = 1/96 inch 相当の幅)
        /// </summary>
        protected double TextWidth(string text,  Typeface typeface, double fontsize)
        {
            // Without a maximum width FormattedText does not wrap, so Width is the length of the
            // longest line as written.
            FormattedText formatted = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, fontsize, Brushes.Black);
            return formatted.Width;
        }

        /// <summary>
        /// Hook for themes, run on Loaded after layout and before positioning; the base does
        /// nothing.
        /// </summary>
        protected virtual void SetWindowSize() { }

        /// <summary>
        /// トーストの表示位置設定
        /// </summary>
        /// <param name="opts">トーストの表示位置を左右上下で指定。</param>
        private void SetToastPosition(ToastPositions opts)
        {
            // WorkingArea excludes the taskbar and is in device pixels.
            var screen = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
            var matrix = PresentationSource.FromVisual(this).CompositionTarget.TransformFromDevice;
            // Only the bottom-right corner is converted to device-independent units: at 150%
            // scaling a 1920 x 1040 working area becomes 1280 x 693.3, and with Width 300 and no
            // margins the default case gives Left = 1280 - 300 - 6 = 974.
            var WpfWorkingArea = matrix.Transform(new Point(screen.Right, screen.Bottom));

            switch (opts)
            {
                case ToastPositions.LeftBottom:
                    this.Left = Offset;
                    this.Top = WpfWorkingArea.Y - this.Height - Margin.Top - Offset;
                    break;
                case ToastPositions.LeftUp:
                    this.Left = Offset;
                    this.Top = Offset;
                    break;
                case ToastPositions.RightUp:
                    this.Left = WpfWorkingArea.X - this.Width - Margin.Right - Offset;
                    this.Top = Offset;
                    break;
                case ToastPositions.Center:
                    this.Left = (WpfWorkingArea.X - this.Width - Margin.Left - Margin.Right) / 2;
                    this.Top = (WpfWorkingArea.Y - this.Height - Margin.Top - Margin.Bottom) / 2;
                    break;
                default: // ToastPositions.RightBottom
                    this.Left = WpfWorkingArea.X - this.Width - Margin.Right - Offset;
                    this.Top = WpfWorkingArea.Y - this.Height - Margin.Top - Offset;
                    break;
            }
        }

        private double SlideInOffset
        {
            get
            {
                // Negative for the left-side positions, positive otherwise; the value goes to
                // SlideBehavior together with SlideInVertical.
                switch (Position)
                {
                    case ToastPositions.LeftBottom:
                    case ToastPositions.LeftUp:
                        return -80;
                    default:
                        return 80;
                }
            }
        }

        private bool SlideInVertical
        {
            get
            {
                if(Position == ToastPositions.Center)
                {
                    return true;

                }
                return false;
            }
        }


        #region フック処理

        protected override void OnSourceInitialized(EventArgs e)
        {
            // The native handle exists from here on, so the current property values are written to
            // the window styles now; the change callbacks handle later changes.
            this.SetShowSystemMenu(ShowSystemMenu);
            this.SetClickThrough(ClickThrough);

            // WndProcのフック
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle).AddHook(
                    new HwndSourceHook(WndProc));
            base.OnSourceInitialized(e);
        }

        // トーストの表示アニメーションの設定
        private void SetToastAnimation()
        {
            // Runs on every ShowToast call, and each call adds another fade and slide behavior.
            var effects = Interaction.GetBehaviors(this);
            effects.Add(new FadeBehavior());
            effects.Add(new SlideBehavior(this.SlideInOffset, this.SlideInVertical));
        }


        #endregion フック処理

        #region イベントハンドラ

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            // Hovering pauses the countdown; leaving restarts it from the full interval.
            _Timer.Stop();
            base.OnMouseEnter(e);
            return;
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            _Timer.Start();
            return;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // Stopping the timer first keeps a pending tick from replacing Activated with TimeOut.
            _Timer.Stop();
            _Result = ToastResultCodes.Activated;
            base.OnMouseLeftButtonDown(e);
            this.CloseToast();
            return;
        }

        #endregion イベントハンドラ






        #region windowstyle操作

        // Alt+F4 が押された場合の処理
        const int WM_SYSKEYDOWN = 0x0104;
        const int VK_F4 = 0x73;
        /// <summary>
        /// Defaults to true, so Alt+F4 is swallowed unless a caller turns it off.
        /// </summary>
        public static readonly DependencyProperty AltF4CancelProperty =
            DependencyProperty.Register(
                "AltF4Cancel", typeof(bool), typeof(ToastLayeredWindow),
                new PropertyMetadata(true));

        public bool AltF4Cancel
        {
            get { return (bool)this.GetValue(AltF4CancelProperty); }
            set { this.SetValue(AltF4CancelProperty, value); }
        }

        // WndProc
        protected virtual IntPtr WndProc(IntPtr hwnd, int msg,
            IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Marking the message handled keeps it from the default window procedure, which turns
            // Alt+F4 into a close command.
            if (msg == WM_SYSKEYDOWN
                && wParam.ToInt32() == VK_F4 && this.AltF4Cancel)
            {
                handled = true;
            }
            return IntPtr.Zero;
        }


        /// <summary>
        /// Win32 accessors for a window's 32-bit style words, used below in read-modify-write
        /// fashion.
        /// </summary>
        [DllImport("user32", EntryPoint = "GetWindowLong")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32", EntryPoint = "SetWindowLong")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex,
                int dwLong);

        const int GWL_STYLE = -16;
        const int WS_SYSMENU = 0x00080000;

        /// <summary>
        /// Defaults to false, which strips WS_SYSMENU and with it the window's system menu.
        /// </summary>
        public static readonly DependencyProperty ShowSystemMenuProperty =
            DependencyProperty.Register(
                "ShowSystemMenu", typeof(bool), typeof(ToastLayeredWindow),
                new PropertyMetadata(false,
                        new PropertyChangedCallback(ShowSystemMenuPropertyChanged)));

        public bool ShowSystemMenu
        {
            get { return (bool)this.GetValue(ShowSystemMenuProperty); }
            set { this.SetValue(ShowSystemMenuProperty, value); }
        }

        private static void ShowSystemMenuPropertyChanged(
            DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ToastLayeredWindow win = d as ToastLayeredWindow;
            if (win != null)
            {
                win.SetShowSystemMenu((bool)e.NewValue);
            }
        }


        // ShowSystemMenuプロパティによる制御
        protected void SetShowSystemMenu(bool value)
        {
            try
            {
                var helper = new WindowInteropHelper(this);
                // Only the WS_SYSMENU bit changes: setting ORs it in, clearing ANDs with its
                // complement; any exception is caught and ignored.
                int style = GetWindowLong(helper.Handle, GWL_STYLE);
                if (value)
                {
                    style |= WS_SYSMENU;
                }
                else
                {
                    style &= ~WS_SYSMENU;
                }
                SetWindowLong(helper.Handle, GWL_STYLE, style);
            }
            catch (Exception)
            {
            }
        }

        // ClickThroughプロパティによる制御
        const int GWL_EXSTYLE = -20;
        /// <summary>
        /// On a layered window, which AllowsTransparency produces, this extended style lets mouse
        /// input pass to windows below, so hover pausing and click activation stop while
        /// ClickThrough is true.
        /// </summary>
        const int WS_EX_TRANSPARENT = 0x00000020;

        public static readonly DependencyProperty ClickThroughProperty =
            DependencyProperty.Register(
                "ClickThrough", typeof(bool), typeof(ToastLayeredWindow),
                new PropertyMetadata(false,
                        new PropertyChangedCallback(ClickThroughPropertyChanged)));

        public bool ClickThrough
        {
            get { return (bool)this.GetValue(ClickThroughProperty); }
            set { this.SetValue(ClickThroughProperty, value); }
        }

        private static void ClickThroughPropertyChanged(
            DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ToastLayeredWindow win = d as ToastLayeredWindow;
            if (win != null)
            {
                win.SetClickThrough((bool)e.NewValue);
            }
        }

        protected void SetClickThrough(bool value)
        {
            try
            {
                var helper = new WindowInteropHelper(this);
                // Same read-modify-write as SetShowSystemMenu, on the extended style word.
                int style = GetWindowLong(helper.Handle, GWL_EXSTYLE);
                if (value)
                {
                    style |= WS_EX_TRANSPARENT;
                }
                else
                {
                    style &= ~WS_EX_TRANSPARENT;
                }
                SetWindowLong(helper.Handle, GWL_EXSTYLE, style);
            }
            catch
            {
            }
        }

        #endregion windowstyle操作


    }
}
