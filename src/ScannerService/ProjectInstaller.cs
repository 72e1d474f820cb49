namespace Velneto.LorsaTix.ScannerService
{
    public static class ProjectInstaller
    {
        public static bool Install(bool wantDesktop) { return false; }
        public static bool Uninstall(bool doDelete) { return false; }
        public static bool UninstallWithin() { return false; }
        public static bool Start(int waitSeconds) { return false; }
        public static bool Stop(int waitSeconds) { return false; }
    }
}
