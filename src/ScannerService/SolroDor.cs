/*
 * Runs as an operating-system service that passes service-control events on to a
 * BackgroundProcess. Starting the service starts the background work in service mode. Session
 * changes are mapped to log-on and log-off kinds; a suspend is reported as a forced log-off and a
 * resume as a power-change toggle. When the background work finishes, its callback stops the
 * service and, off Windows, also sends SIGTERM to its own process. Stopping clears the reference,
 * so events that arrive later are ignored.
 */
using System;
using System.ServiceProcess;
using System.Threading;

using System.Management;
using System.ComponentModel;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using System.Resources;
using Velneto.LorsaTix.OS;
using Velneto.LorsaTix.OS.Logging;

namespace Velneto.LorsaTix.ScannerService
{
    public class SolroDor : ServiceBase
    {
        /// <summary>
        /// Set in the constructor and cleared in OnStop; every handler checks it for null, so
        /// events after a stop do nothing.
        /// </summary>
        private BackgroundProcess _backgroundprocess;
        private System.ComponentModel.IContainer components = null;
        public SolroDor() {
            InitializeComponent();
            // Both flags are set in the constructor, before the service runs; without them the
            // host does not call OnSessionChange or OnPowerEvent.
            this.CanHandleSessionChangeEvent = true;
            this.CanHandlePowerEvent = true;
             // This runs after InitializeComponent, so this name replaces the one set there.
             this.ServiceName = Brand.ServiceName;
            // BackgroundComplete is handed over as the callback that ends the service when the
            // work finishes.
            _backgroundprocess = new BackgroundProcess(BackgroundComplete);
        }

        protected override void OnStart(string[] args) {
            OsLog.WriteDebugMessageAlways("Service is starting", Level.Info);
            if (_backgroundprocess != null) {
                _backgroundprocess.Start(InterfaceLoadType.Service);
            }
        }

        protected override void OnStop() {
            OsLog.WriteDebugMessageAlways("Service is stopping", Level.Info);
            if (_backgroundprocess != null) {
                _backgroundprocess.Stop();
                // Clearing the reference makes Dispose skip this object and turns later event
                // handlers into no-ops.
                _backgroundprocess = null;
            }            
        }
        protected override void OnSessionChange(SessionChangeDescription changeDescription) {
            OsLog.WriteDebugMessage("Session changed: " + changeDescription.SessionId.ToString(CultureInfo.InvariantCulture) + " - " + changeDescription.Reason.ToString(), Level.Info);
            base.OnSessionChange(changeDescription);

            // Example: SessionLock stays Unknown, so nothing is forwarded, and SessionLogoff
            // becomes LogOffForce, while a console or remote disconnect is only LogOff; reasons
            // not listed also stay Unknown.
            SessionChangeType changeType = SessionChangeType.Unknown;
            switch (changeDescription.Reason) {
                case SessionChangeReason.ConsoleConnect:
                case SessionChangeReason.RemoteConnect:
                case SessionChangeReason.SessionLogon:
                    changeType = SessionChangeType.LogOn;
                    break;
                case SessionChangeReason.ConsoleDisconnect:
                case SessionChangeReason.RemoteDisconnect:
                    changeType = SessionChangeType.LogOff;
                    break;
                case SessionChangeReason.SessionLogoff:
                    changeType = SessionChangeType.LogOffForce;
                    break;
                case SessionChangeReason.SessionLock:
                case SessionChangeReason.SessionUnlock:
                case SessionChangeReason.SessionRemoteControl:
                    // don't need to take any action
                    changeType = SessionChangeType.Unknown; 
                    break;

            }

            if (_backgroundprocess != null && changeType != SessionChangeType.Unknown) {
                _backgroundprocess.SessionChanged(changeType, changeDescription.SessionId);
            }

            
        }

        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus) {

            OsLog.WriteDebugMessage( "power changed: " + powerStatus, Level.Info);
            base.OnPowerEvent(powerStatus);
            if (_backgroundprocess != null) {
                // A suspend is forwarded as a forced log-off with the fixed session id 999.
                if ( powerStatus == PowerBroadcastStatus.Suspend) {
                    _backgroundprocess.SessionChanged(SessionChangeType.LogOffForce, 999);               
                } else if ( powerStatus == PowerBroadcastStatus.ResumeSuspend) {
                     
                    // On resume the power state is reported off, then on again after a 3-second
                    // pause that blocks this handler.
                    _backgroundprocess.PowerChange(false);
                    Thread.Sleep(3000);
                    _backgroundprocess.PowerChange(true);
                }
            }
            return true;
        }

        void BackgroundComplete() {
            OsLog.Console.WriteDebugMessageAlways("background completed - issue stop", false);
            // Stop runs OnStop, which stops the background process and clears it.
            this.Stop();
            // Mono's ServiceBase.Stop only runs OnStop; its service host ends on SIGTERM.
            if (!OsCfg.IsWindows()) {
                kill(System.Diagnostics.Process.GetCurrentProcess().Id, SIGTERM);
            }
        }

        /// <summary>
        /// Signal number passed to the libc kill call below.
        /// </summary>
        const int SIGTERM = 15;

        [System.Runtime.InteropServices.DllImport("libc")]
        static extern int kill(int pid, int sig);

        protected override void Dispose(bool disposing) {
            if (disposing) {
                if (components != null) {
                    components.Dispose();
                }
                // After OnStop has run this is null, so only a process that was never stopped is
                // disposed here.
                if (_backgroundprocess != null) {
                    _backgroundprocess.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            // 
            // SolroDor
            // 
            this.ServiceName = "tbdnetworkmonitor";
        }
    }
}
