/*
 * Wraps shell32 and kernel32 calls through P/Invoke so a raw command-line string can be split into
 * separate arguments by Windows itself, and declares the delegate shape for a window message hook.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows;
using System.Windows.Interop;

namespace Microsoft.Shell
{
    [SuppressUnmanagedCodeSecurity]
    internal static class NativeMethods
    {
        [DllImport("shell32.dll", EntryPoint = "CommandLineToArgvW", CharSet = CharSet.Unicode)]
        private static extern IntPtr _CommandLineToArgvW(
            [MarshalAs(UnmanagedType.LPWStr)] string cmdLine,
            out int numArgs);

        [DllImport("kernel32.dll", EntryPoint = "LocalFree", SetLastError = true)]
        private static extern IntPtr _LocalFree(IntPtr hMem);

        /// <summary>
        /// Converts a command line to a string array similar to the standard C main() 
        /// function.
        /// </summary>
        /// <param name="cmdLine">The string that contains the full command line.</param>
        /// <returns>An array of strings that represent individual command-line arguments.</returns>
        public static string[] CommandLineToArgvW(string cmdLine)
        {
            // Starts at IntPtr.Zero so the finally block has a defined value to pass to LocalFree
            // even if the split call never returns.
            var argv = IntPtr.Zero;
            try
            {
                var numArgs = 0;

                argv = _CommandLineToArgvW(cmdLine, out numArgs);
                if (argv == IntPtr.Zero)
                {
                    throw new Win32Exception();
                }
                var result = new string[numArgs];

                for (var i = 0; i < numArgs; i++)
                {
                    // argv points to an array of string pointers, so entry i sits i pointer-sizes
                    // in, 4 or 8 bytes each depending on the process.
                    var currArg = Marshal.ReadIntPtr(argv, i * Marshal.SizeOf(typeof(IntPtr)));
                    result[i] = Marshal.PtrToStringUni(currArg);
                }

                return result;
            }
            finally
            {
                // The block from CommandLineToArgvW is freed after every string has been copied
                // into managed memory, on success or on exception.
                _LocalFree(argv);
            }
        }

        /// <summary>
        /// handled is an out flag the handler sets to report that it processed the message.
        /// </summary>
        public delegate IntPtr MessageHandler(WM uMsg, IntPtr wParam, IntPtr lParam, out bool handled);
    }
}
