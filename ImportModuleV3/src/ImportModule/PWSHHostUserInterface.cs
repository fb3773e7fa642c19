/*
 * A host user interface that sends every line PowerShell writes to a native window through
 * SendMessage instead of a console. Each write picks one of two message ids according to
 * UseDebugConsole, passes a stream number in wParam and the text in lParam, and adds a text prefix
 * to debug, error, verbose and warning lines. Prompts, credential requests and reads return empty
 * or default values at once, so scripts never wait for input. Writes go to the handle in
 * m_HostWindow, which starts as zero.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Security;
using System.Globalization;
using System.Management.Automation.Host;
using System.Management.Automation;
using System.Runtime.InteropServices;


namespace ImportModule
{
    class PWSHHostUserInterface : PSHostUserInterface
    {

        /// <summary>
        /// CharSet.Unicode marshals lParam as a pointer to a UTF-16 copy of the string that lives
        /// only for the call. SendMessage does not return until the window has handled the message,
        /// so each write blocks on the host window.
        /// </summary>
        [DllImport("User32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, string lParam);


        /// <summary>
        /// Message ids handled by the host window; these numbers have to match what the receiver
        /// expects.
        /// </summary>
        private const uint WMU_WRITELINE            = 2032;
        private const uint WMU_JUMPTODEBUGLINE      = 2041;
        private const uint WMU_SETBREAKSTATE        = 2042;
        private const uint WMU_CONSOLEOUTPUT        = 2056;

        /// <summary>
        /// The stream number sent in wParam with each line of output.
        /// </summary>
        private enum Stream : uint
        {
            Error = 2,
            Output = 4,
            Debug = 5
        }


        /// <summary>
        /// The target of every SendMessage call in this class; it is zero until the owner sets it.
        /// </summary>
        public IntPtr               m_HostWindow = (System.IntPtr)0;

        private PWSHRawUserInterface    myRawUi = new PWSHRawUserInterface();

        /// <summary>
        /// When true, every write method sends WMU_CONSOLEOUTPUT instead of WMU_WRITELINE.
        /// </summary>
        public bool UseDebugConsole = false;


        public bool ReturnDefaultChoice = false;

        public bool SuppressDialogs = false;


        /// <summary>
        /// Returns no field values, so callers see every requested field as unanswered.
        /// </summary>
        public override Dictionary<string, PSObject> Prompt(string caption, string message, Collection<FieldDescription> descriptions)
        {
            return new Dictionary<string, PSObject>();
        }
        /// <summary>
        /// Answers at once with the caller's default index, without showing the choices.
        /// </summary>
        public override int PromptForChoice(string caption, string message, Collection<ChoiceDescription> choices, int defaultChoice)
        {
            return defaultChoice;
        }

        /// <summary>
        /// Both overloads return a credential with an empty user name and an empty password instead
        /// of asking.
        /// </summary>
        public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName)
        {
            SecureString secString = new SecureString();

            return new PSCredential("", secString);
        }
        public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName,
                                                  PSCredentialTypes allowedCredentialTypes, PSCredentialUIOptions options)
        {
            SecureString secString = new SecureString();

            return new PSCredential("", secString);
        }

        public override PSHostRawUserInterface RawUI
        {
            get { return myRawUi; }
        }
        /// <summary>
        /// Returns an empty string at once, so reads from script never block.
        /// </summary>
        public override string ReadLine()
        {
            return "";
        }
        public override System.Security.SecureString ReadLineAsSecureString() { return new System.Security.SecureString(); }
        public override void Write(string value)
        {
            if (UseDebugConsole)
            {
                SendMessage(m_HostWindow, WMU_CONSOLEOUTPUT, (IntPtr) Stream.Output, value);
            }
            else
            {
                SendMessage(m_HostWindow, WMU_WRITELINE, (IntPtr)(Stream.Output), value);
            }
        }
        /// <summary>
        /// Colors are ignored; the text goes out exactly as in Write(string).
        /// </summary>
        public override void Write(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value)
        {
            if (UseDebugConsole)
            {
                SendMessage(m_HostWindow, WMU_CONSOLEOUTPUT, (IntPtr) Stream.Output, value);
            }
            else
            {
                SendMessage(m_HostWindow, WMU_WRITELINE, (IntPtr)(Stream.Output), value);
            }
        }

        /// <summary>
        /// Debug lines carry the Debug stream number and a DEBUG: prefix formatted with the current
        /// culture.
        /// </summary>
        public override void WriteDebugLine(string message)
        {
            if (UseDebugConsole)
            {
                SendMessage(m_HostWindow, WMU_CONSOLEOUTPUT, (IntPtr) Stream.Debug, string.Format(System.Globalization.CultureInfo.CurrentCulture, "DEBUG: {0}", new object[] { message }));
            }
            else
            {
                SendMessage(m_HostWindow, WMU_WRITELINE, (IntPtr) Stream.Debug, string.Format(System.Globalization.CultureInfo.CurrentCulture, "DEBUG: {0}", new object[] { message }));
            }
        }

        public override void WriteErrorLine(string value)
        {
            if (UseDebugConsole)
            {
                SendMessage(m_HostWindow, WMU_CONSOLEOUTPUT, (System.IntPtr) Stream.Error, string.Format(System.Globalization.CultureInfo.CurrentCulture, "ERROR: {0}", new object[] { value }));
            }
            else
            {
                SendMessage(m_HostWindow, WMU_WRITELINE, (IntPtr) Stream.Error, string.Format(System.Globalization.CultureInfo.CurrentCulture, "ERROR: {0}", new object[] { value }));
            }
        }

        /// <summary>
        /// The WriteLine overloads send the Error stream number with no prefix, and this overload
        /// sends an empty string.
        /// </summary>
        public override void WriteLine()
        {
            if (UseDebugConsole)
            {
                SendMessage(m_HostWindow, WMU_CONSOLEOUTPUT, (System.IntPtr) Stream.Error, "");
            }
            else
            {
                SendMessage(m_HostWindow, WMU_WRITELINE, (System.IntPtr) Stream.Error, "");
            }
        }

        public override void WriteLine(string value)
        {
            if (UseDebugConsole)
            {
                SendMessage(m_HostWindow, WMU_CONSOLEOUTPUT, (System.IntPtr) Stream.Error, value);
            }
            else
            {
                SendMessage(m_HostWindow, WMU_WRITELINE, (System.IntPtr) Stream.Error, value);
            }
        }

        public override void WriteLine(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value)
        {
            if (UseDebugConsole)
            {
                SendMessage(m_HostWindow, WMU_CONSOLEOUTPUT, (System.IntPtr) Stream.Error, value);
            }
            else
            {
                SendMessage(m_HostWindow, WMU_WRITELINE, (System.IntPtr) Stream.Error, value);
            }
        }



        public void CleanProgressDialogs()
        {
        }

        public override void WriteProgress(long sourceId, ProgressRecord record)
        {
            if (SuppressDialogs == true) { return; }
        }

        /// <summary>
        /// Verbose and warning lines both use the Error stream number and differ only in their
        /// prefix.
        /// </summary>
        public override void WriteVerboseLine(string message)
        {
            if (UseDebugConsole)
            {
                SendMessage(m_HostWindow, WMU_CONSOLEOUTPUT, (IntPtr) Stream.Error, string.Format(System.Globalization.CultureInfo.CurrentCulture, "VERBOSE: {0}", new object[] { message }));
            }
            else
            {
                SendMessage(m_HostWindow, WMU_WRITELINE, (IntPtr) Stream.Error, string.Format(System.Globalization.CultureInfo.CurrentCulture, "VERBOSE: {0}", new object[] { message }));
            }
        }

        public override void WriteWarningLine(string message)
        {
            if (UseDebugConsole)
            {
                SendMessage(m_HostWindow, WMU_CONSOLEOUTPUT, (IntPtr)(Stream.Error), string.Format(System.Globalization.CultureInfo.CurrentCulture, "WARNING: {0}", new object[] { message }));
            }
            else
            {
                SendMessage(m_HostWindow, WMU_WRITELINE, (IntPtr)(Stream.Error), string.Format(System.Globalization.CultureInfo.CurrentCulture, "WARNING: {0}", new object[] { message }));
            }
        }
    }
}
