/*
 * Runs the built program with command-line options and checks its output and log, and calls
 * Program, OsXmlTask, OsCfg and OsLog directly. Each test gets a fresh install directory from
 * Harness.NewInstall. LogMark and LogSince limit log checks to the lines written after the mark.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Velneto.LorsaTix.OS;
using Velneto.LorsaTix.OS.Logging;
using Velneto.LorsaTix.OS.Xml;
using Xunit;

namespace Velneto.LorsaTix.ScannerService.Tests
{
    public class StartTests : IDisposable
    {
        readonly string _dir = Harness.NewInstall(false);

        /// <summary>
        /// Writing null restores the no-const-ini state that the null case of
        /// RunInNewModeReadsConstIni expects, so a value written by one test cannot carry into
        /// another.
        /// </summary>
        public void Dispose()
        {
            Harness.WriteConstIni(null);
        }

        [Theory]
        [InlineData("-h")]
        [InlineData("-?")]
        [InlineData("/help")]
        [InlineData("--help")]
        public void HelpPrintsUsage(string option)
        {
            var result = Harness.Run(_dir, option);
            Assert.Equal(0, result.ExitCode);
            Assert.StartsWith("\n\nUsage: solrodor.exe [opt [flags]] | [-c]\n", result.Output);
        }

        [Theory]
        [InlineData("-zz", "unexpected command-line option: -zz")]
        [InlineData("-i -u", "cannot do two actions: Install Uninstall")]
        [InlineData("-wf abc", "Program.GetNumber: Exception:")]
        public void BadCommandLineEndsInUsageAndLogsWhy(string args, string reason)
        {
            long mark = Harness.LogMark();
            var result = Harness.Run(_dir, args);
            Assert.Contains("Usage: solrodor.exe", result.Output);
            // "-wf abc" gives a non-numeric value where a number is needed, and the parse
            // exception is logged.
            Assert.Contains(reason, Harness.LogSince(mark));
        }

        [Fact]
        public void EachStartLeavesItsDiagnosticFile()
        {
            string folder = Path.Combine(_dir, "started");
            Directory.CreateDirectory(folder);
            // The environment variable points the diagnostic file to this folder, and two runs
            // must leave two separately named files rather than one overwritten file.
            var env = new Dictionary<string, string> { { "KDS_SOLRODORSTARTED", folder } };
            Harness.Run(_dir, "-h", env);
            Harness.Run(_dir, "-h", env);
            var files = Directory.GetFiles(folder, "solrodorstarted_*.txt");
            Assert.Equal(2, files.Length);
        }

        [Theory]
        [InlineData(null, false, false)]
        [InlineData("UseUsersFolder=1", false, true)]
        [InlineData("Other=5\nuseusersfolder = 3", true, false)]
        [InlineData("UseUsersFolder=2", true, false)]
        public void RunInNewModeReadsConstIni(string constIni, bool service, bool desktop)
        {
            Harness.WriteConstIni(constIni);
            // An argument of true asks about the service and false about the desktop. With no
            // const ini both are false, and a value of 1 sets only desktop. Values 2 and 3 set
            // only service. The third case shows the key is matched without regard to case or
            // spaces around the equals sign.
            Assert.Equal(service, Program.RunInNewMode(true));
            Assert.Equal(desktop, Program.RunInNewMode(false));
        }

        [Fact]
        public void TaskIsWrittenAndReplyStatusRead()
        {
            var command = new OsXmlTask.Command("interfaceopen");
            command.Arguments.Add(new OsXmlTask.Argument("callername", "solrodor"));
            string xml = new OsXmlTask(7, command).ToXml();
            // The id is zero-padded to 20 digits, so 7 becomes 00000000000000000007.
            Assert.Contains("id='00000000000000000007'", xml);
            Assert.Contains("<interfaceopen>\n\t\t<callername>solrodor</callername>\n\t</interfaceopen>", xml);
            Assert.Equal("solrodor", OsCfg.XmlGetContent(xml, "callername"));

            var reply = new OsXmlTask();
            Assert.True(reply.FromXml("<task id='7' reply='7'><reportstatus><status>notconfigured</status></reportstatus></task>"));
            Assert.Equal(OsXmlTask.Status.NotConfigured, reply.ReplyStatus);
            Assert.True(reply.FromXml("<task id='7' reply='7'><reportstatus><detail/><status>busy</status></reportstatus></task>"));
            Assert.Equal(OsXmlTask.Status.Busy, reply.ReplyStatus);
            // A task without a reply attribute is rejected, and ReplyStatus falls back to Fail.
            Assert.False(reply.FromXml("<task id='7'><reportstatus><status>success</status></reportstatus></task>"));
            Assert.Equal(OsXmlTask.Status.Fail, reply.ReplyStatus);
        }

        [Fact]
        public void DebugLinesOnlyAboveLevelZero()
        {
            OsCfg.OsServicesStart("<arguments><uniquename>solrodor</uniquename><loglevel>0</loglevel></arguments>");
            long mark = Harness.LogMark();
            OsLog.WriteDebugMessage("hidden debug line");
            OsLog.UpdateDebugSettings(1);
            OsLog.WriteDebugMessage("shown debug line");
            // Level 0 is restored before the services stop.
            OsLog.UpdateDebugSettings(0);
            OsCfg.OsServicesStop();
            string log = Harness.LogSince(mark);
            Assert.DoesNotContain("hidden debug line", log);
            // Logged debug lines are prefixed with the calling class and method.
            Assert.Contains("StartTests.DebugLinesOnlyAboveLevelZero: shown debug line", log);
        }
    }
}
