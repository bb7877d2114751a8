using System.Diagnostics;
using Xunit;

namespace RepoReplay.Tests;

[CollectionDefinition("game", DisableParallelization = true)]
public class GameCollection { }

/// <summary>Runs the built game stand-in (REPO) the way a user does: its own game and data folders in a
/// temporary directory, an input script, and the plug-in's flags; then exposes its printed output and files.</summary>
public sealed class GameRun
{
    public readonly string Root, Game, Data;
    public string Output { get; private set; } = "";
    public int ExitCode { get; private set; }

    public GameRun(string root = null)
    {
        Root = root ?? Directory.CreateTempSubdirectory("repo-run-").FullName;
        Game = Path.Combine(Root, "game");
        Data = Path.Combine(Root, "data");
    }

    public string Replays => Path.Combine(Game, "BepInEx", "plugins", "Replays");
    public string Config => Path.Combine(Game, "BepInEx", "config", "evlavo.repo.replay.cfg");
    public string Log => File.ReadAllText(Path.Combine(Game, "BepInEx", "LogOutput.log"));

    static string Repo()
    {
        string dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "RepoReplay.sln"))) dir = Path.GetDirectoryName(dir);
        string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
        return Path.Combine(dir, "stubs", "Game", "bin", configuration, "net10.0", "REPO.dll");
    }

    /// <summary>Runs one game session with the script's lines; quit is appended.</summary>
    public GameRun Play(string script, params string[] arguments)
    {
        string file = Path.Combine(Root, "script.txt");
        File.WriteAllText(file, script + "\nquit\n");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string argument in new[] { Repo(), "--game", Game, "--data", Data, "--script", file }.Concat(arguments))
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start);
        var error = process.StandardError.ReadToEndAsync();
        Output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(300_000), "the game did not quit");
        Output += error.Result;
        ExitCode = process.ExitCode;
        return this;
    }

    public string[] Bundle(string suffix) => Directory.GetFiles(Replays, "*.repo_rep" + suffix);
}
