/*
 * Sends InterProcess requests from the test process to a running program and checks their effect
 * in the device journal, the log, or the process's exit. Each test starts one program in its own
 * install folder, and Dispose kills it if it is still running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Velneto.LorsaTix.OS;
using Xunit;

namespace Velneto.LorsaTix.ScannerService.Tests
{
    public class InterProcessTests : IDisposable
    {
        readonly string _dir = Harness.NewInstall();
        Process _process;

        public void Dispose()
        {
            if (_process != null && !_process.HasExited)
                _process.Kill();
        }

        void Send(InterProcessMode mode, InterProcessAction action, string data = "")
        {
            // Sends to every reader of the mode, failing the test if the send reports failure.
            Assert.True(InterProcess.Send(mode, InterProcessDestination.All, action, data));
        }

        [Fact]
        public void RunningConsoleObeysRequests()
        {
            _process = Harness.Start(_dir, "-c");
            Harness.WaitForJournal(_dir, "interfaceopen", "monitorbegin");
            // The program's log lines carry its process id in brackets, which ties a matched line
            // to this child.
            string pid = "[" + _process.Id + "]";
            long mark = Harness.LogMark();

            // "x" is rejected and logged; "1" is accepted.
            Send(InterProcessMode.Service, InterProcessAction.Debug, "x");
            Harness.WaitFor(() => Harness.LogSince(mark).Contains(pid + " BackgroundProcess.InterProcessCommandDelegate: invalid debug value"), "no invalid debug value");
            Send(InterProcessMode.Service, InterProcessAction.Debug, "1");
            // Pause closes the monitor and the interface, and Start afterwards opens both again.
            Send(InterProcessMode.Service, InterProcessAction.Pause);
            Harness.WaitForJournal(_dir, "interfaceopen", "monitorbegin", "monitorend", "interfaceclose");
            Assert.Contains(pid + " BackgroundProcess._bw_DoWork: action Pause...", Harness.LogSince(mark));

            Send(InterProcessMode.Service, InterProcessAction.Start);
            Harness.WaitForJournal(_dir, "interfaceopen", "monitorbegin", "monitorend", "interfaceclose", "interfaceopen", "monitorbegin");

            Send(InterProcessMode.Service, InterProcessAction.Stop);
            Assert.True(_process.WaitForExit(20000));
            Assert.Equal(0, _process.ExitCode);
        }

        [Fact]
        public void DesktopStopsOnlyOnStopToDesktopMode()
        {
            _process = Harness.Start(_dir, "-d");
            Harness.WaitForJournal(_dir, "interfaceopen", "registerbegin");

            Send(InterProcessMode.Service, InterProcessAction.Stop);
            // A stop for service mode leaves the desktop process running, checked over 1.5 s.
            Assert.False(_process.WaitForExit(1500));

            Send(InterProcessMode.Desktop, InterProcessAction.Stop);
            Assert.True(_process.WaitForExit(20000));
            Harness.WaitForJournal(_dir, "interfaceopen", "registerbegin", "registerend", "interfaceclose");
        }

        [Fact]
        public void AllButUsSkipsTheSenderAndStoppedReadersGetNothing()
        {
            _process = Harness.Start(_dir, "-c");
            Harness.WaitForJournal(_dir, "interfaceopen", "monitorbegin");
            var received = new List<InterProcessAction>();
            var reader = new InterProcess();
            // The test process becomes a second service-mode reader, recording each action it
            // gets.
            Assert.True(reader.StartReader(InterProcessMode.Service, (action, data) => { lock (received) received.Add(action); }));

            // AllButUs skips the sending process, so the test's own reader must stay empty while
            // the console still pauses.
            Assert.True(InterProcess.Send(InterProcessMode.Service, InterProcessDestination.AllButUs, InterProcessAction.Pause, ""));
            Harness.WaitForJournal(_dir, "interfaceopen", "monitorbegin", "monitorend", "interfaceclose");
            // Gives a wrongly delivered message time to arrive before the emptiness check.
            Thread.Sleep(500);
            Assert.Empty(received);

            // An action cast from the number 99 reaches the test's own reader as Unknown.
            Send(InterProcessMode.Service, (InterProcessAction)99);
            Harness.WaitFor(() => { lock (received) return received.Count == 1; }, "own reader got nothing");
            Assert.Equal(InterProcessAction.Unknown, received[0]);

            // After Stop, the reader gets nothing, so the later Stop sent to all is not recorded.
            reader.Stop();
            Send(InterProcessMode.Service, InterProcessAction.Stop);
            Assert.True(_process.WaitForExit(20000));
            Assert.Single(received);
        }
    }
}
