/*
 * Runs the updater as a child process against packages written into a per-test temporary folder
 * and checks exit codes and effects: 0 on success, 10 for bad arguments with the usage text, 20
 * while a waited process still runs, 30 for a missing package and 50 when the package content is
 * rejected. The msiexec.exe reached through PATH is the one in the stubs folder, and the tests
 * read the log it writes.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using Xunit;

namespace Tests;

public class UpdaterTests : IDisposable
{
    private static readonly byte[] MsiSignature = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };

    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own folder, which Dispose
    /// removes with its contents.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("updater").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string Package(byte[] content)
    {
        var path = Path.Combine(_dir, "App.msi");
        File.WriteAllBytes(path, content);
        return path;
    }

    private static (int Code, string Out, string Err) Updater(params string[] args) => Run.Dll("Updater.dll", args);

    [Fact]
    public void Install_runs_msiexec_with_its_arguments_and_maps_a_failure_to_50()
    {
        var msi = Package(MsiSignature);
        var log = Path.Combine(_dir, "msi.log");

        var (code, stdout, _) = Updater("--msi", msi, "--silent", "--log", log, "--app", Path.Combine(_dir, "App.exe"));

        Assert.Equal(0, code);
        // TARGETDIR is the folder of the --app path with a trailing backslash, and the log's
        // content shows the command found on PATH received the package.
        Assert.Contains($"Running: msiexec.exe /i {msi} /qn /norestart /l*v {log} TARGETDIR={_dir}\\", stdout);
        Assert.Contains($"package: {msi}", File.ReadAllText(log));

        Assert.Equal(50, Updater("--msi", Package(new byte[] { 1, 2, 3 })).Code);
    }

    [Fact]
    public void Wait_pid_gives_20_while_the_app_runs_and_kill_closes_it_before_the_install()
    {
        var msi = Package(MsiSignature);
        using var app = Process.Start("sleep", "30");
        try
        {
            var pid = app.Id.ToString();

            // With a one-second wait the sleeping process is still alive, so the updater gives 20
            // and leaves it running.
            Assert.Equal(20, Updater("--msi", msi, "--wait-pid", pid, "--wait-seconds", "1").Code);
            Assert.False(app.HasExited);

            Assert.Equal(0, Updater("--msi", msi, "--wait-pid", pid, "--wait-seconds", "1", "--kill").Code);
            Assert.True(app.WaitForExit(5000));
        }
        finally
        {
            if (!app.HasExited) app.Kill();
        }
    }

    [Fact, UnsupportedOSPlatform("windows")]
    public void Restart_starts_the_app_in_its_folder_with_its_arguments()
    {
        var script = Path.Combine(_dir, "app.sh");
        // Writing to started.tmp and then renaming it makes started appear only once complete, so
        // the polling below never reads a partial file.
        File.WriteAllText(script, "#!/bin/sh\n{ pwd; printf '%s\\n' \"$@\"; } > started.tmp && mv started.tmp started\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var (code, _, _) = Updater("--msi", Package(MsiSignature), "--restart", "--app", script, "--app-args", "a b");

        Assert.Equal(0, code);
        var started = Path.Combine(_dir, "started");
        // Polls up to 100 times at 100 ms, about 10 seconds, because the restarted app may still
        // be running after the updater has exited.
        for (var i = 0; i < 100 && !File.Exists(started); i++) Thread.Sleep(100);
        // The pwd line equal to the temporary folder shows the app started in its own folder, and
        // "a b" arrives as two arguments.
        Assert.Equal(new[] { _dir, "a", "b" }, File.ReadAllLines(started));
    }

    [Fact]
    public void Bad_input_gives_10_with_the_usage_and_a_missing_package_30()
    {
        var (code, _, stderr) = Updater("--silent");
        Assert.Equal(10, code);
        Assert.Contains("Missing --msi", stderr);
        Assert.Contains("Updater.exe --msi <path>", stderr);

        Assert.Equal(10, Updater("--msi").Code);
        // --restart without --app is rejected as bad input.
        Assert.Equal(10, Updater("--msi", Package(MsiSignature), "--restart").Code);
        Assert.Equal(30, Updater("--msi", Path.Combine(_dir, "missing.msi")).Code);
    }
}
