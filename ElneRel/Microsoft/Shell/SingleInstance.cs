/*
 * Lets only the first instance of the application run. The first instance owns a named mutex and
 * listens on a named pipe; a later instance sends its command line (program path first) through
 * the pipe and ends, and the first instance hands those arguments to SignalExternalCommandLineArgs
 * on its dispatcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Windows;

namespace Microsoft.Shell
{
    public interface ISingleInstanceApp
    {
        bool SignalExternalCommandLineArgs(IList<string> args);
    }

    /// <summary>
    /// Window message identifiers, as NativeMethods.MessageHandler receives them.
    /// </summary>
    internal enum WM
    {
        NULL = 0x0000
    }

    public static class SingleInstance<TApplication> where TApplication : Application, ISingleInstanceApp
    {
        private const int ConnectTimeout = 5000;

        private static Mutex singleInstanceMutex;

        /// <summary>
        /// True in the first instance; a later instance signals the first one and gets false.
        /// </summary>
        public static bool InitializeAsFirstInstance(string uniqueName)
        {
            var channelName = uniqueName + Environment.UserName;
            singleInstanceMutex = new Mutex(true, channelName, out var firstInstance);

            if (firstInstance)
            {
                new Thread(() => Listen(channelName)) { IsBackground = true }.Start();
            }
            else
            {
                SignalFirstInstance(channelName, Environment.GetCommandLineArgs());
            }

            return firstInstance;
        }

        public static void Cleanup()
        {
            singleInstanceMutex?.Close();
            singleInstanceMutex = null;
        }

        private static void Listen(string channelName)
        {
            while (true)
            {
                var args = new List<string>();
                using (var pipe = new NamedPipeServerStream(channelName, PipeDirection.In))
                {
                    pipe.WaitForConnection();
                    using (var reader = new StreamReader(pipe))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            args.Add(line);
                        }
                    }
                }

                Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    ((TApplication)Application.Current).SignalExternalCommandLineArgs(args)));
            }
        }

        private static void SignalFirstInstance(string channelName, IList<string> args)
        {
            using (var pipe = new NamedPipeClientStream(".", channelName, PipeDirection.Out))
            {
                pipe.Connect(ConnectTimeout);
                using (var writer = new StreamWriter(pipe))
                {
                    foreach (var arg in args)
                    {
                        writer.WriteLine(arg);
                    }
                }
            }
        }
    }
}
