/*
 * Starts the built program once as a child process and checks its combined console output.
 * ProgramRun first deletes every config.json under Mods, so the run starts from defaults. It then
 * feeds a fixed command script on standard input, ending with quit, and stores stdout followed by
 * stderr. ProgramTests receives that single instance through IClassFixture, so all three tests
 * read the same run.
 */
using System.Diagnostics;
using Xunit;

namespace WelraRix.Tests;

/// <summary>Starts the built program the README's way (a display is needed) and types console commands.</summary>
public sealed class ProgramRun
{
    public readonly string Output;
    public readonly string ModsDir = Path.Combine(BuiltGame.Directory, "Mods");

    public ProgramRun()
    {
        foreach (string config in Directory.EnumerateFiles(ModsDir, "config.json", SearchOption.AllDirectories))
            File.Delete(config);
        var start = new ProcessStartInfo("dotnet", "StardewModdingAPI.dll")
        {
            WorkingDirectory = BuiltGame.Directory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using Process process = Process.Start(start)!;
        // Both streams are read asynchronously before any input is written. A full output pipe
        // therefore can't stall the child while the test waits for it to exit.
        Task<string> error = process.StandardError.ReadToEndAsync();
        Task<string> output = process.StandardOutput.ReadToEndAsync();
        process.StandardInput.WriteLine("help");
        process.StandardInput.WriteLine("player_add (BC)275 2");
        process.StandardInput.WriteLine("left_hopper");
        // validate is sent twice, once plain and once with automation. BothSelfTestSuitesPass
        // counts on this to find exactly two KegPriorityFixture lines.
        process.StandardInput.WriteLine("validate");
        process.StandardInput.WriteLine("validate automation");
        process.StandardInput.WriteLine("quit");
        // Closing standard input ends the script. A process still running after 120 seconds is
        // killed together with its children, and whatever output was gathered is checked.
        process.StandardInput.Close();
        if (!process.WaitForExit(120_000))
            process.Kill(entireProcessTree: true);
        Output = output.Result + error.Result;
    }
}

public class ProgramTests(ProgramRun run) : IClassFixture<ProgramRun>
{
    [Fact]
    public void StartsWithBothHostedModulesAndQuits()
    {
        Assert.Contains("Loaded RotatableHoppers as a WelraRix component.", run.Output);
        Assert.Contains("Loaded UpgradedKegs as a WelraRix component.", run.Output);
        Assert.Contains("Quitting.", run.Output);
        // All config files were deleted before the run, so this file exists only if the program
        // wrote it. The whole output is passed as the failure message.
        Assert.True(File.Exists(Path.Combine(run.ModsDir, "WelraRix", "config.json")), run.Output);
    }

    [Fact]
    public void ConsoleCommandsFromModsAndLoaderRun()
    {
        // The script asks for help first. Each command name followed by a colon must appear
        // somewhere in the output.
        foreach (string command in new[] { "left_hopper:", "up_hopper:", "right_hopper:", "player_add:" })
            Assert.Contains(command, run.Output);
        Assert.DoesNotContain("Unknown command", run.Output);
        Assert.DoesNotContain("command failed", run.Output);
    }

    [Fact]
    public void BothSelfTestSuitesPass()
    {
        Assert.Contains("Validation results: automation PASSED, logistics PASSED", run.Output);
        // A second run clears the first run's keg fixture and builds it on the same free strip.
        string[] kegFixtures = run.Output.Split('\n').Where(line => line.Contains("KegPriorityFixture:")).ToArray();
        Assert.Equal(2, kegFixtures.Length);
        Assert.Equal(kegFixtures[0], kegFixtures[1]);
    }
}
