/*
 * Creates the main view model, routes the window's Closing event to it, and on request makes the
 * typed IP interface the selected one.
 */
using NKnxUpdateV4Gui.ViewModels;
using System.Windows;

namespace NKnxUpdateV4Gui.Views
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            MainWindowViewModel cViewModel = new MainWindowViewModel();
            // Set before InitializeComponent, so bindings resolve against the view model right
            // away.
            DataContext = cViewModel;
            Closing += cViewModel.OnWindowClosing;
            InitializeComponent();
        }

        // Das eingegebene IP-Interface wird die gewählte Schnittstelle
        private void vfnUseManualInterface(object sender, RoutedEventArgs e)
        {
            MainWindowViewModel cViewModel = (MainWindowViewModel)DataContext;
            cViewModel.mInterface = cViewModel.mManualInterface;
        }
    }
}
