using System;
using System.Threading;
using Velneto.LorsaTix.OS.Logging;

namespace Velneto.LorsaTix.ScannerService
{
    /// <summary>
    /// Runs the background work in a console until Enter is pressed or the work ends by itself.
    /// </summary>
    public static class ConsoleMode
    {
        public static void Run(InterfaceLoadType interfaceLoadType)
        {
            OsLog.Console.Start();
            OsLog.Console.WriteDebugMessageAlways("Console mode: " + interfaceLoadType + ", press Enter to stop");

            var enter = new ManualResetEvent(false);
            var completed = new ManualResetEvent(false);
            var backgroundProcess = new BackgroundProcess(() => completed.Set());

            // End of input is not Enter: with no terminal the work runs until it ends by itself.
            var reader = new Thread(() =>
            {
                if (Console.ReadLine() != null)
                {
                    OsLog.WriteDebugMessageAlways("Enter pressed");
                    enter.Set();
                }
            });
            reader.IsBackground = true;
            reader.Start();

            backgroundProcess.Start(interfaceLoadType);
            WaitHandle.WaitAny(new WaitHandle[] { enter, completed });

            backgroundProcess.Stop();
            // The completion runs after the worker is no longer busy; dispose only once it is done.
            completed.WaitOne();
            backgroundProcess.Dispose();
            OsLog.Console.WriteDebugMessageAlways("Console mode completed");
            OsLog.Console.Stop();
        }
    }
}
