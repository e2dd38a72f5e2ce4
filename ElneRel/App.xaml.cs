/*
 * Runs the WPF application only in the first running instance and keeps the activation link in a
 * static field. The link comes from the first startup argument or from a later launch's arguments
 * passed to SignalExternalCommandLineArgs, which also raises ActivationUriChanged. Unhandled
 * dispatcher errors are logged beside the executable, shown in a message box, and end the
 * application.
 */
using GalaSoft.MvvmLight.Threading;
using Microsoft.Shell;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;

namespace ElneRel
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application, ISingleInstanceApp
    {
        #region Constructor
        /// <summary>
        /// Runs before Main's body on the same STA thread, so DispatcherHelper captures that
        /// thread's dispatcher before any window exists.
        /// </summary>
        static App()
        {
            DispatcherHelper.Initialize();
        }

        #endregion Constructor
        #region Public properties

        /// <summary>
        /// Raised with a null sender and empty args; handlers read the new value from
        /// ActivationUri.
        /// </summary>
        public event EventHandler ActivationUriChanged;

        public static string ActivationUri = string.Empty;
        private const string Unique = "ElneRel_8b1213dedf9b2ba62e32cab2caf2653c4bd575c1394cd0644d3973fc0f14725e";
        private const string ErrorLogFilename = "Errors.log";

        #endregion Public properties

        [STAThread]
        public static void Main()
        {
            try
            {
                // check if an other instance of this program is already running
                if (SingleInstance<App>.InitializeAsFirstInstance(Unique))
                {
                    // Only the first instance builds the App; Run blocks until shutdown, so
                    // Cleanup runs once the application has exited.
                    var application = new App();
                    application.InitializeComponent();
                    application.Run();

                    SingleInstance<App>.Cleanup();
                }
            }
            catch (Exception)
            {
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // call base functionality
            base.OnStartup(e);

            // See if any arguments were passed.
            if (e.Args.Length > 0)
                ActivationUri = e.Args[0];
        }

        private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // The log sits in the running assembly's folder, and each error appends one entry
            // stamped with the local time in general format, followed by the stack trace.
            var errorLog = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), ErrorLogFilename);
            File.AppendAllLines(errorLog, new[]
            {
                $"{DateTime.Now.ToString("G")}: {e.Exception.Message}{Environment.NewLine}Stack trace: {e.Exception.StackTrace}"
            });
            MessageBox.Show(Application.Current.MainWindow,
                $"An error occurred. Please, provide Braberel support with error log located at \"{errorLog}\"", "Braberel",
                MessageBoxButton.OK, MessageBoxImage.Error);
            Application.Current.Shutdown();
        }

        #region ISingleInstanceApp Members

        public bool SignalExternalCommandLineArgs(IList<string> args)
        {
            // handle command line arguments of second instance
            if (args.Count > 1)
            {
                // Index 1 is read here while OnStartup reads e.Args[0], so index 0 of this list is
                // never taken as the link.
                ActivationUri = args[1];
                var app = (App)Current;
                app.ActivationUriChanged?.Invoke(null, EventArgs.Empty);
            }


            return true;
        }

        #endregion

    }
}
