/*
 * Treasure toast theme that follows the same line-count rule as the other themes but with taller
 * windows. It uses 180 with the large background when title and comment exceed four lines
 * together, and 140 with the small one otherwise.
 */
using CALTETIX.IxlaTro.Toast;
using System.Windows;
using System.Windows.Controls;

namespace CALTETIX.IxlaTro.Toast.Theme
{
    public partial class Treasure : ToastLayeredWindow
    {
        public Treasure()
        {
            InitializeComponent();
        }

        protected override void SetWindowSize()
        {
            base.SetWindowSize();

            TextBlockWidth = ToastComment.ActualWidth;
            int titleLines = TitleLines;
            int commentLines = CommentLines;
            if (titleLines + commentLines > 4) // コメントが2行まで表示する
            {
                BGImageS.Visibility = Visibility.Hidden;
                BGImageL.Visibility = Visibility.Visible;
                this.Height = 180;
                ToastComment.MaxHeight = 80;
            }
            else
            {
                BGImageS.Visibility = Visibility.Visible;
                BGImageL.Visibility = Visibility.Hidden;
                this.Height = 140;
                // A two-line title lowers the comment's height cap from 68 to 48.
                ToastComment.MaxHeight = (titleLines <= 1) ? 68 : 48; // タイトルが2行なら、コメントは最大2行にする
            }
        }
    }
}
