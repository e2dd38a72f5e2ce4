/*
 * Lets a WPF window own WinForms dialogs and message boxes through its window handle.
 */
using System;
using System.Windows;
using System.Windows.Interop;

namespace ElneRel.Common
{
    public class WindowWrapper : System.Windows.Forms.IWin32Window
    {
        public WindowWrapper(Window window)
        {
            Handle = new WindowInteropHelper(window).Handle;
        }

        public IntPtr Handle { get; private set; }
    }
}
