/*
 * Runs as a child of the kiosk application. It finds its parent process, waits for a timeout taken
 * from the first argument, ends that same parent if it is still running, and then starts the kiosk
 * application again. The parent is found through /proc on Linux or through
 * NtQueryInformationProcess on Windows, and its name and ID are kept in static fields for the
 * later check. StartKioskApp chooses between running the DLL under dotnet and running the platform
 * start script, whose path Consts builds from fixed base folders. Any exception is printed and the
 * process exits with code 0.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace RestarterApp {
    /// <summary>
    /// Each path is worked out on every access from the current OS. On Linux, StartScriptPath
    /// combines LinuxPath, AppName, AppFilesDirName and start.sh.
    /// </summary>
    public static class Consts {
        public const string KioskAppDll = "Galdelin.Kiosk.App.dll";
        public const string AppName = "galdelin.kiosk";

        public const string WinPath = "C:/";
        public const string LinuxPath = "/opt";
        public const string AppFilesDirName = "app";

        public const string StartLinux = "start.sh";
        public const string StartWin = "start.cmd";

        public static string StartScriptFile
            => RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? StartWin
                : StartLinux;

        public static string BasePath
            => RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? WinPath
                : LinuxPath;

        public static string AppDirPath
            => Path.Combine(BasePath, AppName);

        public static string AppFilesDirPath
            => Path.Combine(AppDirPath, AppFilesDirName);

        public static string StartScriptPath
            => Path.Combine(AppFilesDirPath, StartScriptFile);
    }

    class Program {
        private static string? parentProcessName;
        private static int parentProcessID;

        static async Task Main(string[] args)
        {
            try
            {
	            Process? parentProcess = GetParentProcess();
	            // Without a parent, for example on an OS other than Windows or Linux, nothing is
	            // restarted.
	            if (parentProcess == null)
		            return;

	            string? timeoutStr = args.FirstOrDefault();
	            // A missing or non-numeric first argument gives a 60-second wait, and the value is
	            // not range-checked.
	            if (!int.TryParse(timeoutStr, out int timeout))
		            timeout = 60;
				
	            string? reason = args.ElementAtOrDefault(1);
	            parentProcessName = parentProcess.ProcessName;
	            parentProcessID = parentProcess.Id;

	            Console.WriteLine($"{parentProcessName} {parentProcessID}");
	            Console.WriteLine($"Timeout: {timeout}, Reason: {reason}");

	            // Blocks the thread for the whole timeout, because nothing in Main is awaited.
	            Thread.Sleep(TimeSpan.FromSeconds(timeout));

	            // If no process with the parent's name remains, the app is started directly and
	            // nothing is killed.
	            var parentProcesses = Process.GetProcessesByName(parentProcessName);
	            if (!parentProcesses.Any())
	            {
					StartKioskApp(reason);
	                return;
	            }

				// Only the original parent, matched by ID within the same-named list, is killed.
				// Other instances with that name keep running.
				if (parentProcesses.Any(o => o.Id == parentProcessID && o.ProcessName == parentProcessName))
				{
					Process.GetProcessById(parentProcessID).Kill();

					// Gives the killed process one second to exit before a new instance starts.
					Thread.Sleep(TimeSpan.FromSeconds(1));
				}

				StartKioskApp(reason);
			}

			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
				Environment.Exit(0);
			}
        }

		private static void StartKioskApp(string? reason = null)
		{
			// Goes two directories up from the restarter's own base directory. For a base of
			// /x/y/z/, GetDirectoryName drops only the trailing separator, parentDir becomes /x/y,
			// newBase becomes /x, and the DLL is looked for directly in /x.
			string? parentDir = Directory.GetParent(Path.GetDirectoryName(AppContext.BaseDirectory)!)?.FullName;
			string? newBase  = Directory.GetParent(parentDir!)?.FullName;
			string fullAppPath = Path.Combine(newBase!, Consts.KioskAppDll);
			// The comparison ignores case, so "restartafterupdate" also selects the script, even
			// when the DLL exists.
			if (string.Equals(reason, "RestartAfterUpdate", StringComparison.OrdinalIgnoreCase))
			{
				StartScript();
				return;
			}

			// Обычный (не restart-after-update) сценарий: сначала пробуем DLL,
			// при её отсутствии запускаем скрипт запуска.
			if (!StartDll(fullAppPath))
			{
				StartScript();
			}
		}

        /// <summary>
        /// Returns false only when the file is missing. Otherwise it starts dotnet with the quoted
        /// path, working in the DLL's folder, and does not wait for it.
        /// </summary>
        private static bool StartDll(string appPath)
        {
            if (!File.Exists(appPath))
	            return false;

			ProcessStartInfo startInfo = new() {
				FileName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
					? "dotnet.exe"
					: "dotnet",
				Arguments = $"\"{appPath}\"",
				UseShellExecute = false,
				CreateNoWindow = false,
				WorkingDirectory = Path.GetDirectoryName(appPath)
			};

			Console.WriteLine($"Run DLL: {appPath}");
			Process.Start(startInfo);

            return true;
        }

        /// <summary>
        /// Uses the fixed path from Consts, not the restarter's location, and returns false if no
        /// script is there.
        /// </summary>
        private static bool StartScript()
        {
            string scriptPath = Consts.StartScriptPath;
            if (!File.Exists(scriptPath))
	            return false;

			ProcessStartInfo startInfo = new() {
				FileName = scriptPath,
				UseShellExecute = false,
				CreateNoWindow = false
			};

			Console.WriteLine($"Run script: {scriptPath}");
			Process.Start(startInfo);

			return true;
		}

        // Родительский процесс
        private static Process? GetParentProcess(int pid = -1)
        {
            // A negative pid, which is the default, means the current process.
            pid = pid < 0 ? Process.GetCurrentProcess().Id : pid;

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
	            return GetParentWindows(pid);

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
	            return GetParentLinux(pid);

            return null;
        }

		// Родительский процесс в Linux
        private static Process? GetParentLinux(int pid)
        {
	        string statPath = $"/proc/{pid}/status";
			if (!File.Exists(statPath))
				return null;

			// The status file holds a line such as "PPid:\t1234"; splitting at the first colon and
			// trimming gives 1234.
			string? ppidLine = File.ReadAllLines(statPath).FirstOrDefault(line => line.StartsWith("PPid:"));
			if (ppidLine == null)
				return null;

			if (!int.TryParse(ppidLine.Split(':', 2)[1].Trim(), out int ppid))
				return null;

			// Returns null if the parent has already exited.
			return Process.GetProcesses().FirstOrDefault(p => p.Id == ppid);
        }

		// Родительский процесс в Windows
        private static Process? GetParentWindows(int pid)
        {
	        var currProc = Process.GetProcessById(pid);

			PROCESS_BASIC_INFORMATION pbi = default;
			// Info class 0 fills PROCESS_BASIC_INFORMATION, and any nonzero status gives null.
			int status = NtQueryInformationProcess(currProc.Handle, 0, ref pbi, Marshal.SizeOf(pbi), out _);
			if (status != 0)
				return null;

			// The parent ID comes from InheritedFromUniqueProcessId and is matched against the
			// running processes.
			return Process.GetProcesses().FirstOrDefault(x => x.Id == pbi.InheritedFromUniqueProcessId.ToInt32());
        }

        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(IntPtr handle,
            int infoClass, ref PROCESS_BASIC_INFORMATION pbi, int size, out int returnLength);

        /// <summary>
        /// The field order and pointer-sized fields follow the native layout, so Marshal.SizeOf
        /// gives the size that is passed to ntdll.
        /// </summary>
        public struct PROCESS_BASIC_INFORMATION
        {
            public IntPtr Reserved1;
            public IntPtr PebBaseAddress;
            public IntPtr Reserved2_0;
            public IntPtr Reserved2_1;
            public IntPtr UniqueProcessId;
            public IntPtr InheritedFromUniqueProcessId;
        }
    }
}
