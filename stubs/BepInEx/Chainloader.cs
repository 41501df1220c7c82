// Stand-in for the mod loader (BepInEx): the chainloader that finds, orders and starts plug-ins. Written from the plug-ins' calls; not the loader's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        private static readonly Dictionary<string, Assembly> PluginAssemblies = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);
        private static bool started;

        /// <summary>Loaded plug-ins by GUID; each is added just before its Awake runs.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>The one game object all plug-ins are components of.</summary>
        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// Host call: loads every [BepInPlugin] class found in the DLLs under
        /// Paths.PluginPath (recursively), dependencies first. Runs once.
        /// </summary>
        public static void Start()
        {
            if (started) return;
            started = true;
            // Plug-ins that look types up by assembly name ("T, Asm") find plug-in DLLs loaded
            // from the plugins folder too.
            AppDomain.CurrentDomain.AssemblyResolve += (_, args) =>
                PluginAssemblies.TryGetValue(new AssemblyName(args.Name).Name, out Assembly a) ? a : null;

            var found = new Dictionary<string, PluginInfo>();
            var discovered = new List<PluginInfo>();
            string folder = Paths.PluginPath;
            if (!Directory.Exists(folder))
            {
                Log.LogWarning($"No plugins folder at {folder}");
            }
            else
            {
                foreach (string path in Directory.GetFiles(folder, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
                {
                    foreach (PluginInfo info in FindPlugins(path))
                    {
                        if (found.ContainsKey(info.Metadata.GUID))
                        {
                            Log.LogWarning($"Skipping [{info}] in {path}: GUID {info.Metadata.GUID} is already taken");
                            continue;
                        }
                        found[info.Metadata.GUID] = info;
                        discovered.Add(info);
                    }
                }
            }
            Log.LogInfo($"{discovered.Count} plugins to load");

            var order = new List<PluginInfo>();
            var result = new Dictionary<string, bool>();
            var visiting = new HashSet<string>();
            foreach (PluginInfo info in discovered)
            {
                Visit(info, found, result, visiting, order);
            }

            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            foreach (PluginInfo info in order)
            {
                Log.LogInfo($"Loading [{info}]");
                PluginInfos[info.Metadata.GUID] = info;
                try
                {
                    // Adding the component runs the plug-in's Awake.
                    ManagerObject.AddComponent(info.PluginType);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(info.Metadata.GUID);
                    Log.LogError($"Error loading [{info}]: {(e is TargetInvocationException t ? t.InnerException : e)}");
                }
            }
            Log.LogInfo("Chainloader startup complete");
        }

        private static IEnumerable<PluginInfo> FindPlugins(string path)
        {
            Assembly assembly;
            try
            {
                assembly = LoadPluginAssembly(path);
            }
            catch (Exception e)
            {
                Log.LogWarning($"Skipping {path}: {e.Message}");
                yield break;
            }

            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(t => t != null).ToArray();
            }

            foreach (Type type in types)
            {
                if (!type.IsClass || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                var metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
                if (metadata == null) continue;
                yield return new PluginInfo
                {
                    Metadata = metadata,
                    Location = Path.GetFullPath(path),
                    Dependencies = (BepInDependency[])Attribute.GetCustomAttributes(type, typeof(BepInDependency)),
                    PluginType = type
                };
            }
        }

        /// <summary>
        /// Uses an assembly of the same name that is already loaded or that the host can load by
        /// name from its own references, so no second copy appears; otherwise loads the file.
        /// </summary>
        private static Assembly LoadPluginAssembly(string path)
        {
            AssemblyName name = AssemblyName.GetAssemblyName(path);
            Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name);
            if (assembly == null)
            {
                try
                {
                    assembly = Assembly.Load(new AssemblyName(name.Name));
                }
                catch (Exception)
                {
                    assembly = Assembly.LoadFrom(path);
                }
            }
            PluginAssemblies[name.Name] = assembly;
            return assembly;
        }

        /// <summary>
        /// Puts the plug-in in the load order after everything it depends on. Returns false (and
        /// logs) when a hard dependency is missing, not loadable or part of a cycle.
        /// </summary>
        private static bool Visit(PluginInfo info, Dictionary<string, PluginInfo> found, Dictionary<string, bool> result, HashSet<string> visiting, List<PluginInfo> order)
        {
            string guid = info.Metadata.GUID;
            if (result.TryGetValue(guid, out bool known)) return known;
            if (!visiting.Add(guid))
            {
                Log.LogError($"Dependency cycle through [{info}]");
                return false;
            }

            var missing = new List<string>();
            foreach (BepInDependency dep in info.Dependencies)
            {
                bool hard = (dep.Flags & BepInDependency.DependencyFlags.HardDependency) != 0;
                bool ok = found.TryGetValue(dep.DependencyGUID, out PluginInfo depInfo) && Visit(depInfo, found, result, visiting, order);
                if (!ok && hard) missing.Add(dep.DependencyGUID);
            }
            visiting.Remove(guid);

            bool loadable = missing.Count == 0;
            result[guid] = loadable;
            if (loadable)
            {
                order.Add(info);
            }
            else
            {
                Log.LogError($"Could not load [{info}] because it has missing dependencies: {string.Join(", ", missing)}");
            }
            return loadable;
        }
    }
}
