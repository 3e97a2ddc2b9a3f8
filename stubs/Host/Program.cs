// Stand-in of the AutoCAD program's start: `mono AcadHost.exe <plugin.dll>...` (see StandIn.Host).
internal static class Program
{
    [System.STAThread]
    private static int Main(string[] args) => StandIn.Host.Main(args);
}
