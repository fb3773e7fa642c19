// A plain stand-in for Windows Forms' MessageBox, which does not exist for .NET on Linux. It has
// only the members the library calls; the message goes to standard error instead of a window.
using System;

namespace System.Windows.Forms
{
    public enum MessageBoxButtons
    {
        OK = 0
    }

    public enum DialogResult
    {
        OK = 1
    }

    public static class MessageBox
    {
        /// <summary>
        /// Writes "caption: text" to standard error and returns OK, as a user who pressed the
        /// only button would.
        /// </summary>
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons)
        {
            Console.Error.WriteLine("{0}: {1}", caption, text);
            return DialogResult.OK;
        }
    }
}
