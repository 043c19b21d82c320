using System.Windows.Controls;


namespace CalsaLia.View
{
    /// <summary>
    /// Interaction logic for DeviceIndication.xaml
    /// </summary>
    public partial class DeviceIndication : UserControl
    {                        
        public DeviceIndication()
        {
            // InitializeComponent loads the XAML layout; named elements exist only after it.
            InitializeComponent();
        }
    }
}
