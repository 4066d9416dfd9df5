/*
 * Runs the built restarter as the kiosk application does: as the child of the kiosk stand-in,
 * which each test starts, and reads what both print. Every process that a test starts, the
 * restarted kiosk stand-in included, is ended by its PID, and whatever the test installed under
 * Consts.AppFilesDirPath is removed again.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Xunit;

namespace RestarterApp.Tests {
    public class RestarterTests : IDisposable {
        private static readonly string built = AppContext.BaseDirectory;
        private readonly string root = Directory.CreateTempSubdirectory().FullName;
        private readonly BlockingCollection<string> lines = new();
        private readonly List<int> pids = new();
        private readonly List<string> installed = new();
        private Process kiosk = null!;

        // A parent that still runs when the timeout ends is killed; one that has exited is left.
        [Theory]
        [InlineData(60, "1", 137)]
        [InlineData(2, "5", 0)]
        public void EndsParentIfRunningAndStartsDllAgain(int seconds, string timeout, int parentExitCode)
        {
            StartKiosk(seconds, Layout(true), timeout);

            Assert.Equal($"Run DLL: {Path.Combine(root, Consts.KioskAppDll)}", WaitFor("Run "));
            WaitFor("Kiosk started");
            Assert.True(kiosk.WaitForExit(10000));
            Assert.Equal(parentExitCode, kiosk.ExitCode);
        }

        [Theory]
        [InlineData(true, "restartAFTERupdate")]
        [InlineData(false, "Manual")]
        public void UpdateOrMissingDllStartsScript(bool withDll, string reason)
        {
            Install("start.sh", Consts.KioskAppDll, "Galdelin.Kiosk.App.runtimeconfig.json");
            StartKiosk(60, Layout(withDll), "0", reason);

            Assert.Equal($"Run script: {Consts.StartScriptPath}", WaitFor("Run "));
            WaitFor("Kiosk started");
        }

        [Fact]
        public void NonNumericTimeoutGivesSixtySeconds()
        {
            StartKiosk(60, Layout(true), "soon");

            Assert.Equal("Timeout: 60, Reason: ", WaitFor("Timeout: "));
        }

        [Fact]
        public void ExceptionIsPrintedAndExitCodeIsZero()
        {
            StartKiosk(60, Layout(true), "-5");

            WaitFor("Timeout: ");
            Assert.Contains("-5000", WaitFor(""));
            Assert.Equal("Restarter exited with code 0", WaitFor("Restarter exited"));
        }

        // Puts the restarter two folders below root, and the kiosk DLL in root when asked for.
        private string Layout(bool withDll)
        {
            string bin = Directory.CreateDirectory(Path.Combine(root, "restarter", "bin")).FullName;
            foreach (string ext in new[] { ".dll", ".runtimeconfig.json" })
            {
                File.Copy(Path.Combine(built, "RestarterApp" + ext), Path.Combine(bin, "RestarterApp" + ext));
                if (withDll)
                    File.Copy(Path.Combine(built, "Galdelin.Kiosk.App" + ext), Path.Combine(root, "Galdelin.Kiosk.App" + ext));
            }

            return Path.Combine(bin, "RestarterApp.dll");
        }

        // Copies the built files into the start script's folder, each unless one is already there.
        private void Install(params string[] files)
        {
            for (string? dir = Consts.AppFilesDirPath; dir != null && !Directory.Exists(dir); dir = Path.GetDirectoryName(dir))
                installed.Insert(0, dir);
            Directory.CreateDirectory(Consts.AppFilesDirPath);

            foreach (string file in files)
            {
                string target = Path.Combine(Consts.AppFilesDirPath, file);
                if (File.Exists(target))
                    continue;
                File.Copy(Path.Combine(built, file), target);
                installed.Add(target);
            }
        }

        private void StartKiosk(int seconds, params string[] restarterArgs)
        {
            ProcessStartInfo startInfo = new() {
                FileName = "dotnet",
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            startInfo.ArgumentList.Add(Path.Combine(built, Consts.KioskAppDll));
            startInfo.ArgumentList.Add(seconds.ToString());
            foreach (string arg in restarterArgs)
                startInfo.ArgumentList.Add(arg);

            kiosk = Process.Start(startInfo)!;
            pids.Add(kiosk.Id);
            StreamReader output = kiosk.StandardOutput;
            Task.Run(() => {
                for (string? line; (line = output.ReadLine()) != null;)
                    lines.Add(line);
            });
        }

        // Returns the next line that starts with prefix, and keeps the PID of each process started.
        private string WaitFor(string prefix)
        {
            while (lines.TryTake(out string? line, TimeSpan.FromSeconds(30)))
            {
                if (line.Contains("started, PID "))
                    pids.Add(int.Parse(line.Split("PID ")[1]));
                if (line.StartsWith(prefix))
                    return line;
            }

            throw new TimeoutException($"No line starting with '{prefix}'");
        }

        public void Dispose()
        {
            foreach (int pid in Enumerable.Reverse(pids))
            {
                try
                {
                    Process process = Process.GetProcessById(pid);
                    if (process.ProcessName == "dotnet")
                        process.Kill();
                }
                catch (Exception e) when (e is ArgumentException or InvalidOperationException)
                {
                    // Already exited.
                }
            }

            foreach (string path in Enumerable.Reverse(installed))
            {
                if (File.Exists(path))
                    File.Delete(path);
                else
                    Directory.Delete(path);
            }

            Directory.Delete(root, true);
        }
    }
}
