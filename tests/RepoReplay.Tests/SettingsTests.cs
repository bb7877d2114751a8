/*
 * Rebinds a shortcut through the archive's CONTROLS screen in the game harness and checks the
 * config, the new label and that the overlay holds the mouse away from the game menu; the other
 * tests use ReplayBindings and ReplayInputGate directly for duplicate, reserved-key,
 * modifier-capture and held-mouse rules.
 */
using BepInEx.Configuration;
using HarmonyLib;
using RepoReplay;
using UnityEngine;
using Xunit;

namespace RepoReplay.Tests;

[Collection("game")]
public class SettingsTests
{
    [Fact]
    public void ControlsRebindWorksAtOnceKeepsTheMenuOutAndSurvivesRestart()
    {
        const string ctrlF10 = "hold LeftControl\npress F10\nrelease LeftControl\n";
        // Clicking the F6 row starts capture and Ctrl+F10 binds Record. The click at 200, 730
        // comes while the archive is still open, and the second press F8 closes it.
        var run = new GameRun().Play("run 0.2\npress F8\nrun 0.1\nclick CONTROLS\nclick F6\n" + ctrlF10 + "click DONE\n" +
            "mouse 200 730\nrun 0.1\ndown 0\nrun 0.1\nup 0\nrun 0.1\n" + ctrlF10 + "run 0.1\nscreen all\npress F8\nrun 0.1\nscreen");
        Assert.Contains("Record = Ctrl+F10", File.ReadAllText(run.Config));
        // parts[1] is output while the overlay is open: the game's SINGLEPLAYER button sees
        // neither hover nor click; parts[2] follows closing it.
        string[] parts = run.Output.Split("> press F8");
        Assert.Contains("ARMED / recording starts when the mission is ready. Ctrl+F10 cancels.", parts[1]);
        Assert.Contains("\"RepoReplay.OverlayCursor\"", parts[1]);
        Assert.Contains("[SINGLEPLAYER hovered=False clicks=0] cursor-renderer=hidden", parts[1]);
        Assert.Contains("[SINGLEPLAYER hovered=True clicks=0] cursor-renderer=shown", parts[2]);

        // A second Play restarts the game, which reads the saved binding back.
        run.Play("run 0.2\npress F8\nrun 0.1\nscreen");
        Assert.Contains("\"RECORD [Ctrl+F10]\"", run.Output);
    }

    /// <summary>
    /// Each call gets a fresh config file in its own temp folder, with saveOnInit off.
    /// </summary>
    static ReplayBindings Bindings() => new(new ConfigFile(Path.Combine(Directory.CreateTempSubdirectory("settings-").FullName, "s.cfg"), false));

    [Fact]
    public void DuplicatesAreRefusedAcrossSidesUpSharesPlayPauseAndEscapeIsReserved()
    {
        var bindings = Bindings();
        // RightShift already belongs to Fly faster, so Record is refused; Up may take Space, and
        // Escape is refused for any action.
        Assert.False(bindings.TryAssign(ReplayAction.Record, new ReplayShortcut(KeyCode.RightShift), out string error));
        Assert.Equal("Already assigned to Fly faster (hold).", error);
        Assert.True(bindings.TryAssign(ReplayAction.Up, new ReplayShortcut(KeyCode.Space), out _));
        Assert.False(bindings.TryAssign(ReplayAction.Record, new ReplayShortcut(KeyCode.Escape), out error));
        Assert.Equal("Choose a key; Escape is reserved for cancel.", error);
    }

    [Fact]
    public void CaptureWaitsOnModifiersAndBindsOnRelease()
    {
        var bindings = Bindings();
        bindings.BeginCapture(ReplayAction.HideHud);
        // Pressing LeftAlt with Alt and Ctrl held does not bind yet; the event is marked Used so
        // nothing else reacts to it.
        var down = new Event { type = EventType.KeyDown, keyCode = KeyCode.LeftAlt, modifiers = EventModifiers.Alt | EventModifiers.Control };
        bindings.HandleCapture(down);
        Assert.True(bindings.IsCapturing);
        Assert.Equal(EventType.Used, down.type);
        // Releasing LeftAlt while Ctrl is still held binds Ctrl+LeftAlt and ends capture.
        bindings.HandleModifierRelease(new Event { type = EventType.KeyUp, keyCode = KeyCode.LeftAlt, modifiers = EventModifiers.Control });
        Assert.False(bindings.IsCapturing);
        Assert.Equal("Ctrl+LeftAlt", bindings.Label(ReplayAction.HideHud));
    }

    [Fact]
    public void GateWaitsWhileAMouseButtonIsHeld()
    {
        using var gate = new ReplayInputGate(new Harmony("settings.gate"));
        // The first Tick starts capturing; later ticks pass false, yet capture holds while right
        // mouse button 1 is down and ends within two frames of its release.
        gate.Tick(true, false);
        InputSimulator.MouseDown(1);
        for (int i = 0; i < 3; i++) { EngineLoop.RunFrame(); gate.Tick(false, false); }
        Assert.True(gate.Capturing);
        InputSimulator.MouseUp(1);
        for (int i = 0; i < 2; i++) { EngineLoop.RunFrame(); gate.Tick(false, false); }
        Assert.False(gate.Capturing);
    }
}
