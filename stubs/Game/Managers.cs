// Stand-in for the game, written for this project: the run, level, director, asset, game-mode and save managers (global namespace, found by name).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

public class Level : ScriptableObject
{
    public List<PrefabRef> ModulePrefabs = new List<PrefabRef>();
    internal static Level Create(string name) { var level = CreateInstance<Level>(); level.name = name; return level; }
}

public class PrefabRef
{
    public string PrefabName;
    public string ResourcePath;
}

public class RunManager : MonoBehaviour
{
    public enum ChangeLevelType { RunLevel, MainMenu }

    public static RunManager instance;
    public Level levelCurrent;
    public Level levelMainMenu;
    public List<Level> levels = new List<Level>();
    public Dictionary<string, GameObject> singleplayerPool = new Dictionary<string, GameObject>();
    public int levelsCompleted;
    static int sceneSerial;

    private void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetProgress() { levelsCompleted = 0; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevel(bool _completedLevel, bool _levelFailed, ChangeLevelType _changeLevelType = ChangeLevelType.RunLevel)
    {
        SemiFunc.OnSceneSwitch();
        bool toMenu = _changeLevelType == ChangeLevelType.MainMenu;
        if (toMenu && levelCurrent != levelMainMenu) SemiFunc.OnSessionLeave();
        if (_completedLevel && !_levelFailed && !toMenu && levelCurrent != levelMainMenu) levelsCompleted++;
        levelCurrent = toMenu ? levelMainMenu : levels[levelsCompleted % levels.Count];
        LoadLevelScene();
    }

    void LoadLevelScene()
    {
        Scene previous = SceneManager.GetActiveScene();
        string name = levelCurrent == levelMainMenu ? "Main Menu" : levelCurrent.name;
        Scene scene;
        try { scene = SceneManager.CreateScene(name); }
        catch (System.ArgumentException) { scene = SceneManager.CreateScene(name + " " + ++sceneSerial); }
        SceneManager.SetActiveScene(scene);
        BuildLevel();
        if (previous.IsValid() && previous.isLoaded && previous != scene) SceneManager.UnloadSceneAsync(previous);
    }

    internal void BuildLevel()
    {
        var generator = new GameObject("Level Generator").AddComponent<LevelGenerator>();
        var director = new GameObject("Game Director").AddComponent<GameDirector>();
        director.Seed = new System.Random().Next();
        if (levelCurrent == levelMainMenu) MainMenu.Build(); else MissionBuilder.Build();
        generator.GenerateDoneApply();
        director.SetStart();
    }
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;

    private void Awake() { Instance = this; }
    private void OnDestroy() { if (Instance == this) Instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateDoneApply() { Generated = true; }
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public int Seed;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetStart() { }
}

public class AssetManager : MonoBehaviour
{
    public static AssetManager instance;
    public Vector3 physDisabledPosition = new Vector3(0f, 2500f, 0f);

    private void Awake() { instance = this; }
}

public class GameManager : MonoBehaviour
{
    public enum LobbyTypes { Public, Private }

    public static GameManager instance;

    private void Awake() { instance = this; }
    public void SetGameMode(int mode) { }
    public void SetConnectRandom(bool value) { }
    public void SetLobbyType(LobbyTypes type) { }
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public string saveFileCurrent;

    private void Awake() { instance = this; }
    public void SaveFileCreate(string _saveName, bool _onlyCreate) { saveFileCurrent = _saveName; }
}

public static class SemiFunc
{
    public static bool RunIsLevel()
        => RunManager.instance != null && RunManager.instance.levels.Contains(RunManager.instance.levelCurrent);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnSceneSwitch() { Debug.Log("[Game] scene switch"); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnSessionLeave() { Debug.Log("[Game] session left"); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool UIMouseHover() => MenuManager.instance != null && MenuManager.instance.HoveredButton() != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool InputUIClick()
        => InputManager.instance != null && (InputManager.instance.IsUIClickFromMouseThisFrame() || InputManager.instance.IsUIClickFromKeyboardThisFrame());
}
