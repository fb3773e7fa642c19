/*
 * Implements a PowerShell host for runspaces that have no interactive console. It reports the
 * cultures of the creating thread, a fixed name and version, and one id shared by the whole
 * process. It ignores nested prompts, application notices and exit requests. UI and _UI return the
 * same user-interface object, which is created with the host and receives any window handle passed
 * in.
 */
using System;
using System.Globalization;
using System.Management.Automation.Host;

namespace ImportModule
{
    class PWSHHost : PSHost
    {
        /// <summary>
        /// Captured when the host is constructed, so later culture changes on that thread do not
        /// show through CurrentCulture.
        /// </summary>
        private CultureInfo originalCultureInfo =
            System.Threading.Thread.CurrentThread.CurrentCulture;

        private CultureInfo originalUICultureInfo =
            System.Threading.Thread.CurrentThread.CurrentUICulture;

        /// <summary>
        /// Static, so every host instance in the process reports the same InstanceId.
        /// </summary>
        private static Guid myId = Guid.NewGuid();

        private PWSHHostUserInterface myHostUserInterface = new PWSHHostUserInterface();

        private IntPtr m_HostWindow = (IntPtr) 0;


        public PWSHHost()
            : base()
        {
        }

        /// <summary>
        /// The handle is copied onto the user-interface object as well, so both hold it. The
        /// parameterless constructor leaves both at zero.
        /// </summary>
        public PWSHHost(IntPtr HostWindow)
            :base()
        {
            m_HostWindow = HostWindow;
            myHostUserInterface.m_HostWindow = HostWindow;
        }

        public override System.Globalization.CultureInfo CurrentCulture
        {
            get
            {
                return this.originalCultureInfo;
            }
        }

        public override System.Globalization.CultureInfo CurrentUICulture
        {
            get
            {
                return this.originalUICultureInfo;
            }
        }

        /// <summary>
        /// Nested prompts are not supported. The call returns at once and the caller's pipeline
        /// goes on.
        /// </summary>
        public override void EnterNestedPrompt()
        {
        }

        public override void ExitNestedPrompt()
        {
        }

        public override Guid InstanceId
        {
            get
            {
                return PWSHHost.myId;
            }
        }

        public override string Name
        {
            get
            {
                return "PrimalScriptHostImplementation";
            }
        }

        public override void NotifyBeginApplication()
        {
        }

        public override void NotifyEndApplication()
        {
        }

        /// <summary>
        /// The exit code is dropped, so a script that calls exit never ends the hosting process.
        /// </summary>
        public override void SetShouldExit(int exitCode)
        {
        }

        public override PSHostUserInterface UI
        {
            get
            {
                return this.myHostUserInterface;
            }
        }
        /// <summary>
        /// Returns the same object as UI, typed as PWSHHostUserInterface so that its own members
        /// can be reached without a cast.
        /// </summary>
        public PWSHHostUserInterface _UI
        {
            get
            {
                return this.myHostUserInterface;
            }
        }

        public override Version Version
        {
            get
            {
                // This value is fixed and does not follow the PowerShell engine actually loaded.
                return new Version(3, 0, 0, 0);
            }
        }

        public void CleanProgressDialogs()
        {
            this.myHostUserInterface.CleanProgressDialogs();
        }
    }
}
