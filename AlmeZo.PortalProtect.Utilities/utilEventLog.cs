/*
 * Writes entries to the Windows event log through Advapi32 calls. The constructor registers an
 * event source and keeps its handle, WriteEventLog picks an event type from the top four bits of
 * the event ID and reports one string with it, and Dispose deregisters the handle. The finalizer
 * calls Dispose when a caller did not. When registration fails the handle stays zero, so writes
 * are skipped and a failure goes to utilDebug instead.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

namespace AlmeZo.PortalProtect.Utilities
{
    // utilEventLog
    public class utilEventLog : IDisposable
    {
        #region member function
        // Event log IDs
        public const uint EVTID_SMEX_SERVICE_NOT_STARTED = 0xCFFF3003;
        /// <summary>
        /// The top four bits of each ID choose the event type in WriteEventLog: 0xC gives error,
        /// 0x8 gives warning.
        /// </summary>
        public const uint EVTID_TRANSPORT_HOOK_IPC_TO_SMEX_FAIL = 0xCFFF3002;
        public const uint EVTID_TRANSPORT_HOOK_LOAD_FAIL = 0xCFFF3001;
        public const uint EVTID_CANNOT_CREATE_TRANSPORT_HOOK_MUTEX = 0xCFFF3004;
        public const uint EVTID_CANNOT_CREATE_TRANSPORT_AGENT_OBJ = 0xCFFF3005;
        public const uint EVTID_TRANSPORT_HOOK_DISABLED = 0x8FFF3006;

        // utilEventLog
        //  Constructor
        public utilEventLog(string sEventSrcName)
        {
            m_hEvtSrcHandle = utilUnmangedEventLog.RegisterEventSource(null, sEventSrcName);
            // A zero handle means registration failed; WriteEventLog and Dispose test for it
            // before using the handle.
            if (m_hEvtSrcHandle == IntPtr.Zero)
                utilDebug.LogOpFail("Cannot register event source", "utilEventLog::utilEventLog()");
        }

        // ~utilEventLog
        //  Destructor
        ~utilEventLog()
        {
            // Reaching this line means Dispose was never called, because Dispose suppresses
            // finalization.
            utilDebug.LogMsg("Finalized of utilEventLog called because Dispose not called", "~utilEventLog");
            Dispose();
        }

        // Dispose
        //  Public implementation of IDispose
        public void Dispose()
        {
            if (!m_bIsDisposed)
            {
                if (m_hEvtSrcHandle != IntPtr.Zero)
                    utilUnmangedEventLog.DeregisterEventSource(m_hEvtSrcHandle);

                // The flag is set even when registration had failed, so a second Dispose, from a
                // caller or the finalizer, does nothing.
                m_bIsDisposed = true;
                System.GC.SuppressFinalize(this);
            }
        }

        // WriteEventLog
        //  Write event log via Win32 API
        // eventID: event log ID
        // sMessage: extra parameter for the event, normally use event source name
        public void WriteEventLog(uint eventID, string sMessage)
        {
            if (m_hEvtSrcHandle != IntPtr.Zero)
            {
                // ReportEvent takes an array of insertion strings; here it always holds exactly
                // one.
                string[] messageArray = { sMessage };
                // Information is the fallback for any severity bits other than 0x8 and 0xC.
                ushort eventType = utilUnmangedEventLog.EVENTLOG_INFORMATION_TYPE;

                // Example: 0xCFFF3003 & 0xF0000000 = 0xC0000000, giving error; 0x8FFF3006 gives
                // 0x80000000, a warning.
                uint severityCode = eventID & utilUnmangedEventLog.EV_SEVERITY_CODE_MASK;
                switch (severityCode)
                {
                    case 0x80000000:
                        {
                            eventType = utilUnmangedEventLog.EVENTLOG_WARNING_TYPE; // 0x2 Warning
                            break;
                        }

                    case 0xC0000000:
                        {
                            eventType = utilUnmangedEventLog.EVENTLOG_ERROR_TYPE; // 0x1 Error
                            break;
                        }
                }

                // Category, user SID and raw data are all left empty, and the returned success
                // flag is not checked.
                utilUnmangedEventLog.ReportEvent(m_hEvtSrcHandle, eventType, 0, eventID, UIntPtr.Zero, (ushort)messageArray.Length, 0, messageArray, UIntPtr.Zero);
            }
            else
                utilDebug.LogOpFail("WriteEventLog", "utilEventLog::WriteEventLog()");
        }

        #region unmanaged event log functions

        // utilUnmangedEventLog
        //  Declaration of Win32 API functions
        internal class utilUnmangedEventLog
        {
            internal const ushort EVENTLOG_SUCCESS = 0x0000;
            internal const ushort EVENTLOG_ERROR_TYPE = 0x0001;
            internal const ushort EVENTLOG_WARNING_TYPE = 0x0002;
            internal const ushort EVENTLOG_INFORMATION_TYPE = 0x0004;
            internal const ushort EVENTLOG_AUDIT_SUCCESS = 0x0008;
            internal const ushort EVENTLOG_AUDIT_FAILURE = 0x0010;
            /// <summary>
            /// Keeps only the top four bits of an event ID, which WriteEventLog treats as its
            /// severity.
            /// </summary>
            internal const uint EV_SEVERITY_CODE_MASK = 0xF0000000;

            // Win32 API : Advapi32.dll

            [DllImport("Advapi32", SetLastError = true, EntryPoint = "RegisterEventSource")]
            [SuppressUnmanagedCodeSecurity]
            public static extern IntPtr RegisterEventSource(string lpUNCServerName, string lpSourceName);

            [DllImport("Advapi32", SetLastError = true, EntryPoint = "DeregisterEventSource")]
            [SuppressUnmanagedCodeSecurity]
            public static extern bool DeregisterEventSource(IntPtr hEventLog);

            [DllImport("Advapi32", SetLastError = true, EntryPoint = "ReportEvent")]
            [SuppressUnmanagedCodeSecurity]
            public static extern bool ReportEvent(IntPtr hEventLog, ushort wType, ushort wCategory, uint dwEventID, UIntPtr lpUserSid, ushort wNumStrings, uint dwDataSize, string[] strings, UIntPtr lpRawData);
        }
        #endregion
        #endregion

        #region member variable
        private bool m_bIsDisposed;
        /// <summary>
        /// Handle from RegisterEventSource; zero when registration failed.
        /// </summary>
        private IntPtr m_hEvtSrcHandle;
        #endregion
    }
}
