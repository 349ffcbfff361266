using System.Windows;
namespace GameModDownloader
{
    public partial class App : Application
    {
    }
}
