// Stand-in for the alerting backend: runs BackendServer on the port given as the only argument (default 5080).
using System;
using System.IO;
using System.Threading;

namespace Bradenix.Backend
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            var server = new BackendServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json"), port, Console.Out);
            server.Start();

            // Enter stops the server. Without console input (started in the background) it runs
            // until it is killed.
            if (Console.ReadLine() == null)
            {
                Thread.Sleep(Timeout.Infinite);
            }
            server.Stop();
        }
    }
}
