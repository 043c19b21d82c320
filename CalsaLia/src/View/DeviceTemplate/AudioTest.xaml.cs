/*
 * Builds the audio test control and widens its start test button to 108 when the resource culture
 * is French or Polish.
 */
using System.Windows;
using System.Windows.Controls;

namespace CalsaLia.View.DeviceTemplate
{
    /// <summary>
    /// Interaction logic for AudioTest.xaml
    /// </summary>
    public partial class AudioTest : UserControl
    {
        public AudioTest()
        {
            InitializeComponent();
            // A null Culture skips the check, so the width from the XAML stays.
            if(Properties.Resources.Culture != null)
            {
                if ((Properties.Resources.Culture.Name == "fr") || (Properties.Resources.Culture.Name == "pl"))
                {
                    startTestBtn.Width = 108;
                }
            }
        }
    }
}
