/*
 * Holds the name and password entered at login, which LoadGameList sends as network credentials on
 * each request.
 */
namespace GameModDownloader.Model
{
    public class UserInfo
    {
        private string userName;
        public string UserName
        {
            get { return userName; }
            set { userName = value; }
        }
        private string password;
        public string Password
        {
            get { return password; }
            set { password = value; }
        }
    }
}
