// Stand-in for the mail server: starts the HTTP stand-in on the prefix given on the command line
// (such as http://127.0.0.1:8025/) with the JSON seed file given after it, until it is stopped.
using System;
using System.IO;
using System.Threading;

namespace GallaliaServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: GallaliaServer.exe PREFIX SEED.json");
                return 2;
            }
            var server = new Server(File.ReadAllText(args[1]));
            server.Start(args[0]);
            Console.WriteLine("GallaliaServer listening on {0}", args[0]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
