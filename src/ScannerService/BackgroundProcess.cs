using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml.XPath;
using Microsoft.Win32;
using Velneto.LorsaTix.OS;
using Velneto.LorsaTix.OS.Xml;
using Velneto.LorsaTix.OS.Lexicon;
using Velneto.LorsaTix.OS.Logging;

namespace Velneto.LorsaTix.ScannerService
{
    public class BackgroundProcess : IDisposable
    {
        BackgroundWorker _bw;
        BackgroundComplete _backgroundcompleteDelegate;

        InterProcess _interProcess;

        InterfaceLoadType _sessionEventType = InterfaceLoadType.Unknown;

        OsLexiconEntry _oslexiconentry;

        bool _isMonitorStarted;

        object _lock = new object();
        ManualResetEvent _event = new ManualResetEvent(true);
        List<Action> _actions = new List<Action>();

        string _monitorName = "";

        long _taskId = 1;

        // constructor
        public BackgroundProcess(BackgroundComplete backgroundCompleteDelegate)
        {
            _backgroundcompleteDelegate = backgroundCompleteDelegate;
        }

        public bool IsBusy()
        {
            // _bw is read once: the completion clears it on another thread.
            var bw = _bw;
            return bw != null && bw.IsBusy;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern Int32 WTSEnumerateSessionsW(
            IntPtr hServer,
            [MarshalAs(UnmanagedType.U4)] Int32 Reserved,
            [MarshalAs(UnmanagedType.U4)] Int32 Version,
            ref IntPtr ppSessionInfo,
            [MarshalAs(UnmanagedType.U4)] ref Int32 pCount);

        private struct WtsSessionInfoW
        {
            [MarshalAs(UnmanagedType.U4)]
            public Int32 SessionId;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string pWinStationName;

            public WtsConnectState State;
        }

        enum WtsConnectState
        {
            Active,
            Connected,
            ConnectQuery,
            Shadow,
            Disconnected,
            Idle,
            Listen,
            Reset,
            Down,
            Init,
        }

        enum WtsInfo
        {
            InitialProgram = 0,
            ApplicationName = 1,
            WorkingDirectory = 2,
            OEMId = 3,
            SessionId = 4,
            UserName = 5,
            WinStationName = 6,
            DomainName = 7,
            ConnectState = 8,
            ClientBuildNumber = 9,
            ClientName = 10,
            ClientDirectory = 11,
            ClientProductId = 12,
            ClientHardwareId = 13,
            ClientAddress = 14,
            ClientDisplay = 15,
            ClientProtocolType = 16,
            IdleTime = 17,
            LogonTime = 18,
            IncomingBytes = 19,
            OutgoingBytes = 20,
            IncomingFrames = 21,
            OutgoingFrames = 22,
            ClientInfo = 23,
            SessionInfo = 24,
            SessionInfoEx = 25,
            ConfigInfo = 26,
            ValidationInfo = 27,
            SessionAddressV4 = 28,
            IsRemoteSession = 29,
        }

        /// <param name="wtsInfoClass">The WtsInfo structure use to determine which type of information to retrieve</param>
        /// <param name="ppBuffer">A pointer to the text buffer that the function uses to return the requested information. When no longer needed, the buffer must be released by using the WTSFreeMemory function</param>
        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WTSQuerySessionInformationW(
            IntPtr hServer,
            int sessionId,
            WtsInfo wtsInfoClass,
            out IntPtr ppBuffer,
            out uint pBytesReturned);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr pointer);

        /// <summary>
        /// see if is active user
        /// </summary>
        public static bool IsActiveUser(bool useUserName)
        {
            OsLog.WriteDebugMessage("Enter method", Level.Info);

            bool isActive;
            if (OsCfg.IsWindows())
            {
                // this first test covers fast user switching
                if (useUserName)  // when supplied autolaunch user name should be used
                {
                    isActive = GetActiveUserWindows("", Program.UserName) != null;
                }
                else
                {
                    uint sessionIdConsole = WTSGetActiveConsoleSessionId();
                    isActive = Program.ProcessSessionId == sessionIdConsole;
                    OsLog.WriteDebugMessage("session id: " + Program.ProcessSessionId.ToString(CultureInfo.InvariantCulture) + "," + sessionIdConsole.ToString(CultureInfo.InvariantCulture), Level.Info);
                }
            }
            else if (OsCfg.IsLinux() || OsCfg.IsMacOsX())
            {
                OsLog.WriteMessage("***Linux and Mac not figured out yet***", Level.Info);
                isActive = true;
            }
            else
            {
                throw new NotSupportedException("operating system is not supported");
            }

            OsLog.WriteDebugMessage("Exit method: " + isActive, Level.Info);
            return isActive;
        }

        public void Start(InterfaceLoadType interfaceLoadType)
        {
            OsLog.Console.WriteDebugMessageAlways("Background starting...");

            if (_event == null)
            {
                _event = new ManualResetEvent(true);
            }

            SetStartingActionAndIpc(interfaceLoadType);

            if (_bw == null)
            {
                _bw = new BackgroundWorker();
                _bw.WorkerSupportsCancellation = true;
                _bw.DoWork += _bw_DoWork;
                _bw.RunWorkerCompleted += _bw_RunWorkerCompleted;

                // monitor const.ini changes
                OsCfg.ConstIniMonitor(ConstIniChanged);
            }

            // we need to be signaled when user switching occurs
            if ((interfaceLoadType == InterfaceLoadType.Desktop) || (interfaceLoadType == InterfaceLoadType.DesktopUser))
            {
                if (OsCfg.IsWindows())
                {
                    if (_sessionEventType == InterfaceLoadType.Unknown)
                    {
                        OsLog.WriteDebugMessage("Watch for user switch events", Level.Info);
                        SystemEvents.SessionSwitch += new SessionSwitchEventHandler(SystemEvents_SessionSwitch);
                    }
                    _sessionEventType = interfaceLoadType;
                }
            }
            _bw.RunWorkerAsync(interfaceLoadType);
            OsLog.Console.WriteDebugMessageAlways("Background started");
        }

        public void Stop()
        {
            if (IsBusy())
            {
                OsLog.Console.WriteDebugMessageAlways("Background stopping...");

                // stop looking for more actions
                ActionAdd(new Action(Action.ActionType.Stop), true);

                // wait for shutdown
                while (IsBusy())
                {
                }

                OsLog.Console.WriteDebugMessageAlways("Background stopped");
            }
            else
            {
                OsLog.Console.WriteDebugMessage("Background already stopped");
            }
        }

        enum InterfaceStatus
        {
            Success = 0,
            Fail,
            NotNeeded,
            Uninstall,
        }

        public static bool StillNeeded()
        {
            bool success = false;
            OsLog.WriteDebugMessage("Enter method", Level.Info);

            using (var backgroundProcess = new BackgroundProcess(null))
            {
                success = backgroundProcess.DoInterfaceLoad(InterfaceLoadType.GetStatus, false);
                backgroundProcess.InterfaceUnload();
            }
            
            OsLog.WriteDebugMessage("Exit method: " + success, Level.Info);
            return success;
        }

        public void SessionChanged(SessionChangeType sessionChangeType, int sessionId)
        {
            Action.ActionType actionType;

            switch (sessionChangeType)
            {
                case SessionChangeType.Unknown:
                    OsLog.WriteDebugMessage("Unknown change type", Level.Info);
                    return;
                case SessionChangeType.LogOn: 
                    actionType = Action.ActionType.LogOn;
                    break;
                case SessionChangeType.LogOff:
                    actionType = Action.ActionType.LogOff;
                    break;
                case SessionChangeType.LogOffForce:
                    actionType = Action.ActionType.LogOffForce;
                    break;
                default:
                    OsLog.Console.WriteMessage("Unsupported SessionChangeType: " + sessionChangeType);
                    return;
            }
            ActionAdd(new Action(actionType, sessionId));
        }

        public void PowerChange(bool resume)
        {
            OsLog.Console.WriteDebugMessageAlways("power change: " + (resume ? "resume" : "suspend"));

            // if true then we're being told - we're resuming
            if (!resume)
            {
                // tell the background process that we're going down
                ActionAdd(new Action(Action.ActionType.Pause));
            }
            else
            {
                // tell the background process that we're ready to go
                ActionAdd(new Action(Action.ActionType.Start));
            }
        }

        void ActionAdd(Action action, bool signal = true)
        {
            lock (_lock)
            {
                _actions.Add(action);
                // the event is gone once the work has completed
                if (signal && _event != null)
                {
                    _event.Set();
                }
            }
        }

        void SetStartingActionAndIpc(InterfaceLoadType interfaceLoadType)
		{            
            // clear the (start) action list so we're sure the first item matches our current state
            var actionType = Action.ActionType.Start;
            lock (_lock)
            {
                _actions.Clear();
            }

            InterProcessMode interProcessMode;
            switch (interfaceLoadType)
            {
                case InterfaceLoadType.Unknown:
                case InterfaceLoadType.GetStatus:
                    interProcessMode = InterProcessMode.Unknown;
                    break;
                case InterfaceLoadType.Desktop:
                case InterfaceLoadType.DesktopUser:
                    interProcessMode = InterProcessMode.Desktop;
                    break;
                case InterfaceLoadType.Service:
                    interProcessMode = InterProcessMode.Service;
                    break;
                default:
                    throw new NotSupportedException("missing case statement");
            }

            // respond to inter process messages too
            if (interProcessMode != InterProcessMode.Unknown)
            {
                if (_interProcess != null)
                {
                    _interProcess.Stop();
                }
                if (_interProcess == null)
                {
                    _interProcess = new InterProcess();
                }
                if (!_interProcess.StartReader(interProcessMode, InterProcessCommandDelegate))
                {
                    OsLog.WriteMessage("***Unable to watch for inter process messages***", Level.Info);
                }
            }

            // start the background
            lock (_lock)
            {
                for (int i = 0; i < _actions.Count; i++)
                {
                    switch (_actions[i].Type)
                    {
                        case Action.ActionType.Start:
                        case Action.ActionType.Stop:
                        case Action.ActionType.Pause:
                            actionType = _actions[i].Type;
                            break;
                        default:
                            OsLog.WriteDebugMessageAlways("ignoring action: " + _actions[i].Type);
                            break;
                    }
                }
                _actions.Clear();
            }
            ActionAdd(new Action(actionType));
        }

        void _bw_DoWork(object sender, DoWorkEventArgs e)
        {
            var bw = sender as BackgroundWorker;
            var dllLoaded = false;
            var actions = new List<Action>();
            var interfaceLoadType = (InterfaceLoadType)e.Argument;

            while (!bw.CancellationPending)
            {
                OsLog.Console.WriteDebugMessage("waiting for action(s)...");
                _event.WaitOne();
                OsLog.Console.WriteDebugMessage("got action(s)");

                lock (_lock)
                {
                    while (_actions.Count > 0)
                    {
                        actions.Add(_actions[0]);
                        _actions.RemoveAt(0);
                    }
                    _event.Reset();
                }

                foreach (var action in actions)
                {
                    OsLog.Console.WriteDebugMessage("action " + action.Type + "...");

                    switch (action.Type)
                    {
                        case Action.ActionType.Start:
                            if (!DoInterfaceLoad(interfaceLoadType, true))
                            {
                                return;
                            }
                            dllLoaded = true;
                            break;
                        case Action.ActionType.Stop:
                            bw.CancelAsync();
                            break;
                        case Action.ActionType.Pause:
                            InterfaceUnload();
                            dllLoaded = false;
                            break;
                        case Action.ActionType.LogOn:
                        case Action.ActionType.LogOff:
                        case Action.ActionType.LogOffForce:
                            // we only care about user switching if we have device.dll loaded
                            OsLog.Console.WriteDebugMessage("userchanged: action=" + action.Type + " dllLoaded=" + dllLoaded.ToString());
                            if (dllLoaded)
                            {
                                var user = UserFromSessionId(action.SessionId);
                                if (user != null)
                                {
                                    UserChanged(action.Type == Action.ActionType.LogOn, user);
                                }
                                else if (action.Type == Action.ActionType.LogOffForce)
                                {
                                    UserChanged(false, new User(action.SessionId));
                                }
                            }
                            break;
                    }
                    OsLog.Console.WriteDebugMessage("action complete");
                }
                actions.Clear();
            }

            // unload if needed
            if (dllLoaded)
            {
                InterfaceUnload();
            }

            OsLog.Console.WriteDebugMessageAlways("end of worker");
        }

        void _bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            OsLog.Console.WriteDebugMessageAlways("background completed");

            lock (_lock)
            {
                if (_event != null)
                {
                    _event.Close();
                    _event = null;
                }
            }

            if (_bw != null)
            {
                _bw.DoWork -= _bw_DoWork;
                _bw.RunWorkerCompleted -= _bw_RunWorkerCompleted;
                _bw.Dispose();
                _bw = null;
            }

            if (_sessionEventType != InterfaceLoadType.Unknown)
            {
                OsLog.WriteDebugMessage("Stop watching for user switch events", Level.Info);
                _sessionEventType = InterfaceLoadType.Unknown;
                SystemEvents.SessionSwitch -= new SessionSwitchEventHandler(SystemEvents_SessionSwitch);
            }

            if (_interProcess != null)
            {
                _interProcess.Stop();
                _interProcess = null;
            }

            if (_backgroundcompleteDelegate != null)
            {
                _backgroundcompleteDelegate();
            }
        }

        bool DoInterfaceLoad(InterfaceLoadType interfaceloadtype, bool sendCurrentUser)
        {
            switch (InterfaceLoad(interfaceloadtype, sendCurrentUser))
            {
                case InterfaceStatus.NotNeeded: // failure is not fatal, so quit
                    return false;

                case InterfaceStatus.Uninstall: // failure is not fatal, so quit
                    OsLog.Console.WriteMessage("***service no longer needed***");
                    if (!ProjectInstaller.UninstallWithin())
                    {
                        OsLog.Console.WriteMessage("***Unable to remove service");
                    }
                    return false;

                case InterfaceStatus.Fail:
                    OsLog.Console.WriteMessage("***Load failed***");
                    if (interfaceloadtype == InterfaceLoadType.GetStatus)  // returning false would mean not needed in this case
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
            }

            return true;
        }

        void InterProcessCommandDelegate(InterProcessAction interProcessAction, string data)
        {
            Action.ActionType actionType;

            switch (interProcessAction)
            {
                case InterProcessAction.Unknown:
                    OsLog.WriteDebugMessageAlways("received unsupported request");
                    return;
                case InterProcessAction.Debug:
                    try
                    {
                        OsLog.WriteDebugMessageAlways("received request to set debug: " + data);
                        OsLog.UpdateDebugSettings(Convert.ToInt32(data, CultureInfo.InvariantCulture));
                    }
                    catch
                    {
                        OsLog.WriteMessage("invalid debug value");
                    }
                    return;
                case InterProcessAction.Start:
                    OsLog.WriteDebugMessageAlways("received request to re-start/load DLL");
                    actionType = Action.ActionType.Start;
                    break;
                case InterProcessAction.Pause:
                    OsLog.WriteDebugMessageAlways("received request to pause/unload DLL");
                    actionType = Action.ActionType.Pause;
                    break;
                case InterProcessAction.Stop:
                    OsLog.WriteDebugMessageAlways("received request to stop and exit");
                    actionType = Action.ActionType.Stop;
                    break;
                default:
                    throw new NotSupportedException("missing case statement");
            }

            ActionAdd(new Action(actionType));
        }

        void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            OsLog.WriteDebugMessage("SessionSwitch: " + e.Reason, Level.Info);
            switch (e.Reason)
            {
                case SessionSwitchReason.ConsoleConnect:
                    ActionAdd(new Action(Action.ActionType.Start));
                    break;
                case SessionSwitchReason.ConsoleDisconnect:
                    if ((_sessionEventType == InterfaceLoadType.DesktopUser) && IsActiveUser(true))
                    {
                        OsLog.WriteDebugMessage("SessionSwitch: do not stop, running as 1 per user and we are still active", Level.Info);
                    }
                    else
                    {
                        OsLog.WriteDebugMessageAlways("SessionSwitch: received request to stop", Level.Info);
                        ActionAdd(new Action(Action.ActionType.Stop));
                    }
                    break;
            }
        }

        void ConstIniChanged(string message)
        {
            OsLog.Console.WriteDebugMessageAlways("const.ini changed");

            // send a pause so we can force a reset
            ActionAdd(new Action(Action.ActionType.Pause), false);

            // send a start to force reset
            ActionAdd(new Action(Action.ActionType.Start));
        }

        void SendCurrentUser()
        {
            User user = null;
            OsLog.WriteDebugMessage("userchanged: Enter method", Level.Info);

            if (OsCfg.IsWindows())
            {
                try
                {
                    user = GetActiveUserWindows("userchanged: ");
                }
                catch (Exception ex)
                {
                    OsLog.WriteMessage("userchanged: Unable to get current user: " + ex.Message);
                }
            }
            else if (OsCfg.IsLinux() || OsCfg.IsMacOsX())
            {
                OsLog.WriteMessage("userchanged: ***Linux and Mac not figured out yet***", Level.Info);
            }
            else
            {
                throw new NotSupportedException("operating system is not supported");
            }

            if (user != null)
            {
                UserChanged(true, user);
            }
            OsLog.WriteDebugMessage("userchanged: Exit method", Level.Info);
        }

        static User GetActiveUserWindows(string logPrefix, string checkUserActive = null)
        {
            User user = null;

            var ptrStart = IntPtr.Zero;
            var cnt = 0;
            var sizeWtsSessionInfoW = Marshal.SizeOf(typeof(WtsSessionInfoW));

            try
            {
                OsLog.WriteDebugMessage(logPrefix + "enter GetActiveUserWindows - WTSGetActiveConsoleSessionId: " + WTSGetActiveConsoleSessionId().ToString(CultureInfo.InvariantCulture), Level.Info);

                if (WTSEnumerateSessionsW(IntPtr.Zero, 0, 1, ref ptrStart, ref cnt) == 0)
                {
                    OsLog.WriteMessage(logPrefix + "exit GetActiveUserWindows - No session info: " + Marshal.GetLastWin32Error());
                    return null;
                }

                Int64 ptrEnd = (Int64)ptrStart;
                for (int i = 0; i < cnt; i++)
                {
                    var sessionInfoT = (WtsSessionInfoW)Marshal.PtrToStructure((IntPtr)ptrEnd, typeof(WtsSessionInfoW));
                    ptrEnd += sizeWtsSessionInfoW;

                    if (sessionInfoT.SessionId >= 65536)
                    {
                        OsLog.WriteDebugMessage(logPrefix + "Skip user: " + sessionInfoT.SessionId.ToString(CultureInfo.InvariantCulture), Level.Info);
                        continue;
                    }

                    var userT = UserFromSessionIdWindows(logPrefix, sessionInfoT.SessionId);
                    if (userT != null)
                    {
                        if (userT.Active)
                        {
                            OsLog.WriteDebugMessage(logPrefix + "Active user: " + userT.ToString(), Level.Info);
                            if (!string.IsNullOrEmpty(checkUserActive))
                            {
                                if (userT.Name == checkUserActive)
                                {
                                    user = userT;
                                    break;
                                }
                            }
                            else if (user != null)
                            {
                                OsLog.WriteMessage(logPrefix + "Found more than one active users " + user.ToString(), Level.Info);
                            }
                            else
                            {
                                user = userT;
                            }
                        }
                    }
                }
            }
            catch
            {
                OsLog.WriteMessage(logPrefix + "Unable to parse all session info " + (user == null ? "null" : user.SessionId.ToString(CultureInfo.InvariantCulture)), Level.Info);
            }
            finally
            {
                if (ptrStart != IntPtr.Zero)
                {
                    WTSFreeMemory(ptrStart);
                }
            }

            OsLog.WriteDebugMessage(logPrefix + "exit GetActiveUserWindows", Level.Info);
            return user;
        }

        static User UserFromSessionId(int sessionId)
        {
            User user = null;
            OsLog.WriteDebugMessage("userchanged: enter UserFromSessionId", Level.Info);

            if (OsCfg.IsWindows())
            {
                user = UserFromSessionIdWindows("userchanged: ", sessionId);
            }
            else if (OsCfg.IsLinux() || OsCfg.IsMacOsX())
            {
                OsLog.WriteMessage("userchanged: ***Linux and Mac not figured out yet***", Level.Info);
            }
            else
            {
                throw new NotSupportedException("operating system is not supported");
            }
            OsLog.WriteDebugMessage("userchanged: exit UserFromSessionId", Level.Info);
            return user;
        }

        static User UserFromSessionIdWindows(string logPrefix, int sessionId)
        {
            var ptr = IntPtr.Zero;
            uint bytesRead = 0;

            var user = new User(sessionId: sessionId);
            OsLog.WriteDebugMessage(logPrefix + "enter UserFromSessionIdWindows", Level.Info);

            try
            {
                if (WTSQuerySessionInformationW(IntPtr.Zero, user.SessionId, WtsInfo.UserName, out ptr, out bytesRead))
                {
                    try
                    {
                        if (bytesRead > 0)
                        {
                            user.Name = Marshal.PtrToStringUni(ptr);
                        }
                    }
                    catch
                    {
                        OsLog.WriteMessage(logPrefix + "Error reading user name for " + user.ToString() + ": " + bytesRead.ToString(CultureInfo.InvariantCulture), Level.Info);
                    }
                    WTSFreeMemory(ptr);
                }
                else
                {
                    OsLog.WriteDebugMessage(logPrefix + "session not found (" + Marshal.GetLastWin32Error() + "): " + user.ToString(), Level.Info);
                    return null;
                }

                if (WTSQuerySessionInformationW(IntPtr.Zero, user.SessionId, WtsInfo.ConnectState, out ptr, out bytesRead))
                {
                    try
                    {
                        if (bytesRead > 0)
                        {
                            user.State = (int)Marshal.PtrToStructure(ptr, typeof(int));
                            user.Active = user.State == (int)WtsConnectState.Active;
                        }
                    }
                    catch
                    {
                        OsLog.WriteMessage(logPrefix + "error reading state " + user.ToString() + ": " + bytesRead.ToString(CultureInfo.InvariantCulture), Level.Info);
                    }
                    WTSFreeMemory(ptr);
                }
            }
            catch
            {
                OsLog.WriteMessage(logPrefix + "error reading session info " + user.ToString(), Level.Info);
                return null;
            }

            if (string.IsNullOrEmpty(user.Name))
            {
                OsLog.WriteDebugMessage(logPrefix + "user name not valid: " + user.ToString(), Level.Info);
                return null;
            }
            OsLog.WriteDebugMessage(logPrefix + "exit UserFromSessionIdWindows - user: " + user.ToString(), Level.Info);
            return user;
        }

        class Action
        {
            public Action(Action.ActionType type, int sessionId = -1)
            {
                Type = type;
                SessionId = sessionId;
            }
            public enum ActionType
            {
                Pause,
                Start,
                Stop,
                LogOn,
                LogOff,
                LogOffForce
            }
            public ActionType Type { get; set; }
            public int SessionId { get; set; }
        }

        class User
        {
            public User(int sessionId = -1, string name = "", bool active = false)
            {
                SessionId = sessionId;
                Name = name;
                Active = active;
                State = -1;
            }

            public int SessionId { get; set; }
            public string Name { get; set; }
            public bool Active { get; set; }
            public int State { get; set; }

            public override string ToString()
            {
                return SessionId.ToString(CultureInfo.InvariantCulture) + "," + Name + "," + Active.ToString() + "," + State.ToString(CultureInfo.InvariantCulture);
            }
        }

        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_bw != null)
                {
                    _bw.Dispose();
                    _bw = null;
                }

                if (_event != null)
                {
                    _event.Close();
                    _event = null;
                }
            }
        }

        #endregion

        #region Interface Methods

        InterfaceStatus InterfaceLoad(InterfaceLoadType interfaceloadtype, bool sendCurrentUser)
        {
            bool monitorBackground = false;
            OsLog.WriteDebugMessage("Enter method", Level.Info);

            if (_oslexiconentry != null)
            {
                OsLog.WriteMessage("InterfaceLoad() was already called", Level.Info);
                return InterfaceStatus.Success;
            }
            InterfaceUnload();

            string modulePath = OsFile.PathSet(Path.GetDirectoryName(Program.ProcessFileName));
            modulePath = OsFile.PathAppend(modulePath, "device.dll");
            _oslexiconentry = new OsLexiconEntry();
            if (!_oslexiconentry.Load(modulePath, "DeviceEvent", "KAS", "DEV"))
            {
                OsLog.WriteMessage("unable to load the dll: " + modulePath, Level.Info);
                _oslexiconentry = null;
                return InterfaceStatus.Fail;
            }

            var command = new OsXmlTask.Command("interfaceopen");

            command.Arguments.Add(new OsXmlTask.Argument("callername", "solrodor"));
            switch (interfaceloadtype)
            {
                case InterfaceLoadType.Desktop:
                    _monitorName = "register";
                    command.Arguments.Add(_oslexiconentry.SetEventCallback(InterfaceLexiconEventMethod, true, "registercallback", "events", 0));
                    break;

                case InterfaceLoadType.DesktopUser:
                    _monitorName = "monitor";
                    command.Arguments.Add(_oslexiconentry.SetEventCallback(InterfaceLexiconEventMethod, false, "monitor", "events", 0));
                    break;

                case InterfaceLoadType.GetStatus:
                    _monitorName = "";
                    command.Arguments.Add(new OsXmlTask.Argument("monitor", ""));
                    break;

                case InterfaceLoadType.Service:
                    if (Program.RunInNewMode(true))
                    {
                        _monitorName = "";
                        command.Arguments.Add(new OsXmlTask.Argument("monitor", ""));
                        monitorBackground = true;
                    }
                    else
                    {
                        _monitorName = "monitor";
                        command.Arguments.Add(_oslexiconentry.SetEventCallback(InterfaceLexiconEventMethod, false, "monitor", "events", 0));
                    }
                    break;

                default:
                    throw new NotSupportedException("missing case statement");
            }

            var task = new OsXmlTask(_taskId++, command);
            var reply = _oslexiconentry.SendTask(task);

            switch (reply.ReplyStatus)
            {
                case OsXmlTask.Status.Uninstall:
                    OsLog.WriteDebugMessage("no longer needed", Level.Info);
                    InterfaceUnload();
                    return InterfaceStatus.Uninstall;

                case OsXmlTask.Status.NotConfigured:
                case OsXmlTask.Status.Success:
                    {
                        if (reply.ReplyStatus == OsXmlTask.Status.NotConfigured)
                        {
                            OsLog.WriteDebugMessage("no scanner is configured at this time", Level.Info);
                            if (monitorBackground)
                            {
                                OsLog.WriteDebugMessageAlways("Service is not needed, so unload DLL");
                                InterfaceUnload();
                                return InterfaceStatus.NotNeeded;
                            }
                        }

                        if (sendCurrentUser)
                        {
                            SendCurrentUser();
                        }

                        if (!InterfaceMonitorStart())
                        {
                            OsLog.Console.WriteMessage("Monitor Start failed");
                            InterfaceUnload();
                            return InterfaceStatus.Fail;
                        }

                        OsLog.WriteDebugMessage("Exit method", Level.Info);
                        return InterfaceStatus.Success;
                    }
                default:
                    OsLog.WriteMessage("<interfaceopen> failed: " + reply.ReplyStatus, Level.Info);
                    InterfaceUnload();
                    return InterfaceStatus.Fail;
            }
        }

        void InterfaceUnload()
        {
            InterfaceMonitorStop();

            if (_oslexiconentry != null)
            {
                var task = new OsXmlTask(_taskId++, new OsXmlTask.Command("interfaceclose"));
                var reply = _oslexiconentry.SendTask(task);
                if (reply.ReplyStatus != OsXmlTask.Status.Success)
                {
                    OsLog.WriteMessage("<interfaceclose> failed: " + reply.ReplyStatus, Level.Info);
                }
                _oslexiconentry.Unload();
                _oslexiconentry = null;
            }

            _taskId = 1;
        }

        void UserChanged(bool loggedOn, User user)
        {
            OsLog.WriteDebugMessage("userchanged: enter UserChanged (user:" + (user != null) + " _oslexiconentry:" + (_oslexiconentry != null) + ")", Level.Info);

            if (user == null)
            {
                OsLog.WriteDebugMessage("userchanged: exit UserChanged - No user info supplied", Level.Info);
                return;
            }

            if (_oslexiconentry != null)
            {
                var command = new OsXmlTask.Command("userchanged");

                command.Arguments.Add(new OsXmlTask.Argument("loggedin", OsXmlTask.Argument.ToTrueFalse(loggedOn)));
                command.Arguments.Add(new OsXmlTask.Argument("sessionid", user.SessionId.ToString(CultureInfo.InvariantCulture)));
                command.Arguments.Add(new OsXmlTask.Argument("username", user.Name));

                var task = new OsXmlTask(_taskId++, command);
                var reply = _oslexiconentry.SendTask(task);
                if ((reply.ReplyStatus != OsXmlTask.Status.Success) && (reply.ReplyStatus != OsXmlTask.Status.NotConfigured))
                {
                    OsLog.WriteMessage("userchanged: <userchanged> failed: " + reply.ReplyStatus, Level.Info);
                }
            }
            OsLog.WriteDebugMessage("userchanged: exit UserChanged", Level.Info);
        }

        bool InterfaceMonitorStart()
        {
            OsLog.WriteDebugMessage("Enter method", Level.Info);

            if (string.IsNullOrEmpty(_monitorName))
            {
                OsLog.WriteDebugMessage("nothing to monitor", Level.Info);
                return true;
            }

            if (_oslexiconentry == null)
            {
                OsLog.WriteMessage("InterfaceLoad() was not called", Level.Info);
                return false;
            }
            if (_isMonitorStarted)
            {
                OsLog.WriteMessage("InterfaceMonitorStart() was already called, so not doing it again", Level.Info);
                return true;
            }

            // start monitor(s)
            var task = new OsXmlTask(_taskId++, new OsXmlTask.Command(_monitorName + "begin"));
            var reply = _oslexiconentry.SendTask(task);
            if (reply.ReplyStatus != OsXmlTask.Status.Success)
            {
                OsLog.WriteMessage("<" + _monitorName + "begin> failed: " + reply.ReplyStatus, Level.Info);
                return false;
            }
            _isMonitorStarted = true;

            OsLog.WriteDebugMessage("Exit method", Level.Info);
            return true;
        }

        void InterfaceMonitorStop()
        {
            if (!_isMonitorStarted || string.IsNullOrEmpty(_monitorName))
            {
                return;
            }

            // stop monitor(s)
            if (_oslexiconentry != null)
            {
                var task = new OsXmlTask(_taskId++, new OsXmlTask.Command(_monitorName + "end"));
                var reply = _oslexiconentry.SendTask(task);
                if (reply.ReplyStatus != OsXmlTask.Status.Success)
                {
                    OsLog.WriteMessage("<" + _monitorName + "end> failed: " + reply.ReplyStatus, Level.Info);
                }
            }
            _isMonitorStarted = false;
        }

        int InterfaceLexiconEventMethod(string xml, int userArg)
        {
            // raise events up
            if (string.IsNullOrEmpty(xml))
            {
                OsLog.Console.WriteMessage("xml data is missing or blank");
                return 0;
            }

            string callback = OsCfg.XmlGetContent(xml, "callback");
            string data = OsCfg.XmlGetContent(callback, "event");
            if (string.IsNullOrEmpty(data))
            {
                OsLog.Console.WriteMessage("xml data is missing event info\r\n" + xml);
                return 0;
            }

            OsLog.Console.WriteDebugMessage("received event: " + data);
            switch (data)
            {
                case "filtersupdated":
                    // stop/start
                    OsLog.WriteDebugMessageAlways("received <filtersupdated> from DeviceEvent DLL");
                    ActionAdd(new Action(Action.ActionType.Pause), false);
                    ActionAdd(new Action(Action.ActionType.Start));
                    break;
                default:
                    OsLog.Console.WriteDebugMessage("event ignored");
                    break;
            }
            return 0;
        }

        #endregion
    }
}
