/*
 * Starts the GUI: after the base startup it makes the program directory current, logs through
 * log4net to a file in the temp folder, applies the saved language unless it is "auto", and opens
 * the main window.
 */
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using NKnxUpdateV4Gui.Properties;
using NKnxUpdateV4Gui.Views;
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;

namespace NKnxUpdateV4Gui
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Environment.CurrentDirectory = AppContext.BaseDirectory;

            // Log in den Temp-Ordner
            FileAppender cAppender = new FileAppender() { File = Path.Combine(Path.GetTempPath(), "KNX-Update-V4.log"), Layout = new PatternLayout("%date %-5level %logger - %message%newline") };
            cAppender.ActivateOptions();
            BasicConfigurator.Configure(cAppender);

            if (Settings.Default.Language != "auto")
            {
                CultureInfo cCulture = CultureInfo.GetCultureInfo(Settings.Default.Language);
                // Setting both the thread defaults and the current thread covers the UI thread now
                // and any thread started later.
                CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = cCulture;
                Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = cCulture;
            }

            new MainWindow().Show();
        }
    }
}
