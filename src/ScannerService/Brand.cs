/*
 * Shared names for the scanner service: its service name, the manufacturer folder taken from
 * OsCfg, and enums for load and session kinds.
 */
using Velneto.LorsaTix.OS;

namespace Velneto.LorsaTix.ScannerService
{
    public static class Brand
    {
        public const string ServiceName = "SolroDor";
        public const string MfgDir = OsCfg.MfgDir;
    }

    public enum InterfaceLoadType
    {
        Unknown,
        GetStatus,
        Desktop,
        DesktopUser,
        Service
    }

    public enum SessionChangeType
    {
        Unknown,
        LogOn,
        LogOff,
        LogOffForce
    }

    public delegate void BackgroundComplete();
}
