// Stand-in for the mod loader (BepInEx): plug-in base class, plug-in attributes, plug-in info and game paths. Written from the plug-ins' calls; not the loader's code.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// Folders of the game install. GameRootPath is settable so a host (tests, example) can point
    /// the loader at any folder; the others follow from it.
    /// </summary>
    public static class Paths
    {
        public static string GameRootPath { get; set; } = AppContext.BaseDirectory;

        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");

        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out System.Version v) ? v : new System.Version(0, 0);
        }

        public string GUID { get; }

        public string Name { get; }

        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }

        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }

        /// <summary>Path of the DLL the plug-in was found in (inside the plugins folder).</summary>
        public string Location { get; internal set; }

        public IEnumerable<BepInDependency> Dependencies { get; internal set; }

        public BaseUnityPlugin Instance { get; internal set; }

        internal Type PluginType;

        public override string ToString()
        {
            return $"{Metadata?.Name} {Metadata?.Version}";
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // Everything a plug-in reads in Awake is ready before Awake runs: the Chainloader puts
            // the PluginInfo in PluginInfos before adding the component.
            BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (metadata == null)
            {
                throw new InvalidOperationException($"{GetType().FullName} has no [BepInPlugin] attribute");
            }

            if (Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info) && info.PluginType == GetType())
            {
                Info = info;
            }
            else
            {
                Info = new PluginInfo
                {
                    Metadata = metadata,
                    Location = GetType().Assembly.Location,
                    Dependencies = (BepInDependency[])Attribute.GetCustomAttributes(GetType(), typeof(BepInDependency)),
                    PluginType = GetType()
                };
            }
            Info.Instance = this;
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}
