using System.Windows;
namespace GameModDownloader
{
    /// <summary>
    /// The view model is made here, not in XAML, so that its constructor shows the sign-in dialog
    /// first.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            this.DataContext = new GameInfoViewModel();
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            AddOnList.UnselectAll();
        }
    }
}
