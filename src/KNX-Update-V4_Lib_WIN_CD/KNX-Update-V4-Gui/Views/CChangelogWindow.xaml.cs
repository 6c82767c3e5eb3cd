/*
 * Shows CHANGELOG.txt from the program directory; if the file is missing, the constructor throws.
 */
using System;
using System.IO;
using System.Windows;

namespace NKnxUpdateV4Gui.Views
{
    public partial class CChangelogWindow : Window
    {
        public CChangelogWindow()
        {
            InitializeComponent();
            cText.Text = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "CHANGELOG.txt"));
        }
    }
}
