// Stand-in for the game, written for this project: REPO's Main (settings, game folder, main menu, BepInEx start, player loop, input script).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.SceneManagement;

internal static class GameSettings
{
    internal static string GameFolder, DataFolder, Script, Mic, Voice, Sounds, Speakers;
}

internal static class Program
{
    const string Usage = "REPO [--game <folder>] [--data <persistent-data folder>] [--script <file>] [--mic <wav>] [--voice <wav>] [--sounds <wav>] [--speakers <out.wav>] [plug-in flags...]";

    static int Main(string[] args)
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;
        CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
        for (int i = 0; i < args.Length; i++)
        {
            string value = i + 1 < args.Length ? args[i + 1] : null;
            switch (args[i])
            {
                case "--game": GameSettings.GameFolder = value; break;
                case "--data": GameSettings.DataFolder = value; break;
                case "--script": GameSettings.Script = value; break;
                case "--mic": GameSettings.Mic = value; break;
                case "--voice": GameSettings.Voice = value; break;
                case "--sounds": GameSettings.Sounds = value; break;
                case "--speakers": GameSettings.Speakers = value; break;
                case "--help": Console.WriteLine(Usage); return 0;
                default: continue;
            }
            if (value == null) { Console.Error.WriteLine("Missing value for " + args[i] + "\n" + Usage); return 2; }
            i++;
        }
        string game = Path.GetFullPath(GameSettings.GameFolder ?? "REPO-game");
        string data = Path.GetFullPath(GameSettings.DataFolder ?? Path.Combine(game, "userdata"));
        GameSettings.GameFolder = game; GameSettings.DataFolder = data;
        string plugins = Path.Combine(game, "BepInEx", "plugins");
        Directory.CreateDirectory(plugins);
        Directory.CreateDirectory(Path.Combine(game, "BepInEx", "config"));
        Directory.CreateDirectory(data);
        foreach (string file in new[] { "RepoReplay.dll", "0Harmony.dll" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(plugins, file), true);

        EngineLoop.Configure(data);
        if (GameSettings.Mic != null) Microphone.SourceWavPath = Path.GetFullPath(GameSettings.Mic);
        if (GameSettings.Speakers != null) AudioSettings.OutputWavPath = Path.GetFullPath(GameSettings.Speakers);
        Chainloader.Initialize(Path.Combine(game, "REPO.exe"));
        StartGame();
        Chainloader.Start();

        int errors;
        using (TextReader script = GameSettings.Script != null ? new StreamReader(GameSettings.Script) : Console.In)
            errors = InputScript.Run(script);
        EngineLoop.Quit();
        return errors == 0 ? 0 : 1;
    }

    static void StartGame()
    {
        SceneManager.SetActiveScene(SceneManager.CreateScene("Main Menu"));
        var managers = new GameObject("Game Managers");
        UnityEngine.Object.DontDestroyOnLoad(managers);
        var run = managers.AddComponent<RunManager>();
        managers.AddComponent<GameManager>();
        managers.AddComponent<StatsManager>();
        managers.AddComponent<AssetManager>();
        managers.AddComponent<InputManager>();
        managers.AddComponent<CursorManager>();
        run.levelMainMenu = Level.Create("Level - Main Menu");
        run.levels.Add(Level.Create("Level - Mission"));
        run.levelCurrent = run.levelMainMenu;
        run.BuildLevel();
        MissionBuilder.Font(); // the game's font asset is loaded with the menu
        MissionBuilder.Prefabs(run, run.levels[0]);
    }
}
