// Stand-in for the BepInEx 5 mod loader's plugin base (BepInEx), which no registry serves: a plugin
// gets its Logger and its Config from its BepInPlugin attribute, as the loader gives them.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public class BepInPlugin : Attribute {
    public BepInPlugin(string GUID, string Name, string Version) {
        this.GUID = GUID;
        this.Name = Name;
    }

    public string GUID { get; }
    public string Name { get; }
}

public abstract class BaseUnityPlugin : MonoBehaviour {
    protected BaseUnityPlugin() {
        BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>()!;
        Logger = new ManualLogSource(info.Name);
        Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
    }

    protected ManualLogSource Logger { get; }
    public ConfigFile Config { get; }
}
