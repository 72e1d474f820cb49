/*
 * Shared helpers for the test classes. They create throwaway install folders under the temp
 * directory, launch the program with mono or any tool, read the device journal and the program's
 * log, and poll conditions with a timeout. The device library is compiled once with gcc from the
 * repository's stubs folder and copied into each install. const.ini and the log live in a common
 * folder from OsCfg that every install shares, so the assembly attribute turns off parallel tests.
 * LogMark and LogSince let a test read only the log written after a point.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Velneto.LorsaTix.OS;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Velneto.LorsaTix.ScannerService.Tests
{
    /// <summary>Runs the built program from a fresh install folder and reads its shared log.</summary>
    public static class Harness
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "solrodor-tests");
        /// <summary>
        /// The test output folder, which holds the built program and library copied into each
        /// install.
        /// </summary>
        static readonly string BinDir = AppDomain.CurrentDomain.BaseDirectory;

        public static string CommonDir { get { return OsCfg.GetLegacyRootCommonDirectory(); } }
        public static string ConstIni { get { return Path.Combine(CommonDir, "const.ini"); } }
        public static string LogFile { get { return Path.Combine(CommonDir, "logs", "solrodor.log"); } }

        public static string RepoDir
        {
            get
            {
                string dir = BinDir;
                // Climbs parent folders from the test output until one contains a stubs folder.
                while (!Directory.Exists(Path.Combine(dir, "stubs")))
                    dir = Path.GetDirectoryName(dir);
                return dir;
            }
        }

        /// <summary>A folder under the brand's folder holding the program and, if wanted, the device stand-in.</summary>
        public static string NewInstall(bool withDevice = true)
        {
            // Eight hex characters of a new Guid keep each install's top folder apart; below it
            // the path follows OsCfg.MfgDir.
            string dir = Path.Combine(Root, Guid.NewGuid().ToString("N").Substring(0, 8), OsCfg.MfgDir, "solrodor");
            Directory.CreateDirectory(dir);
            foreach (string name in new[] { "solrodor.exe", "Velneto.LorsaTix.OS.dll" })
                File.Copy(Path.Combine(BinDir, name), Path.Combine(dir, name));
            if (withDevice)
                File.Copy(DeviceDll(), Path.Combine(dir, "device.dll"));
            return dir;
        }

        static string DeviceDll()
        {
            string dll = Path.Combine(Root, "device.dll");
            // Root is one static string object, so every caller locks the same object and the
            // library is compiled at most once while it exists.
            lock (Root)
            {
                if (!File.Exists(dll))
                {
                    Directory.CreateDirectory(Root);
                    var r = Exec("gcc", "-shared -fPIC -pthread -o \"" + dll + "\" \"" + Path.Combine(RepoDir, "stubs", "device", "device.c") + "\"", null, 60000);
                    // On a compile failure, gcc's output becomes the assertion message.
                    Assert.True(r.ExitCode == 0, r.Output);
                }
            }
            return dll;
        }

        public class Result
        {
            public int ExitCode;
            public string Output;
        }

        public static Result Run(string dir, string args, IDictionary<string, string> env = null, int timeoutMs = 60000)
        {
            return Exec("mono", "\"" + Path.Combine(dir, "solrodor.exe") + "\" " + args, env, timeoutMs);
        }

        public static Process Start(string dir, string args)
        {
            // Unlike Run, this returns at once; standard input stays open so that tests can write
            // Enter to the child.
            var process = Process.Start(Info("mono", "\"" + Path.Combine(dir, "solrodor.exe") + "\" " + args, null));
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            // Both output streams are read and discarded asynchronously, so the child never blocks
            // on a full pipe.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        static ProcessStartInfo Info(string file, string args, IDictionary<string, string> env)
        {
            // All three streams are redirected; env entries override the inherited environment one
            // key at a time.
            var info = new ProcessStartInfo(file, args)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            if (env != null)
                foreach (var pair in env)
                    info.EnvironmentVariables[pair.Key] = pair.Value;
            return info;
        }

        public static Result Exec(string file, string args, IDictionary<string, string> env, int timeoutMs)
        {
            using (var process = Process.Start(Info(file, args, env)))
            {
                // Both reads start before the wait, so a child writing a lot cannot fill a pipe
                // and stall.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEndAsync();
                // Closing standard input gives the child end-of-input instead of a wait for keys.
                process.StandardInput.Close();
                // On timeout the child is killed and the test fails with the command line as the
                // message.
                if (!process.WaitForExit(timeoutMs))
                {
                    process.Kill();
                    throw new TimeoutException(file + " " + args);
                }
                process.WaitForExit();
                // a child that the program relaunched may hold the output open
                System.Threading.Tasks.Task.WaitAll(new[] { output, error }, 2000);
                return new Result
                {
                    ExitCode = process.ExitCode,
                    Output = (output.IsCompleted ? output.Result : "") + (error.IsCompleted ? error.Result : ""),
                };
            }
        }

        /// <summary>Whether the process lives (Mono cannot wait for a process that is not its child).</summary>
        public static bool Alive(int pid)
        {
            string stat = "/proc/" + pid + "/stat";
            // The state letter follows the ')' that ends the command name in /proc's stat line;
            // 'Z' marks an exited but unreaped process, which counts as dead. An IOException, such
            // as the process vanishing between the check and the read, also returns false.
            try { return File.Exists(stat) && File.ReadAllText(stat).Split(')')[1].Trim()[0] != 'Z'; }
            catch (IOException) { return false; }
        }

        /// <summary>The device stand-in's journal beside the program, one command a line.</summary>
        public static string Journal(string dir)
        {
            string file = Path.Combine(dir, "device.journal");
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }

        /// <summary>Waits until the journal's lines, from the first, begin with these commands in order.</summary>
        public static void WaitForJournal(string dir, params string[] commands)
        {
            // The message's listing of commands is built once, when this is called, not when the
            // wait times out.
            WaitFor(() => Commands(dir).Take(commands.Length).SequenceEqual(commands),
                "journal: " + string.Join(",", commands) + " expected, has " + string.Join(",", Commands(dir)));
        }

        public static string[] Commands(string dir)
        {
            // Keeps the first word of each non-empty line, so "interfaceopen <callername>…"
            // becomes "interfaceopen".
            return Journal(dir).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split(' ')[0]).ToArray();
        }

        /// <summary>The log's length now, so that later reads see only what was written since.</summary>
        public static long LogMark()
        {
            // 0 when no log exists yet, so a later read returns it whole.
            return File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;
        }

        public static string LogSince(long mark)
        {
            // The sharing flags let the program keep writing, or delete the log, while the test
            // reads it.
            using (var stream = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // If the log is now shorter than the mark, reading starts at its end and returns
                // nothing.
                stream.Position = Math.Min(mark, stream.Length);
                return new StreamReader(stream).ReadToEnd();
            }
        }

        public static void WriteConstIni(string content)
        {
            // null removes the file, restoring the no-const.ini default.
            if (content == null)
                File.Delete(ConstIni);
            else
                File.WriteAllText(ConstIni, content);
        }

        /// <summary>Waits until the condition holds, failing with the message after the timeout.</summary>
        public static void WaitFor(Func<bool> condition, string message, int timeoutMs = 20000)
        {
            // The condition is tested before the clock, so a condition already true returns at
            // once; otherwise it is polled every 100 ms until timeoutMs, when the assertion fails
            // with the message.
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < timeoutMs, message);
                Thread.Sleep(100);
            }
        }
    }
}
