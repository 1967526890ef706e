// Stand-in for the online services the Wolf plug-in calls: console entry that runs the local server.
using System;
using System.Threading;

namespace WolfServices
{
    public static class Program
    {
        /// <summary>Usage: WolfServices.exe [port] [dataFolder]; defaults 5087 and "data" next to the exe.</summary>
        public static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5087;
            var server = new StubServer(port, args.Length > 1 ? args[1] : null);
            server.Start();
            Console.WriteLine($"WolfServices listening on {server.BaseUrl} (data: {server.DataFolder})");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
