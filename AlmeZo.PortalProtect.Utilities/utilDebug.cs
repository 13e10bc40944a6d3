using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security;

namespace AlmeZo.PortalProtect.Utilities
{
    /// <summary>
    ///  debug helper class
    /// </summary>
    public class utilDebug
    {
        #region member variable
        /// <summary>
        /// Category codes passed straight to the native DebugLogEx; values must match what
        /// utilDebug.dll expects, so do not renumber them.
        /// </summary>
        private const int MSG = 0x00000102;
        private const int FUNC_CALL_IN = 0x00000110;
        private const int FUNC_CALL_OUT = 0x00000111;
        private const int EXCEPTION = 0x00001001;
        private const int OP_FAIL = 0x00001003;
        #endregion

        #region import function

        // utilDebug.DLL
        [DllImport("utilDebug.dll", CharSet = CharSet.Unicode, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl, EntryPoint = "DebugLogEx")]
        [SuppressUnmanagedCodeSecurity]
        private static extern void DebugLogEx(int iCategory, string szFilename, int iLine, string sMsg);

        #endregion

        #region function
        /// <summary>
        ///  write debug message
        /// </summary>
        /// <param name="sLog"></param>
        /// <param name="sLoc"></param>
        public static void LogMsg(string sLog, string sLoc)
        {
            // Each public method only picks the category; all output goes through Write.
            Write(MSG, sLog, sLoc);
        }

        /// <summary>
        ///  write debug message
        /// </summary>
        /// <param name="sLog"></param>
        /// <param name="sLoc"></param>
        public static void LogFuncCallIn(string sLog, string sLoc)
        {
            Write(FUNC_CALL_IN, sLog, sLoc);
        }

        /// <summary>
        ///  write debug message
        /// </summary>
        /// <param name="sLog"></param>
        /// <param name="sLoc"></param>
        public static void LogFuncCallOut(string sLog, string sLoc)
        {
            Write(FUNC_CALL_OUT, sLog, sLoc);
        }

        /// <summary>
        ///  write debug message
        /// </summary>
        /// <param name="sLog"></param>
        /// <param name="sLoc"></param>
        public static void LogOpFail(string sLog, string sLoc)
        {
            Write(OP_FAIL, sLog, sLoc);
        }

        /// <summary>
        /// For exceptions that are handled and swallowed; the text always says "caught and ignored"
        /// whatever the caller did next.
        /// </summary>
        public static void LogException(Exception ex, string sLoc)
        {
            // Only Message and StackTrace are logged; InnerException details are not included. A
            // null ex throws here before anything is written.
            string sLog = String.Format("Exception caught and ignored: {0}, StackTrace: {1}", ex.Message, ex.StackTrace);
            Write(EXCEPTION, sLog, sLoc);
        }

        /// <summary>
        ///  write debug message
        /// </summary>
        /// <param name="iCategory"></param>
        /// <param name="sLog"></param>
        /// <param name="sLoc"></param>
        private static void Write(int iCategory, string sLog, string sLoc)
        {
            // The location string goes in the native filename argument and the line is always
            // passed as 0, so traces show sLoc in place of a real file and line.
            DebugLogEx(iCategory, sLoc, 0, sLog);
        }

        #endregion
    }
}
