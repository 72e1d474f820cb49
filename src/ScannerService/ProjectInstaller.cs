/*
 * Registers, starts, stops and removes the service and its log-on Desktop task by running the sc
 * and schtasks command-line tools and reading their exit codes and output. The public methods
 * share a few private helpers. Run launches a tool and turns its result into an error number.
 * ServiceState reads the STATE number from sc query. WaitForState polls that number every 250 ms
 * until a deadline, and DesktopTaskExists asks schtasks whether the task is registered. No state
 * is kept between calls: each decision rests on a fresh sc or schtasks query, and Uninstall stops
 * the service before it deletes anything.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;
using Velneto.LorsaTix.OS.Logging;

namespace Velneto.LorsaTix.ScannerService
{
    /// <summary>
    /// Installs, starts, stops and uninstalls the service through the Service Control Manager (sc)
    /// and its Desktop, a task that runs the program with -d at log-on, through the Task Scheduler
    /// (schtasks).
    /// </summary>
    public static class ProjectInstaller
    {
        /// <summary>
        /// The two error numbers are those Run can return from sc's FAILED text. The states are the
        /// numbers ServiceState parses. NotInstalled is negative, so it can never equal a parsed
        /// state, which is digits only.
        /// </summary>
        const int ErrorServiceDoesNotExist = 1060;
        const int ErrorServiceExists = 1073;
        const int StateStopped = 1;
        const int StateRunning = 4;
        const int NotInstalled = -1;
        const int DefaultWaitSeconds = 20;

        /// <summary>
        /// Recomputed on each use; every schtasks call names the task through this.
        /// </summary>
        static string DesktopTask { get { return Brand.ServiceName + "Desktop"; } }

        /// <summary>
        /// An existing service, error 1073, is accepted without a message, so installing twice is
        /// not a failure. Other sc errors are only logged, and the result is decided by the final
        /// query, not by sc create.
        /// </summary>
        public static bool Install(bool wantDesktop)
        {
            OsLog.WriteDebugMessageAlways("register service: " + Brand.ServiceName + " <" + Program.ProcessFileName + ">");
            // The space after binPath= and start= is part of sc's syntax, and the quotes keep a
            // path with spaces as one value.
            int result = Run("sc", "create " + Brand.ServiceName + " binPath= \"" + Program.ProcessFileName + "\" start= auto");
            if (result != 0 && result != ErrorServiceExists)
                OsLog.WriteMessage("***sc create failed: " + result);

            if (wantDesktop)
            {
                OsLog.WriteDebugMessageAlways("register Desktop task: " + DesktopTask);
                // The nested escaped quotes make the task's command the quoted program path
                // followed by -d. /f replaces a task of the same name, and onlogon runs it at each
                // log-on.
                if (Run("schtasks", "/create /tn " + DesktopTask + " /tr \"\\\"" + Program.ProcessFileName + "\\\" -d\" /sc onlogon /f") != 0)
                {
                    OsLog.WriteMessage("***Unable to register the Desktop task");
                    return false;
                }
            }
            return ServiceState() != NotInstalled;
        }

        /// <summary>
        /// sc start is skipped when the service already runs, and its own result is ignored: only
        /// WaitForState decides success. The Desktop task is run after the service is up, and a
        /// failure to run it is logged without changing the true result.
        /// </summary>
        public static bool Start(int waitSeconds)
        {
            int state = ServiceState();
            if (state == NotInstalled)
            {
                OsLog.WriteMessage("***service is not installed");
                return false;
            }
            if (state != StateRunning)
                Run("sc", "start " + Brand.ServiceName);
            if (!WaitForState(StateRunning, waitSeconds))
            {
                OsLog.WriteMessage("***service did not start in " + waitSeconds + " seconds");
                return false;
            }

            if (DesktopTaskExists())
            {
                OsLog.WriteDebugMessageAlways("run Desktop task");
                if (Run("schtasks", "/run /tn " + DesktopTask) != 0)
                    OsLog.WriteMessage("***Unable to run the Desktop task");
            }
            return true;
        }

        /// <summary>
        /// A service that is not installed or already stopped counts as stopped without calling sc.
        /// </summary>
        public static bool Stop(int waitSeconds)
        {
            bool stopped = true;
            int state = ServiceState();
            if (state != NotInstalled && state != StateStopped)
            {
                Run("sc", "stop " + Brand.ServiceName);
                stopped = WaitForState(StateStopped, waitSeconds);
                if (!stopped)
                    OsLog.WriteMessage("***service did not stop in " + waitSeconds + " seconds");
            }
            // Because DesktopModeForm.Stop is the left operand, it runs every time, even when the
            // service failed to stop.
            return DesktopModeForm.Stop() && stopped;
        }

        /// <summary>
        /// The non-short-circuit &amp;= means UninstallWithin runs even when Stop failed, while a
        /// false from Stop is kept in the result.
        /// </summary>
        public static bool Uninstall(bool doDelete)
        {
            bool success = Stop(DefaultWaitSeconds);
            if (doDelete)
                success &= UninstallWithin();
            return success;
        }

        /// <summary>
        /// Removes the Desktop task and the service's registration without stopping the service:
        /// a running service stays until it stops.
        /// </summary>
        public static bool UninstallWithin()
        {
            bool success = true;
            // The task is deleted only when the query finds it, so a missing task is not an error.
            // The sc delete below is tried whatever happens here.
            if (DesktopTaskExists() && Run("schtasks", "/delete /tn " + DesktopTask + " /f") != 0)
            {
                OsLog.WriteMessage("***Unable to delete the Desktop task");
                success = false;
            }
            int result = Run("sc", "delete " + Brand.ServiceName);
            // Error 1060 means the service is already gone, which counts as success.
            if (result != 0 && result != ErrorServiceDoesNotExist)
            {
                OsLog.WriteMessage("***sc delete failed: " + result);
                success = false;
            }
            return success;
        }

        static bool DesktopTaskExists()
        {
            // Any non-zero code, including -1 when schtasks cannot be launched, reads as no task.
            return Run("schtasks", "/query /tn " + DesktopTask) == 0;
        }

        /// <summary>The service's state number from sc query, or NotInstalled.</summary>
        static int ServiceState()
        {
            string output;
            // A failing query, for example 1060 for an unknown service, means NotInstalled.
            if (Run("sc", "query " + Brand.ServiceName, out output) != 0)
                return NotInstalled;
            // For the line "STATE              : 4  RUNNING", group 1 is "4", which equals
            // StateRunning. Output without a STATE line also yields NotInstalled.
            Match match = Regex.Match(output, @"STATE\s*:\s*(\d+)");
            return match.Success ? int.Parse(match.Groups[1].Value) : NotInstalled;
        }

        /// <summary>
        /// The state is queried before the deadline is checked, so even with waitSeconds 0 one
        /// query is made. When waiting for stopped, NotInstalled also succeeds, because a service
        /// removed meanwhile can no longer report STOPPED.
        /// </summary>
        static bool WaitForState(int state, int waitSeconds)
        {
            DateTime end = DateTime.Now.AddSeconds(waitSeconds);
            for (;;)
            {
                int now = ServiceState();
                if (now == state || (state == StateStopped && now == NotInstalled))
                    return true;
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(250);
            }
        }

        static int Run(string tool, string arguments)
        {
            string output;
            return Run(tool, arguments, out output);
        }

        static int Run(string tool, string arguments, out string output)
        {
            // Set first so that callers get an empty string when the launch throws.
            output = "";
            // Redirecting output requires UseShellExecute false; CreateNoWindow keeps a console
            // from appearing.
            var info = new ProcessStartInfo(tool, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
            };
            try
            {
                using (Process process = Process.Start(info))
                {
                    // Output is read to the end before waiting, since a tool that fills the pipe
                    // would otherwise block and never exit.
                    output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    OsLog.WriteDebugMessage(tool + " " + arguments + ": " + process.ExitCode + " " + output);
                    // sc's exit code is its error, which other systems cut to 8 bits: "FAILED 1060:"
                    // says it whole.
                    Match failed = Regex.Match(output, @"FAILED (\d+):");
                    // && binds tighter than ?:, so the FAILED number is used only for a non-zero
                    // exit. Output "FAILED 1060:" with exit code 1 returns 1060, while exit code 0
                    // returns 0 whatever the text says.
                    return process.ExitCode != 0 && failed.Success ? int.Parse(failed.Groups[1].Value) : process.ExitCode;
                }
            }
            catch (Win32Exception e)
            {
                OsLog.WriteMessage("***Unable to run " + tool + ": " + e.Message);
                // -1 is never 0, so each caller treats a tool that cannot be launched as a failure
                // or as absent.
                return -1;
            }
        }
    }
}
