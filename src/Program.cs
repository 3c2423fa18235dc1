/*
 * Starts WPF with the setup window as main window; closing that window ends Run and returns its
 * exit code.
 */
using System;
using System.Windows;

namespace SkidHubSetup
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            var window = new SetupWindow(args);
            app.MainWindow = window;
            window.Show();
            return app.Run();
        }
    }
}
