using System.Reflection;
using System.Windows;

namespace CalsaLia
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public static string AppVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
    }
}
