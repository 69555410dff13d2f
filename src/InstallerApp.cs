/*
 * Runs a WPF application on an STA thread, showing MainWindow until the application shuts down.
 */
using System;
using System.Windows;

namespace BelveDor {
    public class InstallerApp : Application {
        [STAThread]
        public static void Main() {
            var app = new InstallerApp();
            app.Run(new MainWindow());
        }
    }
}
