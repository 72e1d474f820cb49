/*
 * Runs the built program as a console (-c), in desktop mode (-d), under mono-service, or as an
 * in-process BackgroundProcess, against a device library that appends each command it receives to
 * a journal beside the program. Tests steer the device through files in the install folder:
 * device.status sets its answer and device.event hands it an event. Assertions compare the
 * journal's command sequence from its first line, and the shared log read from a mark. Each test
 * gets a fresh install folder, and Dispose kills what it started and deletes const.ini. const.ini
 * sits in the common folder used by every install, so a leftover would change the next test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Velneto.LorsaTix.ScannerService.Tests
{
    public class DeviceTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder.
        /// </summary>
        readonly string _dir = Harness.NewInstall();
        /// <summary>
        /// Kept so that Dispose can kill children left running when an assertion fails.
        /// </summary>
        readonly List<Process> _processes = new List<Process>();

        public void Dispose()
        {
            foreach (var process in _processes)
                if (!process.HasExited)
                    process.Kill();
            Harness.WriteConstIni(null);
        }

        Process Start(string args)
        {
            var process = Harness.Start(_dir, args);
            _processes.Add(process);
            return process;
        }

        void DeviceAnswers(string status)
        {
            // Written before the program loads the device, so the answer applies from the first
            // command.
            File.WriteAllText(Path.Combine(_dir, "device.status"), status);
        }

        void DeviceSends(string eventName)
        {
            File.WriteAllText(Path.Combine(_dir, "device.event"), eventName);
            // Blocks until the file disappears, so a second call cannot overwrite an event that
            // has not yet been taken.
            Harness.WaitFor(() => !File.Exists(Path.Combine(_dir, "device.event")), "event not taken");
        }

        [Fact]
        public void ConsoleOpensMonitorsAndClosesOnEnter()
        {
            var process = Start("-c");
            Harness.WaitForJournal(_dir, "interfaceopen", "monitorbegin");
            // Only the prefix is checked, since the function pointer's value changes from run to
            // run.
            Assert.Contains("interfaceopen <callername>solrodor</callername><monitor><callbackname>events</callbackname><functionptr>", Harness.Journal(_dir));

            // An empty line on standard input ends the console run; the journal then gains
            // monitorend and interfaceclose in that order.
            process.StandardInput.WriteLine();
            Assert.True(process.WaitForExit(20000));
            Assert.Equal(0, process.ExitCode);
            Harness.WaitForJournal(_dir, "interfaceopen", "monitorbegin", "monitorend", "interfaceclose");
        }

        [Fact]
        public void CompatModeEndsByItselfWhenNotConfigured()
        {
            // With UseUsersFolder=2 and the device answering notconfigured, the program exits by
            // itself with code 0. It opens with an empty monitor element and closes without ever
            // beginning a monitor.
            Harness.WriteConstIni("UseUsersFolder=2");
            DeviceAnswers("notconfigured");
            // Run, unlike Start, waits for the exit, here for up to 30 s.
            var result = Harness.Run(_dir, "-c", timeoutMs: 30000);
            Assert.Equal(0, result.ExitCode);
            Assert.Equal(new[] { "interfaceopen", "interfaceclose" }, Harness.Commands(_dir));
            Assert.Contains("interfaceopen <callername>solrodor</callername><monitor></monitor>", Harness.Journal(_dir));
        }

        [Fact]
        public void CompatModeLoadsWithoutMonitor()
        {
            // With UseUsersFolder=3 the interface opens without a monitor but stays until Enter.
            Harness.WriteConstIni("UseUsersFolder=3");
            var process = Start("-c");
            Harness.WaitForJournal(_dir, "interfaceopen");
            process.StandardInput.WriteLine();
            Assert.True(process.WaitForExit(20000));
            Assert.Equal(new[] { "interfaceopen", "interfaceclose" }, Harness.Commands(_dir));
        }

        [Fact]
        public void ServiceStartsUnderServiceHostAndStopsOnTerm()
        {
            string lockFile = Path.Combine(_dir, "service.lock");
            // -l names the lock file, which receives the service host's process id and is read
            // below to find the process; -d sets its working folder.
            var result = Harness.Exec("mono-service", "-l:" + lockFile + " -d:" + _dir + " " + Path.Combine(_dir, "solrodor.exe"), null, 20000);
            Assert.Equal(0, result.ExitCode);
            Harness.WaitForJournal(_dir, "interfaceopen", "monitorbegin");
            var service = Process.GetProcessById(int.Parse(File.ReadAllText(lockFile).Trim()));
            _processes.Add(service);

            // TERM is the signal that stops a service under mono-service; the journal must then
            // show the monitor and interface closed.
            Harness.Exec("kill", "-TERM " + service.Id, null, 5000);
            Harness.WaitForJournal(_dir, "interfaceopen", "monitorbegin", "monitorend", "interfaceclose");
            // Alive reads /proc, because Process cannot wait for a process that is not its child.
            Harness.WaitFor(() => !Harness.Alive(service.Id), "service still runs");
        }

        [Fact]
        public void ServiceStopsItselfWhenTheWorkEnds()
        {
            Harness.WriteConstIni("UseUsersFolder=2");
            DeviceAnswers("notconfigured");
            string lockFile = Path.Combine(_dir, "service.lock");
            // Taken before launch so LogSince sees only this run's lines.
            long mark = Harness.LogMark();
            Harness.Exec("mono-service", "-l:" + lockFile + " -d:" + _dir + " " + Path.Combine(_dir, "solrodor.exe"), null, 20000);
            Harness.WaitFor(() => Harness.LogSince(mark).Contains("Service mode completed"), "service did not stop");
            Assert.Equal(new[] { "interfaceopen", "interfaceclose" }, Harness.Commands(_dir));
        }

        [Fact]
        public void DesktopPerMachineRegistersButtonEvents()
        {
            // Without const.ini, desktop mode registers a callback with button events rather than
            // beginning a monitor.
            Start("-d");
            Harness.WaitForJournal(_dir, "interfaceopen", "registerbegin");
            Assert.Contains("<registercallback><callbackname>events</callbackname>", Harness.Journal(_dir));
            Assert.Contains("<monitorbuttonevents>true</monitorbuttonevents></registercallback>", Harness.Journal(_dir));
        }

        [Fact]
        public void DesktopPerUserMonitorsAndSavesTheUser()
        {
            Harness.WriteConstIni("UseUsersFolder=1");
            string lastUser = Path.Combine(Harness.CommonDir, "lastuser.txt");
            // Deleted first, so the read below proves that this run wrote the user name.
            File.Delete(lastUser);
            var process = Start("-d -c");
            Harness.WaitForJournal(_dir, "interfaceopen", "monitorbegin");
            Assert.Contains("<monitor><callbackname>events</callbackname>", Harness.Journal(_dir));
            Assert.DoesNotContain("monitorbuttonevents", Harness.Journal(_dir));
            Assert.Equal(Environment.UserName, File.ReadAllText(lastUser));
            process.StandardInput.WriteLine();
            Assert.True(process.WaitForExit(20000));
        }

        [Fact]
        public void FiltersUpdatedAndConstIniChangeReload()
        {
            var process = Start("-c");
            Harness.WaitForJournal(_dir, "interfaceopen", "monitorbegin");
            // An unrelated event must not cause a reload; the Skip below would be shifted by one
            // if it did.
            DeviceSends("somethingelse");
            DeviceSends("filtersupdated");
            var reload = new[] { "interfaceopen", "monitorbegin", "monitorend", "interfaceclose", "interfaceopen", "monitorbegin" };
            Harness.WaitForJournal(_dir, reload);

            Harness.WriteConstIni("Other=1");
            // Ten commands are the six of the first reload plus monitorend, interfaceclose,
            // interfaceopen and monitorbegin of a second.
            Harness.WaitFor(() => Harness.Commands(_dir).Length >= 10, "no reload on const.ini change");
            // Commands 0–3 are the first open and close, 4–5 the reopen after filtersupdated, and
            // 6–9 the reload after the const.ini write; Skip(4).Take(6) therefore equals the
            // reload array.
            Assert.Equal(reload, Harness.Commands(_dir).Skip(4).Take(6));
            process.StandardInput.WriteLine();
            Assert.True(process.WaitForExit(20000));
        }

        [Fact]
        public void SessionAndPowerChangesReachTheDevice()
        {
            // BackgroundProcess runs inside the test process here, so the program path is set to
            // the install folder's copy before Start.
            Program.ProcessFileName = Path.Combine(_dir, "solrodor.exe");
            var completed = new System.Threading.ManualResetEvent(false);
            // The callback signals completed when the work ends; Stop is checked against it below.
            var background = new BackgroundProcess(() => completed.Set());
            background.Start(InterfaceLoadType.Service);
            Harness.WaitForJournal(_dir, "interfaceopen", "monitorbegin");

            // A forced log-off of session 5 reaches the device as userchanged with loggedin false
            // and sessionid 5.
            background.SessionChanged(SessionChangeType.LogOffForce, 5);
            Harness.WaitForJournal(_dir, "interfaceopen", "monitorbegin", "userchanged");
            Assert.Contains("userchanged <loggedin>false</loggedin><sessionid>5</sessionid>", Harness.Journal(_dir));

            // A power-down followed by a power-up closes the interface and then opens it and
            // begins the monitor again.
            background.PowerChange(false);
            background.PowerChange(true);
            Harness.WaitForJournal(_dir, "interfaceopen", "monitorbegin", "userchanged", "monitorend", "interfaceclose", "interfaceopen", "monitorbegin");

            background.Stop();
            Assert.True(completed.WaitOne(10000));
            // a change that arrives once the work has ended
            background.PowerChange(true);
            // Dispose follows a late power change; the test passes if neither throws.
            background.Dispose();
        }

        [Theory]
        [InlineData(false, "fail", "unable to load the dll: ")]
        [InlineData(true, "fail", "<interfaceopen> failed: Fail")]
        public void LoadFailureEndsTheWork(bool withDevice, string status, string logged)
        {
            // Without device.dll the load fails with the dll message; with the device answering
            // fail, interfaceopen fails. Either way the program ends with exit code 0.
            if (!withDevice)
                File.Delete(Path.Combine(_dir, "device.dll"));
            DeviceAnswers(status);
            long mark = Harness.LogMark();
            var result = Harness.Run(_dir, "-c", timeoutMs: 30000);
            Assert.Equal(0, result.ExitCode);
            Assert.Contains(logged, Harness.LogSince(mark));
        }
    }
}
