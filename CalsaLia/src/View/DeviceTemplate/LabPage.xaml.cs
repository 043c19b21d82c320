using System.Windows.Controls;

namespace CalsaLia.View.DeviceTemplate
{
    /// <summary>
    /// The lab sub-page of a Utopia (PageType.Lab): conversation view and presenter mode. Its bindings are in the XAML.
    /// </summary>
    public partial class LabPage : UserControl
    {
        #region Constructor

        public LabPage()
        {
            // InitializeComponent loads the XAML and its bindings; nothing else runs at
            // construction.
            InitializeComponent();
        }

        #endregion
    }
}
