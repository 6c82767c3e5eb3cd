/*
 * Dialog whose OK handler sets DialogResult to true, which also closes it.
 */
using System.Windows;

namespace NKnxUpdateV4Gui.Views
{
    public partial class ManualUpdateDialog : Window
    {
        public ManualUpdateDialog()
        {
            InitializeComponent();
        }

        private void vfnOk(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
