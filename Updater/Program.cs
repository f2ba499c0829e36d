using System.Diagnostics;

internal static class Program
{
    /*
     * Updater.exe usage examples (copy/paste)

     * Example A: Run silently after it kills the app and restarts it (recommended)
     * This asks PID 1234 (your app) to close. If it won't close, it kills it. Then it installs and reopens the app.
     * Replace the file paths with your real MSI and app paths.

     * Updater.exe --msi "C:\Temp\App.msi" --silent --wait-pid 1234 --kill --restart --app "C:\Program Files\App\App.exe"

     * Example B: Same update, but with more waiting time (2 minutes)
     * Use this if the app takes longer to close safely.

     * Updater.exe --msi "C:\Temp\App.msi" --silent --wait-pid 1234 --wait-seconds 120 --kill --restart --app "C:\Program Files\App\App.exe"

     * Example C: Run MSI and write a log file (best for debugging MSI issues)
     * This creates a text log that shows what the MSI installer did and why it failed (if it failed).

     * Updater.exe --msi "C:\Temp\App.msi" --silent --log "C:\Temp\msi.log"
     */
    public static int Main(string[] args)
    {
        try
        {
            var opts = Options.Parse(args);

            if (!File.Exists(opts.MsiPath))
            {
                Console.Error.WriteLine($"MSI not found: {opts.MsiPath}");
                // The exit codes are: 10 bad arguments, 20 process still running, 30 MSI missing,
                // 40/50 install failed, 60 restart failed, 70 no app path.
                return 30;
            }

            // 1) Wait for parent/app process to exit (optional)
            if (opts.WaitPid is { } pid)
            {
                if (!WaitForProcessExit(pid, opts.WaitSeconds))
                {
                    if (opts.KillIfRunning)
                    {
                        if (!TryKillProcessTree(pid))
                        {
                            Console.Error.WriteLine($"Process PID {pid} did not exit within {opts.WaitSeconds}s and kill failed.");
                            return 20;
                        }
                    }
                    else
                    {
                        Console.Error.WriteLine($"Process PID {pid} did not exit within {opts.WaitSeconds}s.");
                        return 20;
                    }
                }
            }

            // 2) Run msiexec
            var msiArgs = BuildMsiExecArgs(opts);
            Console.WriteLine($"Running: msiexec.exe {msiArgs}");
            var code = RunProcess("msiexec.exe", msiArgs);
            Console.WriteLine($"msiexec exit code: {code}");

            // Normalize
            if (code != 0 && code != 3010 && code != 1641)
                return 50;

            // 3) Restart app (optional)
            if (opts.Restart)
            {
                // Parse already rejects --restart without --app, so this return 70 is only a
                // second guard.
                if (string.IsNullOrWhiteSpace(opts.AppPath))
                    return 70;

                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = opts.AppPath,
                        Arguments = opts.AppArgs ?? "",
                        UseShellExecute = true,
                        WorkingDirectory = Path.GetDirectoryName(opts.AppPath) ?? Environment.CurrentDirectory
                    });
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"Restart failed: {ex}");
                    return 60;
                }
            }

            // Success codes 3010 and 1641 from msiexec pass through unchanged, so the caller still
            // sees that a reboot is pending or was started; 0 stays 0.
            return code;
        }
        catch (Options.BadArgsException ex)
        {
            Console.Error.WriteLine(ex.Message);
            // Argument errors print the usage text and exit 10. Other unexpected errors exit 50,
            // the same as a failed install.
            Console.Error.WriteLine(Options.Usage);
            return 10;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.ToString());
            return 50;
        }
    }

    private static string BuildMsiExecArgs(Options o)
    {
        // /i "msi" [/qn] /norestart [/l*v "log"] [TARGETDIR="dir"]
        var msi = Quote(o.MsiPath);
        var ui = o.Silent ? "/qn" : ""; // /qn = no UI
        var log = string.IsNullOrWhiteSpace(o.LogPath) ? "" : $"/l*v {Quote(o.LogPath)}";

        string? targetDir = null;

        // If --app is provided, TARGETDIR is inferred from its folder.
        if (!string.IsNullOrWhiteSpace(o.AppPath))
        {
            targetDir = Path.GetDirectoryName(o.AppPath);
        }

        // TARGETDIR comes from the --app folder even without --restart. The trailing backslash is
        // added, so "C:\App\App.exe" gives TARGETDIR="C:\App\".
        var td = string.IsNullOrWhiteSpace(targetDir) ? "" : $"TARGETDIR={Quote(EnsureTrailingBackslash(targetDir))}";

        // Empty parts such as a missing /qn, log or TARGETDIR are dropped, so no double spaces
        // appear in the command line.
        return string.Join(" ", new[] { "/i", msi, ui, "/norestart", log, td }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
    }

    private static bool WaitForProcessExit(int pid, int waitSeconds)
    {
        try
        {
            var p = Process.GetProcessById(pid);
            if (p.HasExited) return true;
            return p.WaitForExit(waitSeconds * 1000);
        }
        catch (ArgumentException)
        {
            // GetProcessById throws ArgumentException for a PID that is not running, and that is
            // treated as already exited.
            return true; // process not found => already exited
        }
    }

    private static bool TryKillProcessTree(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            if (p.HasExited) return true;

            // The whole tree is killed so that child processes holding files open do not block the
            // installer.
            p.Kill(entireProcessTree: true);
            p.WaitForExit(15000);
            // Success requires the process to be gone within 15 s; any exception, such as access
            // denied, reports failure.
            return p.HasExited;
        }
        catch
        {
            return false;
        }
    }

    private static int RunProcess(string file, string arguments)
    {
        var psi = new ProcessStartInfo
        {
            FileName = file,
            Arguments = arguments,
            UseShellExecute = true // needed to elevate/UAC if not already elevated
        };

        using var p = Process.Start(psi);
        // A null Process gives 40, which is not an msiexec success code, so Main maps it to 50.
        if (p == null) return 40;
        p.WaitForExit();
        return p.ExitCode;
    }

    /// <summary>
    /// Only paths with a space get quotes, so "C:\Temp\App.msi" stays bare and "C:\Program
    /// Files\x.msi" is wrapped.
    /// </summary>
    private static string Quote(string s)
        => s.Contains(' ') ? $"\"{s}\"" : s;

    private static string EnsureTrailingBackslash(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return path;
        return path.EndsWith("\\", StringComparison.Ordinal) ? path : path + "\\";
    }

    private sealed class Options
    {
        public static readonly string Usage =
@"Updater.exe --msi <path> [--silent] [--wait-pid <pid>] [--wait-seconds <n>] [--kill]
            [--restart --app <path> [--app-args <args>]] [--log <msi.log>]

Examples:
  Updater.exe --msi ""C:\Temp\App.msi"" --silent --wait-pid 1234 --kill --restart --app ""C:\Program Files\App\App.exe""
  Updater.exe --msi ""C:\Temp\App.msi"" --log ""C:\Temp\msi.log""";

        public string MsiPath { get; init; } = "";
        public bool Silent { get; init; }
        public int? WaitPid { get; init; }
        public int WaitSeconds { get; init; } = 30;
        public bool KillIfRunning { get; init; }

        public bool Restart { get; init; }
        public string? AppPath { get; init; }
        public string? AppArgs { get; init; }

        public string? LogPath { get; init; }

        public static Options Parse(string[] args)
        {
            string? Get(string name)
            {
                // The value lookup is case-sensitive and uses the first match, but Has ignores
                // case. So "--SILENT" counts as a flag while "--MSI" is not found.
                var idx = Array.IndexOf(args, name);
                if (idx < 0) return null;
                if (idx + 1 >= args.Length) throw new BadArgsException("Missing value for " + name);
                return args[idx + 1];
            }

            bool Has(string name) => args.Contains(name, StringComparer.OrdinalIgnoreCase);

            var msi = Get("--msi") ?? throw new BadArgsException("Missing --msi");
            int? waitPid = null;
            var pidStr = Get("--wait-pid");
            // A --wait-pid value that is not a number is ignored without an error, and the wait
            // step is skipped entirely.
            if (pidStr != null && int.TryParse(pidStr, out var pid)) waitPid = pid;

            var waitSecondsStr = Get("--wait-seconds");
            int waitSeconds = 30;
            // Values outside the range are clamped to 1..600 seconds, so 0 becomes 1 and 900
            // becomes 600. The millisecond product in WaitForProcessExit stays within int range.
            if (waitSecondsStr != null && int.TryParse(waitSecondsStr, out var ws)) waitSeconds = Math.Clamp(ws, 1, 600);

            var restart = Has("--restart");
            var appPath = Get("--app");
            var appArgs = Get("--app-args");

            if (restart && string.IsNullOrWhiteSpace(appPath))
                throw new BadArgsException("Missing --app (required when --restart is set)");

            return new Options
            {
                MsiPath = msi,
                Silent = Has("--silent"),
                WaitPid = waitPid,
                WaitSeconds = waitSeconds,
                KillIfRunning = Has("--kill"),
                Restart = restart,
                AppPath = appPath,
                AppArgs = appArgs,
                LogPath = Get("--log")
            };
        }

        public sealed class BadArgsException : Exception
        {
            public BadArgsException(string msg) : base(msg) { }
        }
    }
}
