// Stand-in for the BIM cloud server: the command line of the replacement server.
// mono build/BimServer.exe <port> [--seed seed.json] [--data <folder>] [--version <x.y.z> --package <file>]
using System;
using System.IO;
using System.Threading;

namespace BimServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out var port))
            {
                Console.Error.WriteLine("usage: BimServer.exe <port> [--seed seed.json] [--data <folder>] [--version <x.y.z> --package <file>]");
                return 1;
            }
            string seed = null, data = Path.Combine(Path.GetTempPath(), "BimServer-" + port), version = null, package = null;
            for (int i = 1; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--seed": seed = args[i + 1]; break;
                    case "--data": data = args[i + 1]; break;
                    case "--version": version = args[i + 1]; break;
                    case "--package": package = args[i + 1]; break;
                    default: Console.Error.WriteLine("unknown option " + args[i]); return 1;
                }
            }
            using (var server = new ReplacementServer(port, data))
            {
                if (seed != null) server.Store.LoadSeed(seed);
                server.Store.SetVersion(version, package);
                server.Start();
                Console.WriteLine("BIM replacement server on " + server.BaseUrl + ", data in " + data);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
