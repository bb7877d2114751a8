// Stand-in for BepInEx, written for this project: plug-in attributes and the BaseUnityPlugin base class.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        { this.GUID = GUID; this.Name = Name; this.Version = System.Version.TryParse(Version, out var v) ? v : null; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public string ProcessName { get; }
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
                ?? throw new InvalidOperationException("Plugin " + GetType().FullName + " has no BepInPlugin attribute");
            // Info is always a new PluginInfo here; BepInEx reuses the Chainloader's PluginInfo
            // for the same GUID when it already has one.
            Info = new PluginInfo { Metadata = metadata };
            Logger = Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata.Name + " v" + metadata.Version);
        }
    }
}
