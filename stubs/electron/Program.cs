// Stand-in for the app's runtime (node_modules/electron/dist/electron.exe), which is built
// elsewhere. The installer only checks for it, registers it and starts it: it prints one line
// with its arguments and exits 0.
using System;

namespace ElectronStandIn
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            Console.WriteLine("electron stand-in: " + string.Join(" ", args));
            return 0;
        }
    }
}
