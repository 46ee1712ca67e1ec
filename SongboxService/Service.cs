/*
 * Runs as a Windows service that keeps Songbox.exe running, starting it again after it exits, and
 * that on an update signal stops that supervision and runs an auto-update check. OnStart starts a
 * watchdog thread and an update thread, and OnStop stops both in that order. The watchdog starts
 * the program in the current user's session on a workstation, or with no session on a server,
 * waits for it to exit, and loops after a one-second pause. iWatchdogLock guards iRunning,
 * iSession and iSongboxProcess, and iUpdateLock guards iPerformUpdate. Two named global
 * manual-reset events, a kill signal and an update signal, can be opened by other processes.
 */
using System;
using System.Configuration;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using System.Security.AccessControl;
using System.Security.Principal;
using System.IO;

using Peldevio.Core;

namespace peldevio.co.uk
{
    public class Service
        : ServiceBase
    {
        // get windows version
        // http://stackoverflow.com/questions/95174/c-sharp-how-do-i-reliably-get-the-os-version-to-tell-if-its-64bit-or-32bit
        [DllImport("kernel32")]
        static extern bool GetVersionEx(ref OSVERSIONINFO osvi);

        /// <summary>
        /// Filled by GetVersionEx; dwOSVersionInfoSize must hold the marshalled size of this struct
        /// before the call, and the field order follows the native layout.
        /// </summary>
        struct OSVERSIONINFO
        {
            public uint dwOSVersionInfoSize;
            public uint dwMajorVersion;
            public uint dwMinorVersion;
            public uint dwBuildNumber;
            public uint dwPlatformId;

            /// <summary>
            /// Marshalled inline as a fixed 128-character buffer, so it counts toward the size
            /// passed in dwOSVersionInfoSize.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
            public short wServicePackMajor;
            public short wServicePackMinor;
            public short wSuiteMask;
            public byte wProductType;
            public byte wReserved;
        }

        public static string kEventLogSource = "SongboxAgent";
        public static string kEventLog = "Application";

        /// <summary>
        /// The Global prefix puts these events in the machine-wide namespace, so processes in user
        /// sessions can open the same handles the service creates.
        /// </summary>
        private static string kKillSignalName = "Global\\SongboxKillSignal";
        private static string kUpdateSignalName = "Global\\SongboxUpdateSignal";

        public const byte VER_NT_WORKSTATION = 1;

        /// <summary>
        /// /USER is passed when Songbox.exe is started in a user session, and /AGENT when it is
        /// started with no session in server mode.
        /// </summary>
        private string kArgsAgent = "/AGENT";
        private string kArgsUser = "/USER";

        /// <summary>
        /// Used by StopWatchdogThread for its first Join, before it kills a child process that is
        /// still running.
        /// </summary>
        private int kTimeout = 5000; // 5 seconds

        private UserSessionManager iUserSessionManager;
        /// <summary>
        /// The session seen at the last logon or logoff; OnSessionChange compares it with the new
        /// current session.
        /// </summary>
        private UserSession iSession;
        private string iProcessCmdLine;

        private Thread iWatchdogThread;
        private EventWaitHandle iKillSignal;
        private object iWatchdogLock;

        private Thread iUpdateThread;
        private EventWaitHandle iUpdateSignal;
        private object iUpdateLock;

        /// <summary>
        /// True while the watchdog should keep starting the program; it is read and written only
        /// under iWatchdogLock.
        /// </summary>
        private bool iRunning;
        /// <summary>
        /// Cleared by StopUpdateThread before it sets the update event, so the update thread wakes
        /// without running an update.
        /// </summary>
        private bool iPerformUpdate;
        /// <summary>
        /// The running child process, or null between launches; StopWatchdogThread kills it if it
        /// is still set.
        /// </summary>
        private Process iSongboxProcess;

        private Peldevio.Core.Helper iHelper;

        private bool iIsRunningOnWorkstation;

        private IContainer components = null;

        public Service()
        {
            try
            {
                if (!EventLog.SourceExists(kEventLogSource))
                {
                    EventLog.CreateEventSource(kEventLogSource, kEventLog);
                }
            }
            catch
            {
                // Any exceptions are going to be logged in the file at least.
            }

            CanHandleSessionChangeEvent = true;
            // Songbox.exe is expected in the same directory as this service's assembly.
            iProcessCmdLine = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Songbox.exe");
            iUserSessionManager = new UserSessionManager();
            
            iSession = iUserSessionManager.Current;

            iWatchdogLock = new object();
            iUpdateLock = new object();

            Peldevio.Core.AssemblyInfo assemblyInfo = new Peldevio.Core.AssemblyInfo(Assembly.GetEntryAssembly());
            Peldevio.Core.ISystemInfo systemInfo = new SongboxSystemInfo(assemblyInfo, "Songbox", "Songbox.Service");
            // The helper gets an empty argument array; DoUpdate later calls ReloadOptions on this
            // same helper.
            iHelper = new Peldevio.Core.Helper(new string[0], assemblyInfo, systemInfo, new Peldevio.AppSupport.NetworkInfo(), new Peldevio.Core.InvokerNonMainThread());
            iHelper.ProcessOptionsFileAndCommandLine();

            string serverMode = System.Configuration.ConfigurationManager.AppSettings["ServerMode"];
            bool serverModeBool;
            // ServerMode takes precedence: "true" gives server mode and "false" gives workstation
            // mode, matched without regard to case. A missing, empty or unparsable value such as
            // "yes" falls through to the OS check.
            if (serverMode != null && serverMode != String.Empty && Boolean.TryParse(serverMode, out serverModeBool))
            {
                iIsRunningOnWorkstation = !serverModeBool;
            }
            else
            {
                // check true OS type
                try
                {
                    OSVERSIONINFO osVersionInfo = new OSVERSIONINFO();
                    osVersionInfo.dwOSVersionInfoSize = (uint)Marshal.SizeOf(osVersionInfo);
                    // If the call leaves the struct unfilled, wProductType keeps its default 0,
                    // which is not VER_NT_WORKSTATION, so server mode is chosen; only an exception
                    // reaches the workstation fallback below.
                    GetVersionEx(ref osVersionInfo);

                    iIsRunningOnWorkstation = (osVersionInfo.wProductType == VER_NT_WORKSTATION);
                }
                catch(Exception ex) 
                { 
                    Peldevio.Core.UserLog.WriteLine(ex.ToString());
                    // if we're unable to determine the OS type, better to be safe and assume windows workstation.
                    iIsRunningOnWorkstation = true;
                }
            }

            InitializeComponent();
        }

        /// <summary>
        /// On a workstation, a logon or logoff that changes the current session while the watchdog
        /// runs sets the kill signal. The watchdog itself only resets that event and waits on the
        /// process, so any exit comes from whatever reacts to the event.
        /// </summary>
        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            if (iIsRunningOnWorkstation)
            {
                if (changeDescription.Reason == SessionChangeReason.SessionLogoff || changeDescription.Reason == SessionChangeReason.SessionLogon)
                {
                    lock (iWatchdogLock)
                    {
                        UserSession prevSession = iSession;
                        iSession = iUserSessionManager.Current;

                        if (prevSession != iSession && iRunning)
                        {
                            try
                            {
                                EventLog.WriteEntry(kEventLogSource, "Session changed, restarting Songbox");
                            }
                            catch
                            { /* not the end of the world if we can't log. */ }

                            iKillSignal.Set();
                        }
                    }
                }
            }

            // The base handler runs in every case, including server mode and other change reasons.
            base.OnSessionChange(changeDescription);
        }

        /// <summary>
        /// Grants full control to the built-in Users group and to LocalSystem, so processes in user
        /// sessions can open, set and reset the events the service creates.
        /// </summary>
        private static EventWaitHandleSecurity GetWaitHandleSecurity()
        {
            SecurityIdentifier usersGroupSid = new SecurityIdentifier(
                WellKnownSidType.BuiltinUsersSid, null);
            EventWaitHandleAccessRule usersGroupRule = new EventWaitHandleAccessRule(
                usersGroupSid, EventWaitHandleRights.FullControl, AccessControlType.Allow);
            EventWaitHandleSecurity security = new EventWaitHandleSecurity();
            security.AddAccessRule(usersGroupRule);

            SecurityIdentifier localSystemSid = new SecurityIdentifier(
                WellKnownSidType.LocalSystemSid, null);
            EventWaitHandleAccessRule localSystemRule = new EventWaitHandleAccessRule(
                localSystemSid, EventWaitHandleRights.FullControl, AccessControlType.Allow);
            security.AddAccessRule(localSystemRule);

            return security;
        }

        /// <summary>
        /// Called from OnStart, and from DoUpdate on the update thread when no update is installed.
        /// </summary>
        private void StartWatchdogThread()
        {
            lock (iWatchdogLock)
            {
                iRunning = true;

                bool created;
                // create kill signal
                iKillSignal = new EventWaitHandle(false,
                    EventResetMode.ManualReset, kKillSignalName, out created, GetWaitHandleSecurity());
                // The event is left set until the loop's first pass resets it. If an event of this
                // name already exists, created is false and that event is opened instead.
                iKillSignal.Set();

                iWatchdogThread = new Thread(() =>
                {
                    bool runningThread;
                    lock (iWatchdogLock)
                    {
                        runningThread = iRunning;
                    }

                    while (runningThread)
                    {
                        try
                        {
                            // Clearing the event at the start of each pass discards a set from an
                            // earlier session change or stop before the next launch.
                            iKillSignal.Reset();

                            Process songboxProcess = null;
                            lock (iWatchdogLock)
                            {
                                // Checking iRunning again under the lock keeps a process from
                                // being started after StopWatchdogThread has cleared it.
                                if (iRunning)
                                {
                                    if (iIsRunningOnWorkstation)
                                    {
                                        // get current user session (there may have been an update since last loop)
                                        UserSession us = iUserSessionManager.Current;
                                        // With nobody logged on, no process starts and the loop
                                        // checks again about once a second.
                                        if (us != null)
                                        {
                                            try
                                            {
                                                EventLog.WriteEntry(kEventLogSource, "Start Songbox process in session: " + iProcessCmdLine + ", " + us.Username);
                                            }
                                            catch
                                            { /* not the end of the world if we can't log. */ }

                                            songboxProcess = iUserSessionManager.StartProcess(iProcessCmdLine, kArgsUser, us);

                                            iSongboxProcess = songboxProcess;
                                        }
                                    }
                                    else
                                    {
                                        // windows server, there is no logged in session so need to specify a specific OS session
                                        songboxProcess = iUserSessionManager.StartProcess(iProcessCmdLine, kArgsAgent, null);

                                        iSongboxProcess = songboxProcess;
                                    }
                                }
                            }

                            // wait for songbox process to die
                            if (songboxProcess != null)
                            {
                                // This wait runs outside the lock, so OnSessionChange and
                                // StopWatchdogThread can take the lock while the child runs;
                                // StopWatchdogThread's Kill ends the wait.
                                songboxProcess.WaitForExit();

                                try
                                {
                                    EventLog.WriteEntry(kEventLogSource, "Songbox process terminated.");
                                }
                                catch
                                { /* not the end of the world if we can't log. */ }
                            }

                            lock (iWatchdogLock)
                            {
                                // Cleared before disposal, so StopWatchdogThread, reading it under
                                // the same lock, then finds null and makes no Kill call.
                                iSongboxProcess = null;
                            }

                            if (songboxProcess != null)
                            {
                                songboxProcess.Dispose();
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception ends only the current pass; the loop still checks
                            // iRunning and goes on.
                            Peldevio.Core.UserLog.WriteLine("Watchdog exception: " + ex);
                        }

                        lock (iWatchdogLock)
                        {
                            runningThread = iRunning;
                        }

                        if (runningThread)
                        {
                            // Pauses one second before the next launch, but not when stopping, so
                            // the thread ends promptly.
                            Thread.Sleep(1000);
                        }
                    }
                });
                iWatchdogThread.Start();
            }
        }

        /// <summary>
        /// The earlier value of iRunning is kept, so a second call, such as OnStop after an update
        /// already stopped the watchdog, skips the joins. The order is: Join for up to kTimeout,
        /// kill any child still recorded, then Join with no limit.
        /// </summary>
        private void StopWatchdogThread()
        {
            bool running;
            lock (iWatchdogLock)
            {
                running = iRunning;
                iRunning = false;
                // iKillSignal must already exist, so StartWatchdogThread must have run first.
                iKillSignal.Set();
            }

            if (running)
            {
                iWatchdogThread.Join(kTimeout);
                lock (iWatchdogLock)
                {
                    if (iSongboxProcess != null)
                    {
                        try
                        {
                            iSongboxProcess.Kill();
                        }
                        catch
                        { /* songbox process may have died already, don't worry about it if we couldn't kill it */ }
                    }
                }
                iWatchdogThread.Join();
            }
        }

        /// <summary>
        /// The thread waits for a single signal and then either stops the watchdog and updates, or
        /// ends.
        /// </summary>
        private void StartUpdateThread()
        {
            lock (iUpdateLock)
            {
                iPerformUpdate = true;
            }
            bool created;
            // Manual-reset and never reset in this class, so once set it stays set and any later
            // WaitOne returns at once.
            iUpdateSignal = new EventWaitHandle(false,
                EventResetMode.ManualReset, kUpdateSignalName, out created, GetWaitHandleSecurity());
            iUpdateThread = new Thread(() =>
            {
                UserLog.WriteLine("update signal awaited");
                iUpdateSignal.WaitOne();
                UserLog.WriteLine("update signal received");
                bool updateRequested;
                lock(iUpdateLock)
                {
                    updateRequested = iPerformUpdate;
                }

                // After StopUpdateThread, iPerformUpdate is false and the thread ends without
                // touching the watchdog.
                if (updateRequested)
                {
                    StopWatchdogThread();
                    DoUpdate();
                }
            });
            iUpdateThread.Start();
        }

        private void StopUpdateThread()
        {
            lock (iUpdateLock)
            {
                iPerformUpdate = false;
                iUpdateSignal.Set();
            }
            // The Join has no limit, so if the update thread is inside DoUpdate, OnStop waits for
            // it to return.
            iUpdateThread.Join();
        }

        /// <summary>
        /// After options are reloaded, the model-changed handler calls Update the first time the
        /// state is UpdateAvailable; the updating flag keeps later events from calling it again.
        /// </summary>
        private void DoUpdate()
        {
            iHelper.ReloadOptions();
            MediatorAutoUpdate mediator = new MediatorAutoUpdate(iHelper, false, delegate() { });
            bool updating = false;
            mediator.EventModelChanged += delegate(object o, EventArgs e)
            {
                if (mediator.Model != null)
                {
                    if (mediator.Model.State == AutoUpdateModel.EState.UpdateAvailable && !updating)
                    {
                        updating = true;
                        mediator.Update();
                    }
                }
            };
            mediator.CheckForUpdates();

            // With no update to install (none found or the check failed), the program is
            // supervised again, unless the service is stopping.
            lock (iUpdateLock)
            {
                // The check and StartWatchdogThread run under iUpdateLock, so StopUpdateThread
                // cannot clear iPerformUpdate between them.
                if (!updating && iPerformUpdate)
                {
                    StartWatchdogThread();
                }
            }
        }

        /// <summary>
        /// The watchdog is started first, so the kill signal exists before any session change or
        /// update can use it.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            StartWatchdogThread();
            StartUpdateThread();
        }

        protected override void OnStop()
        {
            // The watchdog is stopped before the update thread, whose own StopWatchdogThread call
            // then finds iRunning false.
            StopWatchdogThread();
            StopUpdateThread();
        }

        private static void Main()
        {
            ServiceBase[] ServicesToRun = new ServiceBase[] { new Service() };
            // Hands control to the service control manager, which calls OnStart and OnStop on this
            // single instance.
            ServiceBase.Run(ServicesToRun);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // The base Dispose always runs, whether or not components was set.
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            ServiceName = "Songbox";
        }
    }
}
