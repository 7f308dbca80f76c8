// Stand-in for the vendor's web back end (version check, licence middleware, news, terms, tracking,
// AI-extension downloads): command line entry that serves until killed.
using System;
using System.IO;
using System.Threading;

namespace BackEnd
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 5080;
            string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length && int.TryParse(args[i + 1], out int p) && p > 0 && p < 65536)
                {
                    port = p;
                    i++;
                }
                else if (args[i] == "--data" && i + 1 < args.Length)
                {
                    data = args[++i];
                }
                else
                {
                    Console.Error.WriteLine("Usage: BackEnd.exe [--port N] [--data DIR]");
                    return 2;
                }
            }
            var server = new BackEndServer(port, data);
            server.Start();
            Console.WriteLine("Back end listening on " + server.BaseAddress);
            var stopped = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stopped.Set();
            };
            stopped.WaitOne();
            server.Stop();
            return 0;
        }
    }
}
