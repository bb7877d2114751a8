/*
 * Builds, saves and loads a table from entity id to a follow key, a display name and an anchor
 * path. Register takes a player key from an avatar when one is found; otherwise it caches an
 * "object:" key per root Transform instance id, so a root keeps the key of the first entity
 * registered on it. Save writes the table to a ".targets" sidecar through a ".partial" file and a
 * rename. Read validates the file back into a dictionary and returns an empty one when the file is
 * absent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace RepoReplay;

/// <summary>Maps each entity id to the identity used to follow it during playback.</summary>
internal sealed class ReplayTargetMap
{
    readonly Dictionary<int, Entry> entries = new Dictionary<int, Entry>();
    /// <summary>
    /// A cached key is reused only while the same live Transform is stored under that instance id.
    /// </summary>
    readonly Dictionary<int, Tuple<Transform, string>> roots = new Dictionary<int, Tuple<Transform, string>>();

    internal IEnumerable<Entry> Entries { get { return entries.Values; } }
    internal void Clear() { entries.Clear(); roots.Clear(); }

    internal void Register(EntityDefinition definition, Transform root)
    {
        Component avatar = definition.Kind == EntityKind.Player ? ReplayVoice.FindComponent(root, "PlayerAvatar") : null;
        string key;
        if (avatar != null) key = "player:" + ReplayVoice.PlayerKey(avatar);
        else
        {
            int instance = root.GetInstanceID();
            // Replaces the cached entry when the stored Transform is destroyed or is a different
            // object.
            Tuple<Transform, string> known; if (!roots.TryGetValue(instance, out known) || known.Item1 == null || known.Item1 != root)
                roots[instance] = known = Tuple.Create(root, "object:" + definition.Id.ToString());
            key = known.Item2;
        }
        Transform anchor = avatar != null ? avatar.transform : null;
        // Enemies anchor on their "Enemy" component, which overrides any avatar anchor. Other
        // entities without an avatar get an empty anchor.
        if (definition.Kind == EntityKind.Enemy) anchor = ReplayVoice.FindComponent(root, "Enemy") != null ? ReplayVoice.FindComponent(root, "Enemy").transform : null;
        // The name comes from the avatar's playerName when that is a string, and from the
        // definition otherwise. Registering the same id again replaces the entry.
        entries[definition.Id] = new Entry { Id = definition.Id, Key = key, Name = avatar != null ? ReplayVoice.Read(avatar, "playerName") as string ?? definition.Name : definition.Name,
            Anchor = anchor == null ? "" : VisualFactory.Path(anchor, root) };
    }

    internal void Save(string replay)
    {
        string path = replay + ".targets";
        // CreateNew fails if a .partial is left over, and File.Move fails if the final file
        // exists, so readers only ever see a complete file. A failed save deletes its .partial,
        // so the next save can start again.
        try
        {
            using (FileStream output = new FileStream(path + ".partial", FileMode.CreateNew, FileAccess.Write))
            using (BinaryWriter writer = new BinaryWriter(output))
            {
                // Layout: opening marker, count, then for each entry its id and three
                // length-prefixed strings (nulls written as empty), then a closing marker.
                writer.Write(0x31544752); writer.Write(entries.Count);
                foreach (Entry entry in entries.Values)
                { writer.Write(entry.Id); writer.Write(entry.Key ?? ""); writer.Write(entry.Name ?? ""); writer.Write(entry.Anchor ?? ""); }
                writer.Write(0x45475452);
            }
            File.Move(path + ".partial", path);
        }
        catch { File.Delete(path + ".partial"); throw; }
    }

    internal static Dictionary<int, Entry> Read(string replay, bool? knownExists = null)
    {
        Dictionary<int, Entry> targets = new Dictionary<int, Entry>();
        // A knownExists of false returns empty at once, and true skips the existence check and
        // opens directly.
        if (knownExists == false || (!knownExists.HasValue && !File.Exists(replay + ".targets"))) return targets;
        using (FileStream input = File.OpenRead(replay + ".targets"))
        using (BinaryReader reader = new BinaryReader(input))
        {
            if (reader.ReadInt32() != 0x31544752) throw new InvalidDataException("Invalid follow identity metadata");
            int count = reader.ReadInt32(); if (count < 0) throw new InvalidDataException("Invalid target count");
            // Memory is checked up front at 128 bytes per declared entry, before any entries are
            // read.
            ReplayResources.EnsureMemory((long)count * 128L);
            for (int i = 0; i < count; i++)
            {
                ReplayLoadContext.Check();
                Entry entry = new Entry { Id = reader.ReadInt32(), Key = reader.ReadString(), Name = reader.ReadString(), Anchor = reader.ReadString() };
                // Rejects ids that are not positive, strings over 4096 characters and duplicate
                // ids.
                if (entry.Id <= 0 || entry.Key.Length > 4096 || entry.Name.Length > 4096 || entry.Anchor.Length > 4096 || targets.ContainsKey(entry.Id))
                    throw new InvalidDataException("Invalid follow identity entry");
                targets[entry.Id] = entry;
            }
            // Requires the closing marker and exactly the end of the file, so trailing or
            // truncated data fails.
            if (reader.ReadInt32() != 0x45475452 || input.Position != input.Length) throw new InvalidDataException("Incomplete target metadata");
        }
        return targets;
    }

    internal sealed class Entry
    {
        internal int Id; internal string Key, Name, Anchor;
    }
}
