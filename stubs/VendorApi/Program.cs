// Replacement for the vendor's server, used for local runs and tests: the console entry point.
using System;
using System.IO;
using System.Threading;

namespace VendorApi
{
    internal static class Program
    {
        /// <summary>
        /// Arguments: [port (default 3000)] [data file (default data.json beside the program)].
        /// Serves until the process is ended; stdin is not read, so it may be closed.
        /// </summary>
        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 3000;
            string dataFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json");
            Server server = new Server(dataFile);
            server.Start(port);
            Console.WriteLine("VendorApi listening on http://127.0.0.1:" + port + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
