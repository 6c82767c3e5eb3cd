/*
 * Window defined by its XAML alone; the code only loads it.
 */
using System.Windows;

namespace NKnxUpdateV4Gui.Views
{
    public partial class CInfoWindow : Window
    {
        public CInfoWindow()
        {
            InitializeComponent();
        }
    }
}
