// Stand-in for the game, written for this project: the input script that plays the keyboard and mouse, one command a line.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

internal static class InputScript
{
    internal static int Run(TextReader reader)
    {
        int errors = 0;
        string line;
        while (!EngineLoop.QuitRequested && (line = reader.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
            Console.WriteLine("> " + line);
            try { if (!Execute(line)) break; }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException || e is InvalidOperationException)
            { errors++; Console.Error.WriteLine("script error: " + line + ": " + e.Message); }
        }
        return errors;
    }

    static bool Execute(string line)
    {
        string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        string rest = line.Substring(parts[0].Length).Trim();
        switch (parts[0].ToLowerInvariant())
        {
            case "run": EngineLoop.RunSeconds(Number(parts[1])); break;
            case "press": { var key = Key(parts[1]); InputSimulator.KeyDown(key); EngineLoop.RunFrame(); InputSimulator.KeyUp(key); EngineLoop.RunFrame(); break; }
            case "hold": InputSimulator.KeyDown(Key(parts[1])); break;
            case "release": InputSimulator.KeyUp(Key(parts[1])); break;
            case "mouse": InputSimulator.MouseMove(Number(parts[1]), Number(parts[2])); break;
            case "down": InputSimulator.MouseDown(int.Parse(parts[1], CultureInfo.InvariantCulture)); break;
            case "up": InputSimulator.MouseUp(int.Parse(parts[1], CultureInfo.InvariantCulture)); break;
            case "scroll": InputSimulator.Scroll(Number(parts[1])); break;
            case "type": InputSimulator.TypeText(rest); EngineLoop.RunFrame(); break;
            case "click": Click(rest); break;
            case "screen": Screen(rest == "all"); break;
            case "objects": Objects(rest); break;
            case "mission": RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.RunLevel); break;
            case "menu": RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.MainMenu); break;
            case "quit": return false;
            default: throw new FormatException("unknown command " + parts[0]);
        }
        return true;
    }

    static float Number(string text) => float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

    static KeyCode Key(string name) => Enum.TryParse(name, true, out KeyCode key) && Enum.IsDefined(key) ? key : throw new FormatException("unknown key " + name);

    static void Click(string rest)
    {
        int n = 1;
        string text = rest;
        int space = rest.LastIndexOf(' ');
        if (space > 0 && int.TryParse(rest.Substring(space + 1), NumberStyles.None, CultureInfo.InvariantCulture, out int index)) { n = index; text = rest.Substring(0, space).TrimEnd(); }
        var matches = InputSimulator.LastDrawn.Where(c => c.Text == text).ToList();
        if (matches.Count == 0) matches = InputSimulator.LastDrawn.Where(c => string.Equals(c.Text?.Trim(), text, StringComparison.OrdinalIgnoreCase)).ToList();
        // A text drawn twice, one pixel down and right of itself, is a drop shadow: n counts each control once.
        matches = matches.Where(c => !matches.Any(o => o.Rect.x == c.Rect.x - 1 && o.Rect.y == c.Rect.y - 1 && o.Rect.size == c.Rect.size)).ToList();
        if (n < 1 || n > matches.Count) throw new ArgumentException("no control drawn with text \"" + text + "\"" + (n > 1 ? " number " + n : "") + " (found " + matches.Count + ")");
        var rect = matches[n - 1].Rect;
        InputSimulator.MouseMove(rect.center.x, rect.center.y);
        EngineLoop.RunFrame();
        InputSimulator.MouseDown(0);
        EngineLoop.RunFrame();
        InputSimulator.MouseUp(0);
        EngineLoop.RunFrame();
    }

    static void Objects(string filter)
    {
        foreach (var root in UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects())
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (t.name.Contains(filter, StringComparison.OrdinalIgnoreCase))
                    Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "  object \"{0}\" pos=({1:0.####},{2:0.####},{3:0.####}) euler=({4:0.#},{5:0.#},{6:0.#}) active={7} [{8}]",
                        t.name, t.position.x, t.position.y, t.position.z, t.eulerAngles.x, t.eulerAngles.y, t.eulerAngles.z, t.gameObject.activeInHierarchy,
                        string.Join(" ", t.GetComponents<Component>().Skip(1).Select(c => (c is Behaviour b && !b.enabled || c is Renderer r && !r.enabled ? "-" : "") + c.GetType().Name + (c is Renderer m && m.sharedMaterial ? "(" + m.sharedMaterial.name + ")" : "")))));
    }

    static void Screen(bool all)
    {
        var drawn = InputSimulator.LastDrawn.Where(c => all || c.Kind != "Texture").ToList();
        Console.WriteLine("screen: " + drawn.Count + " controls" + (all ? "" : " (textures left out; 'screen all' lists them)"));
        foreach (var c in drawn)
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "  {0} [{1:0.#},{2:0.#},{3:0.#},{4:0.#}] \"{5}\"{6}",
                c.Kind, c.Rect.x, c.Rect.y, c.Rect.width, c.Rect.height, (c.Text ?? "").Replace("\n", "\\n"), c.Enabled ? "" : " disabled"));
        if (MenuManager.instance) Console.WriteLine("  " + MenuManager.instance.Describe());
        Console.WriteLine("  cursor: visible=" + Cursor.visible + " lock=" + Cursor.lockState);
        Console.WriteLine("  scene: " + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
    }
}
