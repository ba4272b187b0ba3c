// Stand-in for the telemetry server, which is not to be had here: starts it from the command line.
using System;
using System.Threading;

namespace TelemetryServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 4 || !int.TryParse(args[0], out int port) || !int.TryParse(args[3], out int perMinute))
            {
                Console.Error.WriteLine("usage: TelemetryServer PORT ACCESS_TOKEN HASH_SECRET REQUESTS_PER_MINUTE");
                return 2;
            }

            using Server server = new(port, args[1], args[2], perMinute);
            server.Start();
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
