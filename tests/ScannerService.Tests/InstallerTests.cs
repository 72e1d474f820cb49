/*
 * Runs the program's install options with sc and schtasks scripts from the repository's stubs
 * folder first on the child's PATH. The scripts record services and tasks under a per-test hosts
 * folder passed as SOLRODOR_HOSTS_DIR. Tests check results through the same scripts' sc query,
 * through files in that folder, and through the device journal and log. Dispose stops a service
 * left running and sends Stop to every desktop-mode process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Velneto.LorsaTix.OS;
using Xunit;

namespace Velneto.LorsaTix.ScannerService.Tests
{
    /// <summary>The install functions, with the sc and schtasks stand-ins on the program's PATH.</summary>
    public class InstallerTests : IDisposable
    {
        readonly string _dir = Harness.NewInstall();
        /// <summary>
        /// A fresh folder per test keeps one test's registrations out of the next.
        /// </summary>
        readonly string _hosts = Path.Combine(Harness.Root, Guid.NewGuid().ToString("N"));
        readonly Dictionary<string, string> _env;

        public InstallerTests()
        {
            _env = new Dictionary<string, string>
            {
                { "PATH", Path.Combine(Harness.RepoDir, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH") },
                { "SOLRODOR_HOSTS_DIR", _hosts },
            };
        }

        public void Dispose()
        {
            if (Query().Contains("RUNNING"))
            {
                Tool("sc", "stop " + Brand.ServiceName);
                Harness.WaitFor(() => !Query().Contains("RUNNING"), "service did not stop");
            }
            // Desktop processes started by the task are not tracked, so the stop is broadcast to
            // all of them.
            InterProcess.Send(InterProcessMode.Desktop, InterProcessDestination.All, InterProcessAction.Stop, "");
        }

        string Tool(string name, string args)
        {
            return Harness.Exec(Path.Combine(Harness.RepoDir, "stubs", name), args, _env, 20000).Output;
        }

        string Query()
        {
            return Tool("sc", "query " + Brand.ServiceName);
        }

        bool TaskExists()
        {
            // A registered task shows up as a folder under tasks named after it.
            return Directory.Exists(Path.Combine(_hosts, "tasks", Brand.ServiceName + "Desktop"));
        }

        Harness.Result Run(string args)
        {
            var result = Harness.Run(_dir, args, _env);
            // Every option is expected to exit with 0, including runs that log a failure.
            Assert.Equal(0, result.ExitCode);
            return result;
        }

        void DeviceAnswers(string status)
        {
            File.WriteAllText(Path.Combine(_dir, "device.status"), status);
        }

        [Theory]
        [InlineData("-i", true, true)]
        [InlineData("-ind", false, true)]
        [InlineData("-oi", true, false)]
        [InlineData("-oind", false, false)]
        public void InstallRegistersAndStarts(string option, bool desktop, bool start)
        {
            Run(option);
            // -i and -oi differ in whether the service ends RUNNING (4) or STOPPED (1); the d in
            // -ind and -oind leaves out the Desktop task.
            Assert.Contains(start ? "STATE              : 4  RUNNING" : "STATE              : 1  STOPPED", Query());
            Assert.Equal(desktop, TaskExists());
            if (start)
                Harness.WaitFor(() => Harness.Journal(_dir).Contains("monitorbegin"), "service did not load the device");
            else
                Assert.DoesNotContain("monitorbegin", Harness.Journal(_dir));
            // The task's runs file appears only when Start ran the task, which needs both the task
            // and a start.
            Assert.Equal(desktop && start, File.Exists(Path.Combine(_hosts, "tasks", Brand.ServiceName + "Desktop", "runs")));
            Assert.Contains("binpath", string.Join(",", Directory.GetFiles(Path.Combine(_hosts, "services", Brand.ServiceName))));
        }

        [Fact]
        public void OnlyStartNeedsAnInstalledService()
        {
            long mark = Harness.LogMark();
            Run("-os");
            // Starting a service that is not installed logs the failure but still exits 0.
            Assert.Contains("***Unable to start service", Harness.LogSince(mark));

            Run("-oi");
            // The task registered by -oi is run once the service starts.
            Run("-os");
            Assert.Contains("RUNNING", Query());
            Assert.True(File.Exists(Path.Combine(_hosts, "tasks", Brand.ServiceName + "Desktop", "runs")));
        }

        [Fact]
        public void OnlyStopStopsTheService()
        {
            Run("-ind");
            Run("-ox -wx 10");
            Assert.Contains("STOPPED", Query());
            // Stopping closes the monitor and then the interface as the journal's last two lines.
            Assert.EndsWith("monitorend \ninterfaceclose \n", Harness.Journal(_dir));
        }

        [Fact]
        public void UninstallOnlyWhenTheDeviceNoLongerNeedsIt()
        {
            Run("-i");
            DeviceAnswers("notconfigured");
            // While the device answers notconfigured, -u leaves the service running and the task
            // registered; after uninstall it removes both.
            Run("-u");
            Assert.Contains("RUNNING", Query());
            Assert.True(TaskExists());

            DeviceAnswers("uninstall");
            Run("-u");
            Assert.Contains("FAILED 1060", Query());
            Assert.False(TaskExists());
        }

        [Fact]
        public void ForcedUninstallRemovesUnlessNoDelete()
        {
            Run("-i");
            // -nd keeps the registration and only stops; without it the forced uninstall deletes
            // the service and task.
            Run("-uf -nd");
            Assert.Contains("STOPPED", Query());
            Assert.True(TaskExists());

            Run("-uf");
            Assert.Contains("FAILED 1060", Query());
            Assert.False(TaskExists());
        }

        [Fact]
        public void StopRelaunchWaitRestartsOrUninstallsOnceTheFileIsGone()
        {
            string file = Path.Combine(_dir, "wait.for");
            Run("-ind");
            File.WriteAllText(file, "");
            long mark = Harness.LogMark();
            // The parent stops the service and relaunches itself to wait for the file. Deleting
            // the file lets the child go on, restart the service, and log its own Uninstall
            // completed.
            Run("-uxrw -f \"" + file + "\" -wf 30 -ws 20");
            Assert.Contains("STOPPED", Query());
            File.Delete(file);
            // the parent's and then the relaunched child's
            Harness.WaitFor(() => Regex.Matches(Harness.LogSince(mark), "Uninstall completed").Count == 2, "child did not end");
            Assert.Contains("restart service", Harness.LogSince(mark));
            Assert.Contains("RUNNING", Query());

            File.WriteAllText(file, "");
            DeviceAnswers("uninstall");
            mark = Harness.LogMark();
            // With the device answering uninstall, the service ends unregistered, and the log
            // shows the child launched with -uw and -nd.
            Run("-uxrw -f \"" + file + "\" -wf 30 -nd");
            File.Delete(file);
            Harness.WaitFor(() => Query().Contains("FAILED 1060"), "service not uninstalled");
            Assert.Matches("arguments: -uw .* -nd", Harness.LogSince(mark));
        }

        [Fact]
        public void StopRelaunchWaitWithoutFileActsAsUninstall()
        {
            Run("-ind");
            // Without -f there is no file to wait for, and the service is left running.
            Run("-uxrw");
            Assert.Contains("RUNNING", Query());
        }

        [Fact]
        public void ServiceNoLongerNeededRemovesItself()
        {
            Run("-oind");
            DeviceAnswers("uninstall");
            // Started directly through sc, the service opens the interface, gets uninstall from
            // the device, and removes its own registration.
            Tool("sc", "start " + Brand.ServiceName);
            Harness.WaitFor(() => Query().Contains("FAILED 1060"), "service still registered");
            Assert.Contains("interfaceopen", Harness.Journal(_dir));
        }
    }
}
