/*
 * Stand-in for the kiosk application, which is a host program not in this project. Run as
 * dotnet Galdelin.Kiosk.App.dll [SECONDS [RESTARTER_DLL TIMEOUT [REASON]]]
 * it says that it started, hands over to the restarter as its own child when given one, and then
 * stays running for SECONDS seconds (none by default) unless it is killed.
 */
using System.Diagnostics;

namespace KioskStandIn {
    class Program {
        static void Main(string[] args)
        {
            Console.WriteLine($"Kiosk started, PID {Environment.ProcessId}");

            if (args.Length > 1)
            {
                ProcessStartInfo startInfo = new() {
                    FileName = "dotnet",
                    UseShellExecute = false
                };
                foreach (string arg in args.Skip(1))
                    startInfo.ArgumentList.Add(arg);

                Process restarter = Process.Start(startInfo)!;
                // The restarter's exit code is printed if it ends while the kiosk still runs.
                restarter.EnableRaisingEvents = true;
                restarter.Exited += (_, _) => Console.WriteLine($"Restarter exited with code {restarter.ExitCode}");
                Console.WriteLine($"Restarter started, PID {restarter.Id}");
            }

            int seconds = args.Length > 0 ? int.Parse(args[0]) : 0;
            Thread.Sleep(TimeSpan.FromSeconds(seconds));
        }
    }
}
