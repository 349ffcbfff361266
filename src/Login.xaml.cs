using System.Windows;
using GameModDownloader.Model;
namespace GameModDownloader
{
    /// <summary>
    /// The sign-in dialog; its DataContext is the LoginViewModel that ShowLogin reads.
    /// </summary>
    public partial class Login : Window
    {
        public Login()
        {
            InitializeComponent();
        }

        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            LoginViewModel loginViewModel = (LoginViewModel)this.DataContext;
            loginViewModel.CurrentUser = new UserInfo { UserName = UserNameBox.Text, Password = PasswordBox.Password };
            loginViewModel.DialogResult = true;
            this.Close();
        }
    }
}
