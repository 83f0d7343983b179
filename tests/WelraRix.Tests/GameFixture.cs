using StardewModdingAPI.Framework;
using Xunit;

namespace WelraRix.Tests;

/// <summary>The built program with its Mods folder, as the README's build lays it out.</summary>
internal static class BuiltGame
{
    public static readonly string Directory = Find();

    private static string Find()
    {
        for (DirectoryInfo? dir = new(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, "WelraRix.sln")))
                return Path.Combine(dir.FullName, "bin", "game");
        }
        throw new DirectoryNotFoundException("WelraRix.sln not found above the test folder.");
    }

    /// <summary>Copies the built Mods folder, so a run starts from the files the build shipped.</summary>
    public static string CopyMods()
    {
        string target = Path.Combine(Path.GetTempPath(), "welrarix-tests-" + Guid.NewGuid().ToString("N"), "Mods");
        foreach (string file in System.IO.Directory.EnumerateFiles(Path.Combine(Directory, "Mods"), "*", SearchOption.AllDirectories))
        {
            string relative = Path.GetRelativePath(Path.Combine(Directory, "Mods"), file);
            if (Path.GetFileName(file) is "config.json" or ".legacy-config-migrated")
                continue;
            string destination = Path.Combine(target, relative);
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination);
        }
        return target;
    }
}

/// <summary>One headless game with every built mod loaded, shared by the tests in the "game" collection.</summary>
public sealed class GameFixture
{
    public readonly List<string> Log = new();
    public readonly ModLoader Loader;
    public readonly string ModsDir;

    public GameFixture()
    {
        // The test run already holds these assemblies; the loader reuses them rather than loading a second copy.
        _ = typeof(Pathoschild.Stardew.Automate.ModEntry).Assembly;
        _ = typeof(RotatableHoppers.ModEntry).Assembly;
        _ = typeof(UpgradedKegs.ModEntry).Assembly;
        ModLoader.Output = line => { lock (Log) Log.Add(line); };
        ModsDir = BuiltGame.CopyMods();
        Loader = ModLoader.Start(ModsDir);
    }

    /// <summary>Runs the game for the given number of ticks.</summary>
    public void Tick(int count = 1)
    {
        for (int i = 0; i < count; i++)
            Loader.Tick();
    }

    public string[] LogSince(int index)
    {
        lock (Log) return Log.Skip(index).ToArray();
    }
}

[CollectionDefinition("game")]
public sealed class GameCollection : ICollectionFixture<GameFixture>;
