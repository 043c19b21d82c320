using System.Windows.Controls;


namespace CalsaLia.View
{
    /// <summary>
    /// Interaction logic for DeviceUpgrade.xaml
    /// </summary>
    public partial class DeviceUpgrade : UserControl
    {
        public DeviceUpgrade()
        {
            // InitializeComponent loads the XAML layout; named elements exist only after it.
            InitializeComponent();
        }
    }
}
