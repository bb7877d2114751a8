namespace RepoReplay;

using System;
using UnityEngine;

/// <summary>
/// Decides what a spectator replay must not show: parts of a private view (the replay's own
/// helper objects, the screen UI and the first-person view) and materials drawn over the whole
/// screen. Rebuilt replay nodes keep only name, layer, active flag and parent, so the rules use
/// nothing else.
/// </summary>
internal static class ReplayPresentation
{
    // Unity's built-in "UI" layer, which HUD and screen canvases are drawn on.
    private const int UiLayer = 5;
    // Unity's "Overlay" render queue: drawn after everything else, over the whole view.
    private const int OverlayQueue = 4000;
    private static readonly string[] PrivateWords = { "HUD", "FirstPerson", "First Person", "ViewModel", "View Model" };

    /// <summary>
    /// True when the node or one of its ancestors is a replay helper ("RepoReplay." objects such as
    /// the free camera, audio sources and post-processing volume), sits on the UI layer, or is
    /// named as HUD or first-person view part (whole words: "PlayerHUD" counts, "Shudder" not).
    /// </summary>
    internal static bool PrivateView(Transform node)
    {
        for (var current = node; current != null; current = current.parent)
        {
            string name = current.name ?? "";
            if (name.StartsWith("RepoReplay", StringComparison.Ordinal) || current.gameObject.layer == UiLayer) return true;
            foreach (string word in PrivateWords)
                if (ContainsWord(name, word)) return true;
        }
        return false;
    }

    /// <summary>
    /// True for materials in the overlay queue and for hidden (image-effect and blit) shaders.
    /// </summary>
    internal static bool ScreenMaterial(Material material)
    {
        if (material == null) return false;
        var shader = material.shader;
        return material.renderQueue >= OverlayQueue ||
               (shader != null && (shader.name ?? "").StartsWith("Hidden/", StringComparison.Ordinal));
    }

    /// <summary>
    /// A match counts when it starts at a word start (string start, after a non-letter, or a
    /// capital after a lower-case letter) and ends at a word end (string end, a non-letter or a
    /// capital).
    /// </summary>
    private static bool ContainsWord(string name, string word)
    {
        for (int i = name.IndexOf(word, StringComparison.OrdinalIgnoreCase); i >= 0;
             i = name.IndexOf(word, i + 1, StringComparison.OrdinalIgnoreCase))
        {
            int end = i + word.Length;
            bool starts = i == 0 || !char.IsLetter(name[i - 1]) || (char.IsLower(name[i - 1]) && char.IsUpper(name[i]));
            bool ends = end == name.Length || !char.IsLetter(name[end]) || char.IsUpper(name[end]);
            if (starts && ends) return true;
        }
        return false;
    }
}
