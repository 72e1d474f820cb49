namespace Velneto.LorsaTix.ScannerService
{
    public static class ConsoleMode
    {
        public static void Run(InterfaceLoadType interfaceLoadType) { }
    }
}
