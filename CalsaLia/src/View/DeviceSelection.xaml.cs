using System.Windows.Controls;


namespace CalsaLia.View
{
    /// <summary>
    /// Interaction logic for DeviceSelection.xaml
    /// </summary>
    public partial class DeviceSelection : UserControl
    {
        public DeviceSelection()
        {

            // InitializeComponent loads the XAML layout; named elements exist only after it.
            InitializeComponent();

        }
    }
}
