/*
 * Runs the built Mods-Updater executable end to end against a local stub API started with `dotnet
 * run`, and checks what it downloads, prints and replaces. Each test builds fresh temp folders for
 * the served content and for APPDATA, then calls Run, which starts the stub, waits for it to
 * announce itself, runs the updater and kills the stub afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

public class ProgramTests
{
    /// <summary>
    /// The updater sits beside the test assembly in the build output, with an .exe suffix only on
    /// Windows.
    /// </summary>
    static readonly string Exe = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "Mods-Updater.exe" : "Mods-Updater");

    static string TempFolder()
    {
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    }

    // Serves `served` through stubs/GitHubApi.cs and runs `exe` against it; returns what the program printed.
    static string Run(string served, string exe, string appData)
    {
        // Binding to port 0 makes the OS pick a free port, which is released again so the stub can
        // listen on it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        string stub = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "stubs", "GitHubApi.cs");
        var api = new ProcessStartInfo("dotnet") { ArgumentList = { "run", stub, "--", served, port.ToString() }, RedirectStandardOutput = true };
        using var server = Process.Start(api)!;
        try
        {
            // If the stub exits before printing its "Serving" line, ReadLine returns null and the
            // test fails with an exception.
            while (!server.StandardOutput.ReadLine()!.StartsWith("Serving")) { }
            var start = new ProcessStartInfo(exe) { RedirectStandardOutput = true };
            // Redirecting APPDATA keeps downloads inside a temp folder, where the first test looks
            // for .minecraft/mods.
            start.Environment["APPDATA"] = appData;
            start.Environment["MODS_UPDATER_API"] = $"http://127.0.0.1:{port}/";
            using var program = Process.Start(start)!;
            // Reading all output before WaitForExit stops a full stdout pipe from stalling the
            // child.
            string output = program.StandardOutput.ReadToEnd();
            program.WaitForExit();
            Assert.Equal(0, program.ExitCode);
            return output;
        }
        finally
        {
            // Passing true also kills the processes that `dotnet run` started, not only the dotnet
            // host.
            server.Kill(true);
        }
    }

    [Fact]
    public void DownloadsOnlyTheJarFilesIntoTheModsFolder()
    {
        string served = TempFolder(), appData = TempFolder();
        Directory.CreateDirectory(Path.Combine(served, "mods"));
        File.WriteAllText(Path.Combine(served, "mods", "a.jar"), "mod a");
        File.WriteAllText(Path.Combine(served, "mods", "b.jar"), "mod b");
        File.WriteAllText(Path.Combine(served, "mods", "notes.txt"), "not a mod");
        // The served executable is a byte copy of the one under test, so the final assertion
        // expects no .old backup.
        File.Copy(Exe, Path.Combine(served, "Mods-Updater.exe"));

        string output = Run(served, Exe, appData);

        string mods = Path.Combine(appData, ".minecraft", "mods");
        Assert.Equal(new[] { "a.jar", "b.jar" }, Directory.GetFiles(mods).Select(Path.GetFileName).OrderBy(n => n));
        Assert.Equal("mod a", File.ReadAllText(Path.Combine(mods, "a.jar")));
        Assert.Equal("mod b", File.ReadAllText(Path.Combine(mods, "b.jar")));
        Assert.Contains("Downloaded - a.jar", output);
        Assert.Contains("Downloaded - b.jar", output);
        Assert.Contains("All mods downloaded!", output);
        Assert.False(File.Exists(Exe + ".old"));
    }

    [Fact]
    public void AFailedListingPrintsTheError()
    {
        // An empty served folder yields a 404, which Run still requires to end with exit code 0.
        string output = Run(TempFolder(), Exe, TempFolder());

        Assert.Contains("Error: Response status code does not indicate success: 404", output);
    }

    [Fact]
    public void SelfUpdateReplacesAndStartsTheNewExecutable()
    {
        string served = TempFolder(), copy = TempFolder();
        // The whole build output is copied so the self-update overwrites the copy, not the shared
        // Exe.
        foreach (string file in Directory.GetFiles(AppContext.BaseDirectory))
        {
            File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
        }
        string exe = Path.Combine(copy, Path.GetFileName(Exe));
        File.WriteAllText(Path.Combine(served, "Mods-Updater.exe"), "#!/bin/sh\necho new version started\n");

        string output = Run(served, exe, TempFolder());

        Assert.Equal(File.ReadAllBytes(Path.Combine(served, "Mods-Updater.exe")), File.ReadAllBytes(exe));
        Assert.Equal(File.ReadAllBytes(Exe), File.ReadAllBytes(exe + ".old"));
        Assert.Contains("new version started", output);
    }
}
