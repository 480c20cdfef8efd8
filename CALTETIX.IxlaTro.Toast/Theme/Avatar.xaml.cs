/*
 * Avatar toast theme that switches between a small and a large background image, depending on how
 * many lines the title and comment are estimated to wrap to. SetWindowSize runs after layout and
 * stores the comment block's rendered width in TextBlockWidth. It then measures the text with its
 * own private TitleLines and CommentLines, which hide the base versions and measure in 17-point
 * faces.
 */
using CALTETIX.IxlaTro.Toast;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CALTETIX.IxlaTro.Toast.Theme
{
    public partial class Avatar : ToastLayeredWindow
    {
        public Avatar()
        {
            InitializeComponent();
        }

        protected override void SetWindowSize()
        {
            base.SetWindowSize();
            TextBlockWidth = ToastComment.ActualWidth;
            int titleLines = TitleLines;
            int commentLines = CommentLines;
            // Example: with TextBlockWidth 200, a 250-wide title counts 2 lines and a 500-wide
            // comment counts ceil(2.5) = 3, so 5 > 4 selects the large image and widens both text
            // blocks to 280. The window height is left unchanged here.
            if (titleLines + commentLines > 4) // コメントが2行まで表示する
            {
                BGImageS.Visibility = Visibility.Hidden;
                BGImageL.Visibility = Visibility.Visible;
                ToastTitle.Width = 280;
                ToastComment.Width = 280;
                ToastComment.MaxHeight = 80;
            }
            else
            {
                BGImageS.Visibility = Visibility.Visible;
                BGImageL.Visibility = Visibility.Hidden;
                ToastComment.MaxHeight = 80;
            }
        }


        // 表示コントローラーを意識した表示コメントに関する再定義 
        private int TitleLines
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(ViewModel.Title)) // あえてViewModel 名指しで記述しています。
                {
                    if (this.TextWidth(ViewModel.Title, new Typeface(new FontFamily("Yu Gothic UI"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal), 17) > TextBlockWidth)
                    {
                        return 2;
                    }
                    return 1;
                }
                return 0;
            }
        }
        private int CommentLines
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(ViewModel.Comment)) // あえてViewModel 名指しで記述しています。
                {
                    return (int)System.Math.Ceiling(this.TextWidth(ViewModel.Comment, new Typeface(new FontFamily("Yu Gothic UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), 17) / TextBlockWidth);
                }
                return 0;
            }
        }
    }
}
