// Game server stand-in: the console program.
// dotnet run --project stubs/GameServer -- --port PORT [--user <file>] [--world <file>]
using System;
using System.Threading;

namespace GameServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 8080;
            string user = null, world = null;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--port") port = int.Parse(args[++i]);
                else if (args[i] == "--user") user = args[++i];
                else if (args[i] == "--world") world = args[++i];
            }
            var server = new Server(port, user, world);
            server.Start();
            Console.WriteLine("GameServer (stand-in) listening on ws://127.0.0.1:" + port + "/");
            var quit = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; quit.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => quit.Set();
            quit.WaitOne();
            server.Stop();
            return 0;
        }
    }
}
