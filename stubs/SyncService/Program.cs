// Stand-in of the braretia.mobi online sync service, as a console program:
// SyncService [port] serves the API on http://127.0.0.1:port/ until it is stopped.
using System;
using System.Threading;

namespace SyncService
{
    static class Program
    {
        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8642;
            using (SyncServer server = new SyncServer(port))
            {
                server.Start();
                Console.WriteLine("Sync service stand-in listening on " + server.BaseUrl);
                Console.WriteLine("(set BRARETIA_SYNC_URL=" + server.BaseUrl + " for the plug-in)");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
