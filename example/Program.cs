// The host's part: does what BepInEx and the game do to start the mod here, no more. Resets the
// stand-in world, opens the sample level, loads the plugin as BepInEx's chainloader does and runs
// frames for the seconds given (default 40).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace WilsonHost;

public static class Host
{
    /// <summary>Adds each [BepInPlugin] type of the assembly to one manager object kept across scenes.</summary>
    public static GameObject LoadPlugins(string assemblyPath)
    {
        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        foreach (Type type in Assembly.LoadFrom(assemblyPath).GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
            manager.AddComponent(type);
        return manager;
    }

    public static string PluginPath => Path.Combine(AppContext.BaseDirectory, "WilsonMod.dll");

    public static int Main(string[] args)
    {
        float seconds = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 40f;
        StandIn.Reset();
        SampleLevel.Open();
        LoadPlugins(PluginPath);
        StandIn.Run(seconds);
        return 0;
    }
}
