using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Globalization;
using System.IO;
using Velneto.LorsaTix.OS.Logging;
using Velneto.LorsaTix.OS;

namespace Velneto.LorsaTix.ScannerService
  {
  public class DesktopModeForm : Form
    {
    IContainer components;

    BackgroundProcess _backgroundprocess = null;
    static EventWaitHandle _eventForSingleInstance = null;

    /// <summary>Run the desktop stuff</summary>
    /// <param name="interfaceLoadType">interface load is we are running this in</param>
    public static void Run(InterfaceLoadType interfaceLoadType)
      {
      //  just in case, but should never occur...
      const string disableDesktopCheck = "KDS_DISABLEDESKTOPCHECK";
      string disableDesktopCheckValue = Environment.GetEnvironmentVariable(disableDesktopCheck);

      //  check if this is a real logged in user...
      bool isActiveUser = BackgroundProcess.IsActiveUser(interfaceLoadType == InterfaceLoadType.DesktopUser);
      // The activity check is bypassed only when KDS_DISABLEDESKTOPCHECK is present at all; any
      // value, including an empty one, counts as set.
      if ((disableDesktopCheckValue == null) && (isActiveUser == false))
        {
        OsLog.WriteDebugMessageAlways("Cannot run desktop mode for: " + Program.UserName + " " + Program.ProcessSessionId, Level.Info);
        return;
        }

      //  see if desktop version is already running: only start 1 instance of own apps
      //  note: EventWaitHandle will throw an exception unless you have elevated permissions:
      //  To create a global event, a process must have the SeCreateGlobalPrivilege privilege,
      //  which it gets from running as administrator on Windows 7 and Windows 2008 Server.

      try
        {
        // The name is in the Local namespace and ends with the user name, so the single-instance
        // rule holds per user within this session, not across sessions.
        String EventName = @"Local\" + Brand.ServiceName + "#singleinstance" + Program.UserName;
        bool createdNew;
        // The handle is kept in a static field and never signalled; its existence alone marks this
        // user's instance, so it must stay open for the life of the process or a second copy could
        // start.
        _eventForSingleInstance = new EventWaitHandle(false, EventResetMode.ManualReset, EventName, out createdNew);
        //  if already exists: another instance is running...
        if (createdNew == false)
          {
          _eventForSingleInstance.Close();
          _eventForSingleInstance = null;
          OsLog.WriteDebugMessageAlways("Desktop mode already running for: " + Program.UserName, Level.Info);
          return;
          }
        }
      catch (Exception Ex)
        {
        OsLog.WriteMessage("exception testing for single instance " + Ex.Message, Level.Info);
        // Only these four exception types let startup continue without the single-instance guard;
        // any other exception propagates out of Run.
        if (Ex is UnauthorizedAccessException
          || Ex is ArgumentException
          || Ex is IOException
          || Ex is WaitHandleCannotBeOpenedException)
          {
          //  swallow exception so we can continue - problem case (when is only one process running for same user)
          }
        else
          {
          //  new exception - pass on
          throw;
          }
        }

      // Only plain Desktop mode asks other desktops to stop; DesktopUser mode starts alongside
      // them.
      if (interfaceLoadType == InterfaceLoadType.Desktop)
        {
        //  stop other desktop users...
        if (!Stop(false, 10))
          {
          OsLog.WriteMessage("***Unable to stop other Desktops");
          }
        }

      OsLog.WriteDebugMessageAlways("start desktop for: " + Program.UserName);

      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);

      // This call blocks until Application.Exit is called, normally from BackgroundComplete.
      Application.Run(new DesktopModeForm(interfaceLoadType));

      }

    /// <summary>
    /// Stop other desktop modes
    /// </summary>
    /// <remarks>
    /// we will wait up to 10 seconds for the desktop to stop gracefully.
    /// we will kill all matching processes if stop all fails.
    /// </remarks>
    public static bool Stop(bool stopAll = true, int wait = 10)
      {
      OsLog.WriteDebugMessage("Enter method");

      //  do we even have something running?
      int processId = DesktopRunning(true);
      if (processId == 0)
        {
        OsLog.WriteDebugMessage("nothing is running");
        return true;
        }

      InterProcessDestination destination;
      if (stopAll)
        {
        OsLog.WriteDebugMessageAlways("stop all desktops");
        destination = InterProcessDestination.All;
        }
      else
        {
        OsLog.WriteDebugMessageAlways("stop all other desktops, but not us");
        destination = InterProcessDestination.AllButUs;
        }

      //  ask politely if anyone want to stop...
      if (!InterProcess.Send(InterProcessMode.Desktop, destination, InterProcessAction.Stop, Program.UserName))
        {
        OsLog.WriteMessage("unable to issue stop command to dekstops");
        return false;
        }

      //  wait for 10 seconds for it to shut down...
      DateTime start = DateTime.Now;
      int lastSecond = -1;
      // The wait never drops below 10 seconds; a smaller argument is raised to 10.
      if (wait < 10)
        {
        wait = 10;
        }

      int oldProcessId = processId;

      // DesktopRunning skips this process and session 0, so the loop ends once no other process of
      // our brand is left in a user session.
      while ((processId = DesktopRunning(false)) != 0)
        {
        if (processId != oldProcessId)
          {
          oldProcessId = processId;
          OsLog.WriteDebugMessageAlways("Found another one running: " + oldProcessId.ToString(CultureInfo.InvariantCulture));
          }

        TimeSpan span = (DateTime.Now - start);
        // Convert.ToInt32 rounds to the nearest second, so 10.6 seconds reads as 11 and passes a
        // wait of 10; the kill therefore starts a little after the wait period.
        int second = Convert.ToInt32(span.TotalSeconds);
        //  after a few seconds we are going to stop waiting...
        if (second > wait)
          {
          OsLog.WriteDebugMessageAlways("waited too long, so kill any remaining");
          if (StopViaKill())
            {
            //  stopped via kill
            OsLog.WriteDebugMessageAlways("all others are stopped");
            return true;
            }
          //  could not kill process...
          OsLog.WriteMessage("waited too long, so give up");
          return false;
          }

        //  remember last second so log doesn't get spammed too much...
        if (second > lastSecond)
          {
          OsLog.WriteDebugMessage("waiting");
          lastSecond = second;
          }
        }

      OsLog.WriteDebugMessageAlways("all others are stopped");

      return true;
      }

    /// <summary>Test if a desktop mode is currently running
    /// </summary>
    /// <param name="logDetails">logs things we find</param>
    /// <returns>0 = no, otherwise the process id</returns>
    private static int DesktopRunning(bool logDetails = false)
      {
      string processName = Program.ProcessName;
      string extraProcessCheckName = null;

      string fullName = Path.GetFullPath(Program.ProcessFileName);

      //  if the process name is truncated by the OS, just use the first part of the name.
      //  only applies to non production CC.NET runs.
      if (processName.Contains("~"))
        {
        extraProcessCheckName = processName;
        
        //  just the executable name without extension
        processName = OsFile.PathSplit(fullName).Split('.')[0];

        if (logDetails)
          {
          OsLog.WriteDebugMessageAlways("process name should be: " + processName + " <" + fullName + ">");
          }
        }
      else
        {
        if (OsCfg.IsWindows())
          {
          //  also check for DOS format names - start ProcessName with "kascanner~"
          StringBuilder shortPath = new StringBuilder(255);
          // GetShortPathName returns 0 on failure; in that case only the long name is checked.
          if (GetShortPathName(fullName, shortPath, shortPath.Capacity) != 0)
            {
            extraProcessCheckName = OsFile.PathSplit(shortPath.ToString()).Split('.')[0];
            if (logDetails)
              {
              OsLog.WriteDebugMessageAlways("process name to also check: " + extraProcessCheckName);
              }
            }
          }
        }

      //  kascanner.exe
      int processId = ProcessNameRunning(processName, logDetails);
      if (processId != 0)
        {
        if (logDetails)
          {
          OsLog.WriteDebugMessage("found at least one");
          }
        return processId;
        }

      //  short casanner.exe
      if (string.IsNullOrEmpty(extraProcessCheckName) == false)
        {
        processId = ProcessNameRunning(extraProcessCheckName, logDetails);
        if (processId != 0)
          {
          if (logDetails)
            {
            OsLog.WriteDebugMessage("found at least one");
            }
          return processId;
          }
        }

      if (logDetails)
        {
        OsLog.WriteDebugMessage("no process found");
        }
      return 0;
      }

    private static int ProcessNameRunning(string processName, bool logDetails)
      {
      if (logDetails)
        {
        OsLog.WriteDebugMessageAlways("Looking for: " + processName);
        }

      foreach (var process in Process.GetProcessesByName(processName))
        {
        // Three kinds of process are skipped: this process itself, the session 0 service, and
        // processes of another brand. The first one left is returned.
        if (process.Id == Program.ProcessId)
          {
          if (logDetails)
            {
            OsLog.WriteDebugMessage("Leave process running (is us): " + process.Id.ToString(CultureInfo.InvariantCulture) + "," + process.SessionId.ToString(CultureInfo.InvariantCulture));
            }
          }
        else if (process.SessionId == 0)
          {
          if (logDetails)
            {
            OsLog.WriteDebugMessage("Leave process running (is the service): " + process.Id.ToString(CultureInfo.InvariantCulture) + "," + process.SessionId.ToString(CultureInfo.InvariantCulture));
            }
          }
        else if (OurService(process, logDetails) == false)
          {
          if (logDetails)
            {
            OsLog.WriteDebugMessage("Leave process running (is NOT our brand): " + process.Id.ToString(CultureInfo.InvariantCulture) + "," + process.SessionId.ToString(CultureInfo.InvariantCulture));
            }
          }
        else
          {
          if (logDetails)
            {
            OsLog.WriteDebugMessageAlways("Found another one running: " + process.Id.ToString(CultureInfo.InvariantCulture));
            }
          return process.Id;
          }
        }
      return 0;
      }

    private static bool StopViaKill()
      { 
      bool status = true;
      OsLog.WriteDebugMessage("Enter method");

      int lastProcessId = 0;
      int processId;
      while ((processId = DesktopRunning(false)) != 0)
        {
        // If the same id comes back right after a kill attempt, that process survived, so the loop
        // gives up instead of spinning forever.
        if (processId == lastProcessId)
          {
          OsLog.WriteMessage("Process did not go away: " + processId.ToString(CultureInfo.InvariantCulture));
          return false;
          }
        lastProcessId = processId;

        try
          {
          Process process = Process.GetProcessById(processId);
          if (process != null)
            {
            OsLog.WriteDebugMessageAlways("Killing process: " + processId.ToString(CultureInfo.InvariantCulture));
            process.Kill();
            // Waits at most 5 seconds for the process to exit; the next DesktopRunning call
            // decides whether it is gone.
            process.WaitForExit(5000);
            }
          }
        catch(Exception ex)
          {
          OsLog.WriteMessage("Couldn't kill process " + processId.ToString(CultureInfo.InvariantCulture) + ": " + ex.Message);
          // A failed kill marks the result false but the loop goes on with the next process found.
          status = false;
          }

        }

      OsLog.WriteDebugMessage("all desktop processes killed: " + status.ToString());
      return status;
      }

    /// <summary>Check if the running scannerservice process is ours or someone else's
    /// </summary>
    /// <param name="process"></param>
    /// <returns>true if ours, false if not</returns>
    private static bool OurService(Process process, bool logDetails)
      {
      string myManufacturerDir = Brand.MfgDir;

      string processDirectory;

      try
        {
        // process.MainModule.FileName on Japan - result is empty string, but no exception
        // on Linux (MONO) this generates an exception when testing regular user sessions...

        //  get the directory name the process is running in, contained beneath the manufacturer
        //  directory e.g. in "c:\...\Velneto\scannerservice\kscannerservice.exe" this is "c:\...\Velneto\"
        processDirectory = Path.GetDirectoryName(process.MainModule.FileName).Replace("/", "\\");
        }
      catch
        {
        //  there was no name...
        if (logDetails)
          {
          OsLog.WriteDebugMessage("Unable to get process path, assume it is ours: " + process.Id);
          }

        // If the path cannot be read, the process is treated as ours, so it can be asked to stop
        // or be killed.
        return true;
        }

      if (logDetails)
        {
        OsLog.WriteDebugMessage("Process path: " + processDirectory + ", check for: " + myManufacturerDir);
        }

      //  is there a manufacturer choice in the assembly
      string[] dirs = processDirectory.ToUpperInvariant().Split(new string[] { "\\" }, System.StringSplitOptions.RemoveEmptyEntries);
      myManufacturerDir = myManufacturerDir.ToUpperInvariant();

      foreach (string dir in dirs)
        {
        // process path has our brand
        if (dir == myManufacturerDir)
          {
          if (logDetails)
            {
            OsLog.WriteDebugMessage("Process is ours");
            }

          return true;
          }
        }

      if (logDetails)
        {
        OsLog.WriteDebugMessage("Process is NOT ours");
        }

      return false;
      }

    /// <summary>Constructor
    /// </summary>
    /// <param name="interfaceLoadType"></param>
    public DesktopModeForm(InterfaceLoadType interfaceLoadType)
      {
      InitializeComponent();
      // Pumps pending messages before the background work starts.
      Application.DoEvents();

      Application.ApplicationExit += new EventHandler(Application_ApplicationExit);
      Text = Brand.ServiceName + " desktop";

      // When the background work finishes it calls BackgroundComplete, which ends the message loop
      // and so returns from Application.Run.
      _backgroundprocess = new BackgroundProcess(new BackgroundComplete(BackgroundComplete));

      _backgroundprocess.Start(interfaceLoadType);
      }

    //
    //  life cycles
    //

    protected virtual void OnApplicationExit(EventArgs e)
      {
      OsLog.WriteDebugMessage("Enter Method");

      if (_backgroundprocess != null)
        {
        _backgroundprocess.Stop();
        }
  
      }

    //
    //  form stuff
    //

    /// <summary>React to form visibility change
    /// </summary>
    /// <param name="e"></param>
    /// <remarks>get notification when form becomes visible and intercept so it becomes hidden</remarks>
    protected override void OnVisibleChanged(EventArgs e)
      {
      base.OnVisibleChanged(e);

      // Every time the form becomes visible it is hidden again, so the window is never shown even
      // though Application.Run shows its main form.
      Visible = false;
      }

    [DllImport("kernel32", EntryPoint = "GetShortPathNameW", CharSet = CharSet.Unicode)]
    static extern uint GetShortPathName(string lpszLongPath, StringBuilder lpszShortPath, int bufSize);

    #region new code using this desktop mode form
    void Application_ApplicationExit(object sender, EventArgs e)
      {
      OsLog.WriteDebugMessage("Enter Method");

      // Application exit is passed on to the overridable handler, which stops the background work.
      OnApplicationExit(e);
      }

    void BackgroundComplete()
      {
      OsLog.Console.WriteDebugMessageAlways("background completed - close app", false);

      Application.Exit();
      }

    #endregion new code using this desktop mode from

    #region Windows Form Designer generated code

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose( bool disposing )
      {
      if( disposing )
        {
        if (components != null)
          {
          components.Dispose();
          }

        if (_backgroundprocess != null)
          {
          _backgroundprocess.Dispose();
          }
        }
      base.Dispose( disposing );
      }

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
      {
      SuspendLayout();

      AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      ClientSize = new System.Drawing.Size(480, 12);
      FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
      Name = "DesktopModeForm";
      Text = Name;
      WindowState = FormWindowState.Minimized;

      ResumeLayout(false);
      }

    #endregion
    }
  }
