/*
 * Plain window; its content comes from XAML loaded by InitializeComponent.
 */
using System.Windows;

namespace NKnxUpdateV4Gui.Views
{
    public partial class DeviceInfoWindow : Window
    {
        public DeviceInfoWindow()
        {
            InitializeComponent();
        }
    }
}
