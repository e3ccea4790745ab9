/*
 * A loading screen that paints the main window's border black when built. getInstance returns a
 * new instance on each call.
 */
namespace SelnoLia.Welcome
{
    using System.Windows;
    using System.Windows.Controls;

    public partial class LoadingWindow : UserControl
    {
        public LoadingWindow()
        {
            InitializeComponent();
            MainWindow.form.border.Background = MainWindow.form.brushBlack;
        }

        public static LoadingWindow getInstance()
        {
            return new LoadingWindow();
        }
    }
}
