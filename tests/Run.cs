/*
 * Launches a built assembly through the dotnet host, waits for it to exit and returns its exit
 * code with all it wrote to standard output and error.
 */
using System.Diagnostics;

namespace Tests;

/// <summary>Runs a program built beside the tests as its user does, with stubs/ first on PATH.</summary>
internal static class Run
{
    private static readonly string Stubs = FindStubs(AppContext.BaseDirectory);

    public static (int Code, string Out, string Err) Dll(string dll, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["PATH"] = Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");

        using var p = Process.Start(psi)!;
        // Both streams are drained asynchronously before waiting, so a child that fills one pipe
        // cannot stall while the other goes unread.
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        p.WaitForExit();
        return (p.ExitCode, stdout.Result, stderr.Result);
    }

    private static string FindStubs(string dir)
    {
        while (!File.Exists(Path.Combine(dir, "stubs", "msiexec.exe")))
            dir = Path.GetDirectoryName(dir.TrimEnd('/'))!;
        return Path.Combine(dir, "stubs");
    }
}
