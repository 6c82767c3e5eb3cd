/*
 * Modal password prompt: OK sets DialogResult true and closes it, after which Password returns the
 * entered text.
 */
using System;
using System.Windows;

namespace WpfSample.UI
{
    public partial class PasswordDialog : Window
    {
        public PasswordDialog()
        {
            InitializeComponent();
        }

        public String Password
        {
            get => cPassword.Password;
        }

        private void vfnOk(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
