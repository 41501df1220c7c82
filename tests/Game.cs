// Shared test fixture: one game folder and one loaded game per test process, set up as the host would.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BiomassConstructor.Tests
{
    public static class Game
    {
        public const string PluginCfg = "com.garterix.biomassconstructor.cfg";
        public const string ExpansionCfg = "com.garterix.biomassconstructor.expansion.cfg";

        private static readonly object Gate = new object();
        private static bool started;

        /// <summary>The temporary game folder (Paths.GameRootPath).</summary>
        public static string Root { get; private set; }

        public static string ConfigFile(string name) => Path.Combine(Root, "BepInEx", "config", name);

        /// <summary>
        /// Once per process: a fresh game folder with the built plugins folder copied in and the
        /// main plug-in's config pre-written with an edited BiomassGainMultiplier; game content
        /// registered, plug-ins loaded by the Chainloader, a language set and game load fired.
        /// </summary>
        public static void Start()
        {
            lock (Gate)
            {
                if (started) return;
                started = true;

                Root = Path.Combine(Path.GetTempPath(), "biomass-game-" + Guid.NewGuid().ToString("N"));
                string plugins = Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins");
                foreach (string file in Directory.GetFiles(plugins, "*", SearchOption.AllDirectories))
                {
                    string target = Path.Combine(Root, "BepInEx", "plugins", Path.GetRelativePath(plugins, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile(PluginCfg)));
                File.WriteAllText(ConfigFile(PluginCfg), "[Balance]\n\n## edited by hand\nBiomassGainMultiplier = 2\n");
                AppDomain.CurrentDomain.ProcessExit += (_, _) =>
                {
                    try { Directory.Delete(Root, true); } catch { }
                };

                Paths.GameRootPath = Root;
                GameContent.Register();
                Chainloader.Start();
                Language.HostSetCurrentLanguage("en");
                RoR2Application.HostFireOnLoad();
            }
        }
            /// <summary>
        /// A fresh run for one test: the loaded game kept, the last run ended, every scene object
        /// and record cleared, then a run and a stage started with a player Engineer at the origin
        /// whose special is the pylon.
        /// </summary>
        public static CharacterMaster NewRun(string sceneName = "golemplains")
        {
            Start();
            if (Run.instance != null) Run.HostEndRun();
            UnityEngine.Host.DestroyAllSceneObjects();
            UnityEngine.Host.Exceptions.Clear();
            Chat.HostMessages.Clear();
            Util.HostSoundsPlayed.Clear();
            EffectManager.HostSpawnedEffects.Clear();
            Time.timeScale = 1f;
            Run.HostStartRun();
            Stage.HostStartStage(sceneName);
            CharacterMaster player = PlayerCharacterMasterController.HostSpawnPlayer("EngiBody", Vector3.zero, "ConstructorPylon");
            UnityEngine.Host.Step();
            return player;
        }

        /// <summary>The player uses the special, as the game does on the key press; returns the pylon's controller.</summary>
        public static ConstructorPylonController PlacePylon(CharacterMaster player)
        {
            Assert.True(player.GetBody().skillLocator.special.ExecuteIfReady());
            UnityEngine.Host.Run(0.1f);
            return PlaceConstructorPylonState.ActivePylonMaster.GetBody().GetComponent<ConstructorPylonController>();
        }

        /// <summary>The host spawns a monster of the named master (team Monster, no owner) with its body at the position.</summary>
        public static CharacterMaster SpawnMonster(string masterName, Vector3 position)
        {
            GameObject prefab = MasterCatalog.GetMasterPrefab(MasterCatalog.FindMasterIndex(masterName));
            CharacterMaster master = new MasterSummon { masterPrefab = prefab, position = position, teamIndexOverride = TeamIndex.Monster, ignoreTeamMemberLimit = true }.Perform();
            Assert.NotNull(master);
            return master;
        }
    }
}
