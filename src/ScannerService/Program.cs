/*
 * Starts the service executable, reads its command line into one chosen action plus option flags,
 * and runs that action. The action can be the Windows service, a desktop mode, showing usage, or
 * an install, start, stop or uninstall step handled through ProjectInstaller. ProcessCommandLine
 * and SetAction fill the static fields, then Main switches on _action and, for install and
 * uninstall, calls HandleInstall or HandleUninstall. Those two may relaunch this executable with a
 * rebuilt argument list and leave the work to the child. Shared process facts such as
 * ProcessFileName are set in Main before parsing, because later steps read them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.ServiceProcess;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Text;

using Velneto.LorsaTix.OS;
using Velneto.LorsaTix.OS.Logging;

namespace Velneto.LorsaTix.ScannerService
{
    static class Program
    {
        /// <summary>
        /// Kept equal to the uniquename value inside the arguments string that Main passes to
        /// OsCfg.OsServicesStart.
        /// </summary>
        public const string UniqueName = "solrodor";

        #region cmdline
        /// <summary>
        /// Normal is the starting value, and SetAction treats it as "no action chosen yet". None is
        /// never assigned.
        /// </summary>
        private static Action _action = Action.Normal;
        /// <summary>
        /// Cleared by -nd and passed to ProjectInstaller.Uninstall. It is also forwarded to a
        /// relaunched -uw child as " -nd" when false.
        /// </summary>
        private static bool _doDelete = true;
        /// <summary>
        /// Set only by -f. An empty value means no file was given, and HandleUninstall then skips
        /// both the relaunch and the wait.
        /// </summary>
        private static string _fileToWaitFor = "";

        /// <summary>
        /// HandleUninstall's wait loop decrements this field once per second, so after the wait it
        /// no longer holds the value that was parsed.
        /// </summary>
        private static int _waitInSecondsForFile  = 300;  // how long to wait for file to be removed for intermediate relaunch during uninstall
        private static int _waitInSecondsForStart =  20;  // how long to wait for service to start
        private static int _waitInSecondsForStop  =  20;  // how long to wait for service to stop

        /// <summary>
        /// Read only by the Normal, Desktop and DesktopUser branches of Main.
        /// </summary>
        private static bool _doConsole = false;  // -c

        /// <summary>
        /// The service side and the non-service side test the OsCfg.UseUsersFolder result in
        /// different ways, so the same configuration can give different answers to each.
        /// </summary>
        public static bool RunInNewMode(bool isService)
        {
            if (isService)  // is this really the service
            {
                // Masks out the V4-compat bit and tests it alone, so other bits in the returned
                // value do not change the result.
                return (OsCfg.UseUsersFolder(true) & OsCfg.UseUsersFolderBitfields.MODE_FLAG_V4COMPAT) == OsCfg.UseUsersFolderBitfields.MODE_FLAG_V4COMPAT;
            }
            else
            {
                // Compares the whole value with MODE_ENABLED, so any extra bit set alongside it
                // makes this false. SaveUsername uses the same test.
                return (OsCfg.UseUsersFolder(false) == OsCfg.UseUsersFolderBitfields.MODE_ENABLED);
            }
        }

        /// <summary>
        /// Set once in Main from the program assembly's location. HandleInstall compares it with
        /// its full path, HandleUninstall relaunches it, and usage prints its file name.
        /// </summary>
        public static string ProcessFileName { get; set; }
        /// <summary>
        /// These four are filled in Main before ProcessCommandLine runs and are only logged in this
        /// class.
        /// </summary>
        public static string ProcessName { get; set; }
        public static int ProcessId { get; set; }
        public static int ProcessSessionId { get; set; }
        public static string UserName { get; set; }

        private enum Action
        {
            None,                   // we didn't run at all
            Normal,                 // no action, just run normally
            Usage,                  // bad command, show usage
            // the following often combined "nd/nx/wf/ws", "c" (only for desktop modes)
            Install,                // install the service (and Desktop), then start service
            InstallNoDt,            // install the service, then start service, installed as Service only 
            Uninstall,              // uninstall the service
            UninstallStopRelaunchWait, // if needed, stop svc, relaunch, them wait
            UninstallWait,          // if needed, wait for file to be deleted, then uninstall/re-start
            UinstallForce,          // always uninstall
            OnlyInstall,            // only install the service
            OnlyInstallNoDt,        // only install the service
            OnlyStart,              // only start the service
            OnlyStop,               // only stop the service

            Desktop,                // do as little as possible, 1 per machine
            DesktopUser             // do as little as possible, 1 per user
        }

        /// <summary>
        /// Walks the arguments once, left to right. Flags set fields directly, action options go
        /// through SetAction, and any bad input sets Usage. Parsing continues after an error, so
        /// every argument is still logged or consumed.
        /// </summary>
        private static void ProcessCommandLine( string[] args )
        {
            string totalargs = "";
            // Builds the logged form with a leading space per argument, e.g. ["-i","-ws","30"]
            // becomes " -i -ws 30".
            for (int i = 0; i < args.Length; i++)
            {
                totalargs += " ";
                totalargs += args[i];
            }
            OsLog.WriteDebugMessageAlways("arguments:" + totalargs);

            for (int i = 0; i < args.Length; i++)
            {
                // Matching is case-insensitive and ignores surrounding whitespace, so " -i" and
                // "-I" both select install. Option values are read from the raw args[i] instead,
                // so a file path keeps its case.
                string arg = args[i].Trim().ToUpperInvariant();
                switch (arg)
                {
                    case "-H":
                    case "/H":
                    case "-HELP":
                    case "/HELP":
                    case "--HELP":
                    case "-?":
                    case "/?":
                        _action = Action.Usage;
                        break;

                    case "-F":
                        // A value option consumes the following argument. If it is the last
                        // argument, the option is dropped silently and the default stays.
                        if (++i < args.Length)
                            _fileToWaitFor = args[i];
                        break;

                    case "-ND":
                        _doDelete = false;
                        break;

                    case "-WF":
                        // A non-numeric or out-of-range value keeps the default but switches the
                        // action to Usage.
                        if (++i < args.Length)
                            _waitInSecondsForFile = GetNumber( args[i], _waitInSecondsForFile );
                        break;

                    case "-WS":
                        if (++i < args.Length)
                            _waitInSecondsForStart = GetNumber( args[i], _waitInSecondsForStart );
                        break;

                    case "-WX":
                        if (++i < args.Length)
                            _waitInSecondsForStop = GetNumber( args[i], _waitInSecondsForStop );
                        break;

                    case "-C":
                    case "-T":
                        _doConsole = true;
                        break;

                    case "-I":
                        SetAction( Action.Install );
                        break;

                    case "-IND":
                        SetAction( Action.InstallNoDt );
                        break;

                    case "-U":
                        SetAction( Action.Uninstall );
                        break;

                    case "-UXRW":
                        SetAction( Action.UninstallStopRelaunchWait );
                        break;

                    case "-UW":
                        SetAction( Action.UninstallWait );
                        break;

                    case "-UF":
                        SetAction( Action.UinstallForce );
                        break;

                    case "-OI":
                        SetAction( Action.OnlyInstall );
                        break;

                    case "-OIND":
                        SetAction( Action.OnlyInstallNoDt );
                        break;

                    case "-OS":
                        SetAction( Action.OnlyStart );
                        break;

                    case "-OX":
                        SetAction( Action.OnlyStop );
                        break;

                    // The choice between the per-user and the per-machine desktop mode is made
                    // here, at parse time, with the non-service test.
                    case "-D":
                        if (RunInNewMode(false))
                            SetAction( Action.DesktopUser );
                        else
                            SetAction( Action.Desktop );
                        break;

                    // _action is set directly rather than through SetAction. Any later action
                    // option then finds a non-Normal value and is rejected too.
                    default:
                        OsLog.WriteMessage( "unexpected command-line option: " + args[i] );
                        _action = Action.Usage;
                        break;
                }
            }
        }

        /// <summary>
        /// Allows only one action per command line. For "-i -u" the second call sees Install, logs
        /// both names and switches to Usage. The same happens when an earlier help option or parse
        /// error has already set Usage. Help options that come later overwrite any action directly.
        /// </summary>
        private static bool SetAction( Action action )
        {
            if ( _action != Action.Normal )
            {
                OsLog.WriteMessage( "cannot do two actions: " + _action.ToString() + " " + action.ToString() );
                _action = Action.Usage;
                return false;
            }

            _action = action;
            OsLog.WriteDebugMessageAlways( "Action: " + action.ToString() );
            return true;
        }

        /// <summary>
        /// Parses with the invariant culture and accepts negative numbers. For "abc"
        /// (FormatException) or "99999999999" (OverflowException) it sets Usage and returns
        /// defaultValue.
        /// </summary>
        private static int GetNumber( string arg, int defaultValue )
        {
            try
            {
                return Convert.ToInt32( arg, CultureInfo.InvariantCulture );
            }
            catch ( FormatException fe )
            {
                OsLog.WriteMessage( "Exception: " + fe.Message );
                _action = Action.Usage;
            }
            catch ( OverflowException oe )
            {
                OsLog.WriteMessage( "Exception: " + oe.Message );
                _action = Action.Usage;
            }

            return defaultValue;
        }

        /// <summary>
        /// if we were not launched with our full path, re-run ourselves with it and
        /// let that process do the install
        /// </summary>
        private static bool HandleInstall()
        {
            // Returns true when this process should go on and install itself, and false when a
            // child process has been given the install. Only the four install actions are valid
            // here, because Main never calls this for OnlyStart.
            string opt;
            // Maps the parsed action back to its command-line option so the child repeats exactly
            // the same install.
            switch (_action)
            {
                case Action.Install:        opt = "-i";     break;
                case Action.InstallNoDt:    opt = "-ind";   break;
                case Action.OnlyInstall:    opt = "-oi";    break;
                case Action.OnlyInstallNoDt: opt = "-oind";  break;
                default: throw new NotSupportedException("unsupported action");
            }

            string origName = ProcessFileName;
            // The name this process was started with is compared to its full path after
            // OsFile.PathSet. A launch through a relative path gives a mismatch and leads to the
            // relaunch.
            string fullName = OsFile.PathSet( Path.GetFullPath(origName) );
            OsLog.WriteDebugMessage( "Orig: <" + origName + "> Full: <" + fullName + ">");
            if ( origName == fullName )
            {
                OsLog.WriteDebugMessage( "File names match, so just continue on");
                return true;
            }

            OsLog.WriteDebugMessageAlways("File names do NOT match - re-run with proper name");
            // Only the install option and -ws are forwarded, e.g. "-i -ws 20" with the defaults.
            // -c and other flags do not reach the child.
            string command = opt + " -ws " + _waitInSecondsForStart.ToString( CultureInfo.InvariantCulture );
            using ( Process processToWaitOn = new Process() )
            {
                processToWaitOn.StartInfo = new ProcessStartInfo( fullName, command );
                OsLog.WriteDebugMessage( "run ourselves: " + fullName + " " + command );
                try{
                    if ( processToWaitOn.Start() )
                    {
                        // Waits at most 180000 ms, which is three minutes, for the child to
                        // finish.
                        if (processToWaitOn.WaitForExit(180000))
                                OsLog.WriteDebugMessage("   the launched process has completed");
                        else    OsLog.WriteDebugMessage("   the launched process did NOT finish in time");
                        // Reports the work as done elsewhere whether or not the child finished in
                        // time, so this process never installs as well.
                        return false;
                    }
                    else OsLog.WriteMessage("   could not re-start ourseleves");
                }
                catch (Exception e)
                {
                    OsLog.WriteMessage("   exception starting ourselves " + e.Message);
                    // These three exception types fall through to the return true below, so this
                    // process installs by itself. Any other exception reaches Main's handler and
                    // the exit code -1.
                    if (!(e is System.InvalidOperationException ||           // if process was never launched
                          e is System.ComponentModel.Win32Exception ||       // if something with file bad
                          e is System.ObjectDisposedException))              // launched process already gone
                        throw;
                }
            }

            // Reached when the child could not be started, so the install runs in the current
            // process instead.
            return true;
        }

        /// <summary>
        /// Has three steps: an optional stop and relaunch, an optional wait for _fileToWaitFor to
        /// disappear, and then either uninstall or restart, depending on
        /// BackgroundProcess.StillNeeded. A -uxrw run with -f normally ends after the first step
        /// and leaves the rest to its -uw child.
        /// </summary>
        private static void HandleUninstall()
        {
            // -uxrw without -f skips the stop and the relaunch. Because the wait also needs a
            // file, the flow goes straight to the still-needed check.
            if ( _action == Action.UninstallStopRelaunchWait && !String.IsNullOrEmpty(_fileToWaitFor) )
            {
                OsLog.WriteDebugMessageAlways("Stop prior relaunch");
                // The service is stopped before the relaunch. A stop failure is only logged, and
                // the relaunch goes ahead anyway.
                if (!ProjectInstaller.Stop(_waitInSecondsForStop))
                    OsLog.WriteMessage("***Unable to stop service");

                OsLog.WriteDebugMessageAlways( "Relaunch" );

                string fileName = OsFile.PathSet(ProcessFileName);
                // The child is told to wait for the file with -uw and gets the same -wf, -ws and -nd
                // values, so it waits and then uninstalls or restarts by itself. The file path is
                // wrapped in quotes so a path with spaces stays one argument.
                string command = "-uw -f \"" + _fileToWaitFor + "\" -wf " + _waitInSecondsForFile.ToString( CultureInfo.InvariantCulture )
                               + " -ws " + _waitInSecondsForStart.ToString( CultureInfo.InvariantCulture )
                               + ( _doDelete ? "" : " -nd" );
                using ( Process processToWaitOn = new Process() )
                {
                    processToWaitOn.StartInfo = new ProcessStartInfo( fileName, command );
                    OsLog.WriteDebugMessage("run ourselves: " + fileName + " " + command);
                    try{
                        // On a successful start this process returns at once and leaves the
                        // waiting to the child. On failure it falls through and does the wait and
                        // uninstall itself.
                        if ( processToWaitOn.Start() )
                              return;
                        else OsLog.WriteMessage( "   could not start driver" );
                    }
                    catch (Exception e)
                    {
                        OsLog.WriteMessage("   exception starting ourselves " + e.Message);
                        if (!(e is System.InvalidOperationException ||           // if process was never launched
                              e is System.ComponentModel.Win32Exception ||       // if something with file bad
                              e is System.ObjectDisposedException))              // launched process already gone
                            throw;
                    }
                }
            }

            // Runs for -uw, and for -uxrw when the relaunch did not happen. If no file was given
            // there is nothing to wait on.
            if ( _action == Action.UninstallStopRelaunchWait ||
                 _action == Action.UninstallWait )
            {
                if ( !String.IsNullOrEmpty(_fileToWaitFor) )
                {
                    OsLog.WriteDebugMessageAlways( "wait for file to be deleted: " + _fileToWaitFor );
                    // Polls about once per second. With -wf 300 there are up to 300 checks over
                    // roughly five minutes, and a file that is already gone ends the wait on the
                    // first check.
                    do
                    {
                        if (!File.Exists( _fileToWaitFor ))
                        {
                            OsLog.WriteDebugMessageAlways( "file is gone" );
                            break;
                        }

                        Thread.Sleep( 1000 ); _waitInSecondsForFile--;

                    } while (_waitInSecondsForFile > 0);

                    // Reaching zero is taken to mean the wait timed out. The uninstall-or-restart
                    // step below runs either way.
                    if ( _waitInSecondsForFile <= 0 )
                        OsLog.WriteMessage( "file never deleted: " + _fileToWaitFor );
                }
            }

            OsLog.WriteDebugMessageAlways("see if still needed");
            // Plain -u acts only when nothing else still needs the service. If something does, -u
            // does nothing further.
            if ( !BackgroundProcess.StillNeeded() )  // see if still needed by something else
            {
                OsLog.WriteDebugMessageAlways("no longer needed so uninstall" );
                if (!ProjectInstaller.Uninstall(_doDelete))
                    OsLog.WriteMessage("***Unable to uninstall");
            }
            else
            {
                // Only the wait variants restart, because only they stopped the service, directly
                // or in a parent -uxrw process.
                if ( _action == Action.UninstallStopRelaunchWait ||
                     _action == Action.UninstallWait )
                {
                    OsLog.WriteDebugMessageAlways("restart service" );
                    if (!ProjectInstaller.Start(_waitInSecondsForStart))
                        OsLog.WriteMessage("***Unable to start service");
                }
            }
        }
        #endregion

        #region legacy Main
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            #region boot dependency aide for traceability
            // Runs before logging is set up. When the environment variable names a folder, it
            // writes a timestamped marker file whose text depends on Environment.UserInteractive.
            // The empty catch keeps any failure here from stopping startup.
            try  // for diagnostics to have evidence of guaranteed start sequence
            {
                string sTheFolder = System.Environment.GetEnvironmentVariable("KDS_SOLRODORSTARTED");
                if (!System.String.IsNullOrEmpty(sTheFolder))
                {
                    System.IO.File.WriteAllText(
                        System.IO.Path.Combine(
                            sTheFolder,
                            "solrodorstarted_" + DateTime.Now.ToString("yyyyMMddHHmmssffffff") + ".txt"),
                        Environment.UserInteractive ? "deskop" : "service");
                }
            }
            catch { }
            #endregion

            #region boot delay aide
            // The environment value is a delay in milliseconds for Thread.Sleep. A non-numeric
            // value is ignored, and any exception is swallowed.
            try  // if desired for testing (must never be around for production)
            {
                string sDelay = System.Environment.GetEnvironmentVariable("KDS_SOLRODORDELAY");
                if (!System.String.IsNullOrEmpty(sDelay))
                {
                    int iDelay;
                    if (int.TryParse(sDelay, out iDelay))
                    {
                        System.Threading.Thread.Sleep(iDelay);
                    }
                }
            }
            catch { }
            #endregion

            // OsServicesStart opens OS services and logging, using an XML arguments string whose
            // uniquename equals UniqueName. It has to come first, because every later step logs
            // through OsLog.
            try
            {
                // Code here should instantiate objects used by everything in the running process.
                OsCfg.OsServicesStart("<arguments>\n\t<uniquename>solrodor</uniquename>\n\t<entity>application</entity>\n\t<loglevel>0</loglevel>\n</arguments>");

                // The process facts are captured before ProcessCommandLine, so its logging and the
                // install and uninstall handlers can use them.
                Process currentProcess = Process.GetCurrentProcess();
                ProcessName = currentProcess.ProcessName;
                ProcessId = currentProcess.Id;
                ProcessSessionId = currentProcess.SessionId;
                try
                {
                    // The program's own assembly, not the process's main module, which under Mono
                    // is the runtime. The path is needed by install, relaunch and usage, so a
                    // failure is rethrown and the run ends with -1.
                    ProcessFileName = typeof(Program).Assembly.Location;
                }
                catch
                {
                    OsLog.WriteMessage("unable to get our process path");
                    throw;
                }
                
                OsLog.WriteDebugMessageAlways("our process: " + ProcessName + " (" + ProcessId.ToString(CultureInfo.InvariantCulture) + ", " + ProcessSessionId.ToString( CultureInfo.InvariantCulture) + ") <" + ProcessFileName + ">");

                UserName = Environment.UserName;
                OsLog.WriteDebugMessageAlways("our user: " + UserName);

                // After this call _action holds exactly one Action value, and the switch below
                // runs it.
                ProcessCommandLine( args );

                switch ( _action )
                {
                // Every Action member has a case below, so this is reached only if a member is
                // added without a matching case.
                default:
                    throw new NotSupportedException( "missing action" );

                    // --------------------------
                    #region base functionality

                    case Action.None:
                        OsLog.WriteDebugMessageAlways("Nothing was done");
                        break;

                    case Action.Usage:	// -h, -?, --help, /h, /?, /help
                        string help = "\n\nUsage: " + System.IO.Path.GetFileName(ProcessFileName) + " [opt [flags]] | [-c]\n"
                            + "\n   where 'opt' is one of following:"
                            + "\n   --------------------------------"
                            + "\n      -i     install the service (and Desktop) and start them"
                            + "\n                -ws is optional"
                            + "\n      -ind   install the service (no Desktop) and start it"
                            + "\n                -ws is optional"
                            + "\n      -u     if no longer needed, uninstall the service (and Desktop)"
                            + "\n                -nd is optional"
                            + "\n      -uxrw  stop the service (and Desktop), re-launch this program"
                            + "\n             with '-uw', then immediately exit (waiting is done in"
                            + "\n             separate process)"
                            + "\n                -f is required; -wf, -wx, -ws & -nd are optional"
                            + "\n      -uw    wait for given file to be deleted, then uninstall service"
                            + "\n             (and Desktop) if not need or restart service (and Desktop"
                            + "\n             if task exists) if still needed"
                            + "\n                -f is required; -wf, -ws & -nd are optional"
                            + "\n      -uf    uninstall the service (and Desktop), no matter what"
                            + "\n                -nd is optional"
                            + "\n      -oi    only install the service (and Desktop), do not start them"
                            + "\n      -oind  only install the service (no Desktop), do not start it"
                            + "\n      -os    only start the service (and Desktop if task exists), but"
                            + "\n             it must already be installed"
                            + "\n                -ws is optional"
                            + "\n      -ox    only stop the service (and Desktop), if they are running"
                            + "\n                -wx is optional"
                            + "\n      -d     run in desktop mode (for Windows to launch apps)"
                            + "\n                -c is optional"
                            + "\n"
                            + "\n   where 'flag' is one of following:"
                            + "\n   --------------------------------"
                            + "\n      -f     file"
                            + "\n      -wf    override # secs to wait for file to be deleted"
                            + "\n      -ws    override # secs to wait for service to start"
                            + "\n      -wx    override # secs to wait for service to stop"
                            + "\n      -nd    no delete for uninstall"
                            + "\n      -c     run in a console (only valid by itself or with -d)"
                            + "\n";
                        // The help text goes through OsLog.Console, which is opened just for this
                        // message and closed right after.
                        OsLog.Console.Start();
                        OsLog.Console.WriteMessage(help, false);
                        OsLog.Console.Stop();
                        break;

                    case Action.Normal:  // just launch the service
                        // With no action option this runs the service. -c or -t hosts the same
                        // code through ConsoleMode instead of the service control manager.
                        if ( _doConsole )
                        {
                            OsLog.WriteDebugMessageAlways("Run in service mode, with console");
                            ConsoleMode.Run( InterfaceLoadType.Service );
                        }
                        else
                        {
                            OsLog.WriteDebugMessageAlways("Run in service mode");
                            // ServiceBase.Run blocks until the service stops, so the "completed"
                            // log line below marks the end of the service run.
                            ServiceBase.Run(new ServiceBase[] { new SolroDor()});
                        }
                        OsLog.WriteDebugMessageAlways("Service mode completed");
                        break;

                    case Action.Desktop:  // launch WINAPI message looper for global hotkeys, then launch service
                        if ( _doConsole )
                        {
                            OsLog.WriteDebugMessageAlways("Run in desktop mode, 1 per PC, with console");
                            ConsoleMode.Run( InterfaceLoadType.Desktop );
                        }
                        else
                        {
                            OsLog.WriteDebugMessageAlways("Run in desktop mode, 1 per PC");
                            DesktopModeForm.Run( InterfaceLoadType.Desktop );
                        }
                        OsLog.WriteDebugMessageAlways("Desktop mode completed");
                        break;

                    case Action.DesktopUser:  // launch WINAPI message looper for global hotkeys, then launch service
                        // Stores the user name in the common folder before the per-user desktop
                        // starts.
                        SaveUsername();
                        if ( _doConsole )
                        {
                            OsLog.WriteDebugMessageAlways("Run in desktop mode, 1 per user, with console");
                            ConsoleMode.Run( InterfaceLoadType.DesktopUser );
                        }
                        else
                        {
                            OsLog.WriteDebugMessageAlways("Run in desktop mode, 1 per user");
                            DesktopModeForm.Run( InterfaceLoadType.DesktopUser );
                        }
                        OsLog.WriteDebugMessageAlways("Desktop mode completed");
                        break;

                    #endregion

                    // --------------------------
                    #region install functions

                    case Action.Install:
                    case Action.InstallNoDt:
                    case Action.OnlyInstall:
                    case Action.OnlyInstallNoDt:
                    case Action.OnlyStart:
                        OsLog.WriteDebugMessageAlways("Install/Start begin");

                        // This builds five combinations: -i installs with desktop and starts, -ind
                        // installs without desktop and starts, -oi installs with desktop only,
                        // -oind installs without desktop only, and -os only starts.
                        if ( _action != Action.OnlyStart )
                        {
                            if (!HandleInstall())
                            {
                                OsLog.WriteDebugMessageAlways("Install/Start request completed, actually done in other process");
                                break;
                            }

                            // The return value is ignored here. The call is made for its effects
                            // before install: the device module is asked for its status, and an
                            // uninstall answer is acted on.
                            BackgroundProcess.StillNeeded();

                            // Only -i and -oi request the desktop part. The NoDt variants pass
                            // false.
                            bool wantDesktop = (_action == Action.Install || _action == Action.OnlyInstall);
                            OsLog.WriteDebugMessageAlways( "install: " + wantDesktop.ToString() );

                            // A failed install is only logged. For -i and -ind the start below is
                            // still attempted.
                            if (!ProjectInstaller.Install(wantDesktop))
                                OsLog.WriteMessage("***Unable to install");
                        }

                        // Install and start failures are logged without changing the exit code, so
                        // the process still returns 0.
                        if ( _action != Action.OnlyInstall && _action != Action.OnlyInstallNoDt )
                        {
                            OsLog.WriteDebugMessageAlways("start" );

                            if (!ProjectInstaller.Start(_waitInSecondsForStart))
                                OsLog.WriteMessage("***Unable to start service");
                        }

                        OsLog.WriteDebugMessageAlways("Install/Start completed");
                        break;

                    #endregion

                    // --------------------------
                    #region uninstall functions

                    case Action.Uninstall:
                    case Action.UninstallStopRelaunchWait:
                    case Action.UninstallWait:
                        OsLog.WriteDebugMessageAlways("Uninstall begin");
                        HandleUninstall();
                        OsLog.WriteDebugMessageAlways("Uninstall completed");
                        break;

                    // Unlike -u, this skips the StillNeeded check and uninstalls every time. -nd
                    // still controls deletion.
                    case Action.UinstallForce:
                        OsLog.WriteDebugMessageAlways("Force uninstall");
                        if (!ProjectInstaller.Uninstall(_doDelete))
                            OsLog.WriteMessage("***Unable to uninstall");
                        OsLog.WriteDebugMessageAlways("Uninstall completed");
                        break;

                    // Stops the service without uninstalling. -wx sets the wait.
                    case Action.OnlyStop:
                        OsLog.WriteDebugMessageAlways("Stop begin");
                        if (!ProjectInstaller.Stop(_waitInSecondsForStop))
                            OsLog.WriteMessage("***Unable to stop service");
                        OsLog.WriteDebugMessageAlways("Stop completed");
                        break;

                    #endregion
                }

                // Both exit paths call OsServicesStop, so services opened at startup are closed
                // whether the run returns 0 or -1.
                OsCfg.OsServicesStop();
                return 0;
            }
            catch ( Exception ex )
            {
                // Logs the message and stack of the exception and one level of inner exception.
                // Deeper inner exceptions are not written.
                if (ex.Message != null) OsLog.WriteMessage(ex.Message);
                if (ex.StackTrace != null) OsLog.WriteMessage("Stack Trace: \r\n" + ex.StackTrace);
                if ( ex.InnerException != null )
                {
                    if (ex.InnerException.Message != null) OsLog.WriteMessage("Inner exception: \r\n" + ex.InnerException.Message);
                    if (ex.InnerException.StackTrace != null) OsLog.WriteMessage("Inner stack trace: \r\n" + ex.InnerException.StackTrace);
                }

                OsLog.WriteMessage("Exiting because of exception");
                // Also reached when OsServicesStart itself throws, in which case OsServicesStop
                // runs without a completed start.
                OsCfg.OsServicesStop();
                return -1;
            }
        }

        /// <summary>
        /// Save the current user name to the common folder.
        /// </summary>
        static private void SaveUsername()
        {
            // Writes only when the non-service per-user test matches MODE_ENABLED exactly and the
            // machine is not a server system. In every other case the method does nothing.
            if ((OsCfg.UseUsersFolder(false) == OsCfg.UseUsersFolderBitfields.MODE_ENABLED) && // when per-user install is active
                !OsCfg.PcIsServerSystem()) // for PCs
            {
                bool needRetry = false;
                // The file is overwritten each time, so it holds only the last user to start
                // per-user desktop mode, as UTF-8 bytes.
                string commonPath = Path.Combine(OsCfg.GetLegacyRootCommonDirectory(), "lastuser.txt");
                byte[] userBytes = Encoding.UTF8.GetBytes(Environment.UserName);
                int retries = 0;
                // Makes at most three write attempts and sleeps one second after each failure,
                // including the last. needRetry is reset at the start of every attempt.
                for (; retries < 3; retries++)  // three retries
                {
                    needRetry = false;
                    try
                    {
                        File.WriteAllBytes(commonPath, userBytes);
                    }
                    catch
                    {
                        needRetry = true;
                    }
                    if (!needRetry)
                        break;
                    System.Threading.Thread.Sleep(1000);
                }
                // retries reaches 3 only when all three attempts failed, because a successful
                // write breaks out of the loop earlier. The failure is logged, and no exception is
                // raised.
                if (retries >= 3)
                {
                    OsLog.WriteMessage("SaveUsername failed on retries...<" + Environment.UserName + "> <" + commonPath + ">");
                }
            }
        }
        #endregion
    }
}
