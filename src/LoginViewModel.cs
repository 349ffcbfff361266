/*
 * Carries the sign-in dialog's result to the code that shows it: the Login button's handler stores
 * the entered name and password in CurrentUser and then sets DialogResult to true. Both setters
 * raise PropertyChanged only when the new value differs from the stored one.
 */
using GalaSoft.MvvmLight;
using GameModDownloader.Model;
namespace GameModDownloader
{
    /// <summary>
    /// Holds the sign-in dialog's outcome; DialogResult stays false unless the Login button is
    /// pressed.
    /// </summary>
    public class LoginViewModel : ViewModelBase
    {
        private UserInfo currentUser;
        private bool? dialogResult = false;
        public UserInfo CurrentUser
        {
            get { return currentUser; }
            set
            {
                if (value != currentUser)
                {
                    currentUser = value;
                    this.RaisePropertyChanged("CurrentUser");
                }
            }
        }
        public bool? DialogResult
        {
            get { return dialogResult; }
            set
            {
                if (value != dialogResult)
                {
                    dialogResult = value;
                    this.RaisePropertyChanged("DialogResult");
                }
            }
        }
    }
}
