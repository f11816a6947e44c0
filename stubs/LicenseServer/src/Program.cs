// Stand-in licence server: `LicenseServer [port]` (or LICENSE_SERVER_PORT; default 5099) listens on
// 127.0.0.1 and refuses every key. Point PST Viewer at it with PSTVIEWER_LICENSE_SERVER.
using System;
using System.Threading;

namespace LicenseServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string? portText = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("LICENSE_SERVER_PORT");
            int port = 5099;
            if (!string.IsNullOrWhiteSpace(portText) && (!int.TryParse(portText, out port) || port < 1 || port > 65535))
            {
                Console.Error.WriteLine("usage: LicenseServer [port]   (1-65535; default 5099)");
                return 2;
            }

            using var server = new StandInLicenseServer(port);
            server.RequestHandled += line => Console.WriteLine(line);
            server.Start();
            Console.WriteLine($"Stand-in licence server on {server.BaseAddress} (refuses every key).");
            Console.WriteLine($"Point PST Viewer at it: PSTVIEWER_LICENSE_SERVER={server.BaseAddress}");
            Console.WriteLine("Press Ctrl+C to stop.");

            using var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
            stop.Wait();
            return 0;
        }
    }
}
