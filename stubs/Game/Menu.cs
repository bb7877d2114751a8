// Stand-in for the game, written for this project: the main menu (buttons, menu cursor, cursor and UI-input managers) in the global namespace.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

internal static class MainMenu
{
    internal static void Build()
    {
        var camera = new GameObject("Menu Camera") { tag = "MainCamera" };
        camera.AddComponent<Camera>();
        camera.AddComponent<AudioListener>();
        var menu = new GameObject("Menu Manager").AddComponent<MenuManager>();
        var button = new GameObject("Menu Button - Singleplayer").AddComponent<MenuButton>();
        button.transform.SetParent(menu.transform, false);
        button.buttonText = "SINGLEPLAYER";
        button.rect = new Rect(80f, 700f, 320f, 60f);
        button.action = () => RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.RunLevel);
        menu.buttons.Add(button);
        var cursor = new GameObject("Menu Cursor").AddComponent<MenuCursor>();
        var mesh = new GameObject("Cursor Mesh");
        mesh.transform.SetParent(cursor.transform, false);
        mesh.AddComponent<MeshFilter>();
        mesh.AddComponent<MeshRenderer>();
        var canvas = new GameObject("Cursor Canvas");
        canvas.transform.SetParent(cursor.transform, false);
        canvas.AddComponent<Canvas>();
        menu.cursor = cursor;
    }
}

public class MenuManager : MonoBehaviour
{
    public static MenuManager instance;
    public List<MenuButton> buttons = new List<MenuButton>();
    public MenuCursor cursor;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    internal MenuButton HoveredButton()
    {
        var mouse = Input.mousePosition;
        var point = new Vector2(mouse.x, Screen.height - mouse.y);
        return buttons.Find(b => b && b.isActiveAndEnabled && b.rect.Contains(point));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        var hovered = SemiFunc.UIMouseHover() ? HoveredButton() : null;
        if (hovered) hovered.RegisterHover();
        foreach (var button in buttons) if (button) button.HoverLogic();
        if (hovered && SemiFunc.InputUIClick()) hovered.OnPointerClick();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        if (CursorManager.instance) CursorManager.instance.Unlock(0.1f);
        if (cursor && HoveredButton()) cursor.Show();
    }

    internal string Describe()
    {
        var text = "game menu:";
        foreach (var b in buttons)
            if (b) text += " [" + b.buttonText + " hovered=" + b.hovering + " clicks=" + b.clicks + "]";
        if (!cursor) return text;
        foreach (var r in cursor.GetComponentsInChildren<Renderer>(true)) text += " cursor-renderer=" + (r.enabled ? "shown" : "hidden");
        foreach (var c in cursor.GetComponentsInChildren<Canvas>(true)) text += " cursor-canvas=" + (c.enabled ? "shown" : "hidden");
        var at = cursor.transform.localPosition;
        return text + " menu-cursor-at=(" + at.x + "," + at.y + ")";
    }
}

public class MenuButton : MonoBehaviour
{
    public string buttonText;
    public Rect rect;
    public bool hovering;
    public int clicks;
    public System.Action action;
    int hoverFrame = -1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RegisterHover() { hoverFrame = Time.frameCount; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HoverLogic() { hovering = hoverFrame == Time.frameCount; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPointerClick()
    {
        clicks++;
        Debug.Log("[Game] menu button " + buttonText + " clicked");
        action?.Invoke();
    }
}

public class MenuCursor : MonoBehaviour
{
    bool overridden;
    Vector3 overridePosition;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        transform.localPosition = overridden ? overridePosition : Input.mousePosition;
        overridden = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OverridePosition(Vector3 position) { overridePosition = position; overridden = true; }
}

public class CursorManager : MonoBehaviour
{
    public static CursorManager instance;
    public float unlockTimer;

    private void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (unlockTimer > 0f) { unlockTimer -= Time.deltaTime; Cursor.lockState = CursorLockMode.None; }
        else Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Unlock(float _time) { unlockTimer = Mathf.Max(unlockTimer, _time); }
}

public class InputManager : MonoBehaviour
{
    public static InputManager instance;

    private void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsUIClickFromMouseThisFrame() => Input.GetMouseButtonDown(0);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsUIClickFromKeyboardThisFrame() => Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.Space);
}
