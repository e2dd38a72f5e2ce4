/*
 * Stand-in for the download server (BrasaliaServerUrl): starts the server on a folder and a port
 * and serves until Enter is pressed.
 */
using System;

namespace DownloadHelperServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: DownloadHelperServer.exe <folder> [port]");
                return;
            }

            var port = args.Length > 1 ? int.Parse(args[1]) : Server.DefaultPort;
            using (var server = new Server(args[0], port))
            {
                server.Start();
                Console.WriteLine($"Serving {args[0]} at http://localhost:{port}/; press Enter to stop.");
                Console.ReadLine();
            }
        }
    }
}
