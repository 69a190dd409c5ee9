/*
 * Checks the command-line arguments at startup and sets the static IsDevMode flag if any argument
 * equals --dev, ignoring case; MainWindow reads the flag when it is constructed.
 */
using System;
using System.Windows;

namespace OutputBooksManager
{
    public partial class App : Application
    {
        public static bool IsDevMode { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            foreach (var arg in e.Args)
            {
                if (arg.Equals("--dev", StringComparison.OrdinalIgnoreCase))
                {
                    IsDevMode = true;
                    break;
                }
            }
        }
    }
}
