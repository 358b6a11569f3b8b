// Stand-in for BepInEx 5 (the plug-in loader): only the members VaM LeanCore and its host call.
// The plug-in folder of the stand-in is the host program's own folder, where its build puts VaMLeanCore.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }

        // Public here: the plug-in reads it through a BaseUnityPlugin cast.
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string CachePath { get; private set; }
        public static string PluginPath { get; private set; }
        public static string ManagedPath { get; private set; }

        internal static void SetExecutablePath(string executablePath)
        {
            GameRootPath = Path.GetDirectoryName(Path.GetFullPath(executablePath));
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            CachePath = Path.Combine(BepInExRootPath, "cache");
            PluginPath = AppContext.BaseDirectory;
            // ManagedPath is also the host's own folder here, whereas BepInEx sets it to the
            // game's Managed folder inside its _Data folder.
            ManagedPath = AppContext.BaseDirectory;
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static List<BaseUnityPlugin> Plugins { get; } = new List<BaseUnityPlugin>();

        public static void Initialize(string gameExePath)
        {
            Paths.SetExecutablePath(gameExePath);
            Directory.CreateDirectory(Paths.ConfigPath);
        }

        // Creates every [BepInPlugin] type of the assemblies in the plug-in folder that use BepInEx, and wakes it.
        public static void Start()
        {
            // Only the .dll files directly in the plug-in folder are scanned, in the order the
            // file system lists them, whereas BepInEx also searches subfolders and orders plug-ins
            // by their declared dependencies.
            foreach (string file in Directory.GetFiles(Paths.PluginPath, "*.dll"))
            {
                Assembly assembly;
                try { assembly = Assembly.LoadFrom(file); }
                catch (BadImageFormatException) { continue; }
                if (!Array.Exists(assembly.GetReferencedAssemblies(), name => name.Name == "BepInEx")) continue;
                foreach (Type type in assembly.GetTypes())
                {
                    if (!typeof(BaseUnityPlugin).IsAssignableFrom(type) || type.GetCustomAttribute<BepInPlugin>() == null) continue;
                    BaseUnityPlugin plugin = (BaseUnityPlugin)Activator.CreateInstance(type, true);
                    Plugins.Add(plugin);
                    PlayerLoop.Awake(plugin);
                }
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private static readonly object Sync = new object();

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) { Write("Info   ", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error  ", data); }

        private void Write(string level, object data)
        {
            string line = "[" + level + ":" + SourceName + "] " + data;
            lock (Sync)
            {
                Console.WriteLine(line);
                if (Paths.BepInExRootPath != null) File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
            }
        }
    }
}
