/*
 * Chooses an interactive Windows user session and launches a program inside it from a service,
 * using Win32 calls declared by P/Invoke. ActiveSessions enumerates sessions and keeps the active
 * ones that have both a domain and a user name. Current picks one of these under a lock and
 * remembers it in iCurrent, so later reads prefer the same session or user. StartProcess runs the
 * program under the service's own account when no session is given. Otherwise it hands a single
 * command line to StartProcessEx, which duplicates the session user's token and creates the
 * process on that user's desktop with that user's environment.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security;
using Peldevio.Core;

namespace peldevio.co.uk
{
    internal class UserSessionManager
    {
        #region API - Definitions/Structures/Enums

        /// <summary>
        /// Zero stands for the local server in the WTS calls, so sessions are enumerated and
        /// queried on this machine.
        /// </summary>
        private static IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;

        public const int TOKEN_DUPLICATE = 0x0002;
        /// <summary>
        /// Asks DuplicateTokenEx for the highest access the caller is allowed on the new token,
        /// rather than naming rights one by one.
        /// </summary>
        public const uint MAXIMUM_ALLOWED = 0x2000000;
        public const int CREATE_NEW_CONSOLE = 0x00000010;
        public const int CREATE_UNICODE_ENVIRONMENT = 0x00000400;
        public const int NORMAL_PRIORITY_CLASS = 0x00000020;

        /// <summary>
        /// The layout must match the native startup record. cb must be set to the marshalled size
        /// before use, which StartProcessEx does.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 0, CharSet = CharSet.Ansi)]
        public struct STARTUPINFO
        {
            public int cb;
            public String lpReserved;
            public String lpDesktop;
            public String lpTitle;
            public uint dwX;
            public uint dwY;
            public uint dwXSize;
            public uint dwYSize;
            public uint dwXCountChars;
            public uint dwYCountChars;
            public uint dwFillAttribute;
            public uint dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public uint dwProcessId;
            public uint dwThreadId;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SECURITY_ATTRIBUTES
        {
            public int nLength;
            public IntPtr lpSecurityDescriptor;
            public bool bInheritHandle;
        }

        /// <summary>
        /// Values follow the native numbering by position, so the members must not be reordered.
        /// They are cast to int before being passed to DuplicateTokenEx.
        /// </summary>
        enum SECURITY_IMPERSONATION_LEVEL
        {
            SecurityAnonymous,
            SecurityIdentification,
            SecurityImpersonation,
            SecurityDelegation
        }

        enum TOKEN_TYPE
        {
            TokenPrimary = 1,
            TokenImpersonation
        }

        /// <summary>
        /// Read straight out of the array that WTSEnumerateSessions fills, one element per session,
        /// so the field order and the ANSI name pointer must match that array's layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WTS_SESSION_INFO
        {
            public Int32 SessionID;

            [MarshalAs(UnmanagedType.LPStr)]
            public String pWinStationName;

            public WTS_CONNECTSTATE_CLASS State;
        }

        public enum WTS_CONNECTSTATE_CLASS
        {
            WTSActive,
            WTSConnected,
            WTSConnectQuery,
            WTSShadow,
            WTSDisconnected,
            WTSIdle,
            WTSListen,
            WTSReset,
            WTSDown,
            WTSInit
        }

        public enum WTS_INFO_CLASS
        {
            WTSInitialProgram,
            WTSApplicationName,
            WTSWorkingDirectory,
            WTSOEMId,
            WTSSessionId,
            WTSUserName,
            WTSWinStationName,
            WTSDomainName,
            WTSConnectState,
            WTSClientBuildNumber,
            WTSClientName,
            WTSClientDirectory,
            WTSClientProductId,
            WTSClientHardwareId,
            WTSClientAddress,
            WTSClientDisplay,
            WTSClientProtocolType
        }

        /// <summary>
        /// The ANSI character set matches the ANSI STARTUPINFO above. The environment block passed
        /// in is still Unicode, and the creation flags declare this.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CreateProcessAsUser", SetLastError = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public extern static bool CreateProcessAsUser(IntPtr aToken, String aApplicationName, String aCommandLine, ref SECURITY_ATTRIBUTES aProcessAttributes, ref SECURITY_ATTRIBUTES aThreadAttributes, bool aInheritHandle, int aCreationFlags, IntPtr aEnvironment, String aCurrentDirectory, ref STARTUPINFO aStartupInfo, out PROCESS_INFORMATION aProcessInformation);

        [DllImport("advapi32.dll", EntryPoint = "DuplicateTokenEx", SetLastError = true)]
        public extern static bool DuplicateTokenEx(IntPtr aExistingTokenHandle, uint aDesiredAccess, ref SECURITY_ATTRIBUTES aTokenAttributes, Int32 aTokenType, Int32 aImpersonationLevel, ref IntPtr aDuplicateTokenHandle);

        [DllImport("kernel32.dll", EntryPoint = "OpenProcess")]
        private extern static IntPtr OpenProcess(uint aDesiredAccess, bool aInheritHandle, uint aProcessId);

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
        private extern static bool CloseHandle(IntPtr aHandle);

        [DllImport("advapi32", SetLastError = true), SuppressUnmanagedCodeSecurity]
        private extern static bool OpenProcessToken(IntPtr aProcessHandle, int aDesiredAccess, ref IntPtr aTokenHandle);

        [DllImport("wtsapi32.dll", SetLastError = true), SuppressUnmanagedCodeSecurity]
        private extern static bool WTSQueryUserToken(
            [MarshalAs(UnmanagedType.U4)] UInt32 aSessionId, ref IntPtr aUserToken);

        /// <summary>
        /// Returns nonzero on success and allocates a buffer that must be released with
        /// WTSFreeMemory.
        /// </summary>
        [DllImport("wtsapi32.dll")]
        private static extern int WTSEnumerateSessions(IntPtr hServer, [MarshalAs(UnmanagedType.U4)] Int32 Reserved, [MarshalAs(UnmanagedType.U4)] Int32 Version, ref IntPtr ppSessionInfo, [MarshalAs(UnmanagedType.U4)] ref Int32 pCount);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr pMemory);

        [DllImport("Wtsapi32.dll")]
        private static extern Boolean WTSQuerySessionInformation(System.IntPtr hServer, int sessionId, WTS_INFO_CLASS wtsInfoClass, out System.IntPtr ppBuffer, out uint pBytesReturned);

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(out IntPtr lpEnvironment, IntPtr hToken, bool bInherit);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool DestroyEnvironmentBlock(IntPtr lpEnvironment);

        #endregion

        /// <summary>
        /// iLock is created first because reading Current takes that lock. iCurrent is still null
        /// at this point, so the first pick has no remembered user and falls through to the console
        /// session or the lowest id.
        /// </summary>
        public UserSessionManager()
        {
            iLock = new Object();
            iCurrent = Current;
        }

        /// <summary>
        /// Returns the started Process, or null when launching into a session fails. With a null
        /// session, Process.Start runs the program directly under the service's own account.
        /// </summary>
        public Process StartProcess(String aCommandLine, string aArgs, UserSession aSession)
        {
            if (aSession == null)
            {
                UserLog.WriteLine("Starting Songbox as System with command line: " + aCommandLine + " " + aArgs);
                return Process.Start(new ProcessStartInfo(aCommandLine, aArgs) {UseShellExecute = false});
            }

            UserLog.WriteLine("Starting Songbox in session: " + aSession + " with command line: " + aCommandLine);

            PROCESS_INFORMATION lProcessInfo;
            var lCmdLine = aCommandLine;

            // Arguments are joined to the program with one space, since CreateProcessAsUser takes
            // a single command line. For example, "app.exe" and "-x" give "app.exe -x".
            if (aArgs != string.Empty)
            {
                lCmdLine = string.Format("{0} {1}", lCmdLine, aArgs);
            }

            // On failure there is no process id, so null is returned, as when no process is
            // started; the caller tries again.
            if (!StartProcessEx(lCmdLine, (uint) aSession.SessionId, out lProcessInfo))
            {
                return null;
            }

            // The native launch returns only ids and handles, so a managed Process is looked up by
            // id. This throws if the process has already exited.
            Process lProcess = Process.GetProcessById((int)lProcessInfo.dwProcessId);

            // The Process object holds its own handle, so the ones returned by the launch are closed.
            CloseHandle(lProcessInfo.hThread);
            CloseHandle(lProcessInfo.hProcess);

            return lProcess;
        }

        /// <summary>
        /// Recomputed from the live session list on every read, so a session that has ended is
        /// dropped and a replacement is chosen.
        /// </summary>
        public UserSession Current
        {
            get
            {
                lock (iLock)
                {
                    var lSessions = ActiveSessions();

                    UserSession lCurrent = null;

                    if (lSessions.Count > 0)
                    {
                        // Is iCurrent still valid?
                        if (iCurrent != null)
                        {
                            // Both id and user must match, so an id that has been reused by a
                            // different user does not count as the same session.
                            if (lSessions.Find((s) => s.SessionId == iCurrent.SessionId &&
                                                      s.Username == iCurrent.Username) != null)
                            {
                                lCurrent = iCurrent;
                            }
                        }

                        if (lCurrent == null)
                        {
                            // sort sessions by their session id (below ascending)
                            lSessions.Sort((s1, s2) => s1.SessionId.CompareTo(s2.SessionId));

                            // Try and find a session with the same username as the iCurrent
                            if (iCurrent != null)
                            {
                                // Because the list is sorted, the lowest id with the remembered
                                // user wins. For example, if CORP\alice was in session 2 and now
                                // has sessions 5 and 3, session 3 is chosen.
                                lCurrent = lSessions.Find((s) => s.Username == iCurrent.Username);
                            }


                            if (lCurrent == null)
                            {
                                // Look for session with console
                                lCurrent = lSessions.Find((s) => s.IsConsole);

                                // lSessions is known to be non-empty here, and it is sorted, so
                                // index 0 is the lowest session id.
                                if (lCurrent == null)
                                {
                                    // Choose first session available
                                    lCurrent = lSessions[0];
                                }
                            }
                        }
                    }

                    // With no qualifying sessions, iCurrent becomes null, and the next read starts
                    // again with no remembered preference.
                    iCurrent = lCurrent;

                    return iCurrent;
                }
            }
        }

        /// <summary>
        /// Returns true only when the token query, duplication, environment creation and launch all
        /// succeed. Each failure is logged with its Win32 error code, and every handle and block
        /// obtained along the way is released before returning.
        /// </summary>
        private bool StartProcessEx(String aCommandLine, uint aSessionId, out PROCESS_INFORMATION aProcessInfo)
        {
            aProcessInfo = new PROCESS_INFORMATION();

            bool lRet = false;

            // Get process token from session id, the user (system) that this service runs under will need to have OS-level trust to this user (SE_TCB_NAME)
            IntPtr lUserToken = IntPtr.Zero;

            if (WTSQueryUserToken(aSessionId, ref lUserToken))
            {
                // Get duplicates process token from the important user (limited security)
                var lSA = new SECURITY_ATTRIBUTES();
                // nLength must hold the structure's size. The same zero-filled attributes, with no
                // security descriptor, serve for the duplicated token and for both the process and
                // the thread.
                lSA.nLength = Marshal.SizeOf(lSA);

                var lPrimaryToken = IntPtr.Zero;

                // The token is duplicated as a primary token, the kind CreateProcessAsUser takes.
                // This copy is owned here and closed after the launch attempt, before the original
                // user token is closed.
                if (DuplicateTokenEx(lUserToken, MAXIMUM_ALLOWED, ref lSA,
                    (int) TOKEN_TYPE.TokenPrimary,
                    (int) SECURITY_IMPERSONATION_LEVEL.SecurityIdentification,
                    ref lPrimaryToken))
                {
                    // Create procuess as user
                    var lCreationFlags = CREATE_NEW_CONSOLE | NORMAL_PRIORITY_CLASS | CREATE_UNICODE_ENVIRONMENT;;

                    var lStartUpInfo = new STARTUPINFO();
                    lStartUpInfo.cb = Marshal.SizeOf(lStartUpInfo);
                    // winsta0\default names the interactive desktop, so the program's windows
                    // appear to the session's user. CREATE_NEW_CONSOLE gives the child a console
                    // of its own rather than sharing one.
                    lStartUpInfo.lpDesktop = "winsta0\\default";

                    // Create an environment for the user
                    IntPtr lEnvBlock;
                    // bInherit false builds the block from the user's own settings instead of
                    // copying the service's variables. The block is Unicode, which is why
                    // CREATE_UNICODE_ENVIRONMENT is set in the flags.
                    if (CreateEnvironmentBlock(out lEnvBlock, lPrimaryToken, false))
                    {
                        if (!(lRet = CreateProcessAsUser(lPrimaryToken, null, aCommandLine, ref lSA, ref lSA, false, lCreationFlags, lEnvBlock, null, ref lStartUpInfo, out aProcessInfo)))
                        {
                            UserLog.WriteLine("CreateProcessAsUser failed: " + Marshal.GetLastWin32Error());
                        }

                        // The block is released after the call whether or not the launch worked,
                        // because the new process receives its own copy of the environment.
                        DestroyEnvironmentBlock(lEnvBlock);
                    }
                    else
                    {
                        UserLog.WriteLine("CreateEnvironmentBlock failed: " + Marshal.GetLastWin32Error());
                    }

                    CloseHandle(lPrimaryToken);
                }
                else
                {
                    UserLog.WriteLine("DuplicateTokenEx failed: " + Marshal.GetLastWin32Error());
                }

                CloseHandle(lUserToken);
            }
            else
            {
                UserLog.WriteLine("WTSQueryUserToken failed: " + Marshal.GetLastWin32Error());
            }

            UserLog.WriteLine("CreateProcessAsUser:" + lRet);

            return lRet;
        }

        /// <summary>
        /// Returns an empty list when enumeration fails or when no active session has a named user.
        /// </summary>
        private static List<UserSession> ActiveSessions()
        {
            var lSessions = new List<UserSession>();

            IntPtr lSessionPointer = IntPtr.Zero;
            IntPtr lUser = IntPtr.Zero;
            IntPtr lDomain = IntPtr.Zero;
            Int32 lCount = 0;

            // Reserved must be 0 and Version 1. On success, lSessionPointer points at lCount
            // consecutive structures.
            int lRetVal = WTSEnumerateSessions(WTS_CURRENT_SERVER_HANDLE, 0, 1, ref lSessionPointer, ref lCount);
            int lDataSize = Marshal.SizeOf(typeof (WTS_SESSION_INFO));
            // The address is walked as a 64-bit integer and advanced by the marshalled size, so
            // element i sits at the base address plus i times lDataSize.
            var lSessionPtr = lSessionPointer.ToInt64();
            uint lBytesReturned = 0;
            uint lConsoleSessionId = WTSGetActiveConsoleSessionId();

            if (lRetVal != 0)
            {
                for (int i = 0; i < lCount; i++)
                {
                    var lInfo = (WTS_SESSION_INFO)Marshal.PtrToStructure((System.IntPtr)lSessionPtr, typeof(WTS_SESSION_INFO));
                    lSessionPtr += lDataSize;

                    // Only active sessions are considered. Disconnected, listening and other
                    // states are skipped before any name is queried.
                    if (lInfo.State == WTS_CONNECTSTATE_CLASS.WTSActive)
                    {
                        WTSQuerySessionInformation(WTS_CURRENT_SERVER_HANDLE, lInfo.SessionID, WTS_INFO_CLASS.WTSUserName, out lUser, out lBytesReturned);
                        WTSQuerySessionInformation(WTS_CURRENT_SERVER_HANDLE, lInfo.SessionID, WTS_INFO_CLASS.WTSDomainName, out lDomain, out lBytesReturned);

                        var lDomainName = Marshal.PtrToStringAnsi(lDomain);
                        var lUserName = Marshal.PtrToStringAnsi(lUser);

                        // Sessions without a logged-on user return empty names and are skipped.
                        // For example, session 1 with domain CORP and user alice becomes
                        // CORP\alice.
                        if (lDomainName != string.Empty && lUserName != string.Empty)
                        {
                            // IsConsole is true only for the session currently attached to the
                            // physical console, which Current prefers when no remembered user is
                            // found.
                            lSessions.Add(new UserSession { SessionId = lInfo.SessionID, Username = string.Format("{0}\\{1}", lDomainName, lUserName), IsConsole = (lInfo.SessionID == lConsoleSessionId)});
                        }

                        // Both name buffers are freed on each pass, because every query allocates
                        // a new buffer.
                        WTSFreeMemory(lUser);
                        WTSFreeMemory(lDomain);
                    }
                }

                // The session array is freed only after every element has been copied out into
                // managed structures.
                WTSFreeMemory(lSessionPointer);
            }

            return lSessions;
        }

        private UserSession iCurrent;
        private Object iLock;
    }
}
