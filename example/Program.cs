// Example host: does the host's part only (game content, the Chainloader over the plugins folder, game load, a run
// and a stage with a player Engineer that chose the pylon special, who uses the special once) and prints what happened.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            // The game folder is the output folder: the build put the plug-in DLLs in BepInEx/plugins.
            Paths.GameRootPath = AppContext.BaseDirectory;
            Console.WriteLine("Game folder: " + Paths.GameRootPath);

            GameContent.Register();
            Chainloader.Start();
            RoR2Application.HostFireOnLoad();

            Run.HostStartRun();
            Stage.HostStartStage("golemplains");
            CharacterMaster player = PlayerCharacterMasterController.HostSpawnPlayer("EngiBody", Vector3.zero, "ConstructorPylon");
            Host.Step();

            // The special key is pressed once, as the game does it: the skill is executed if it is ready.
            bool used = player.GetBody().skillLocator.special.ExecuteIfReady();
            Host.Run(3f);

            Console.WriteLine();
            Console.WriteLine("Plug-ins loaded:");
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                Console.WriteLine($"  {info.Metadata.GUID} ({info.Metadata.Name} {info.Metadata.Version}) from {info.Location}");
            }

            Console.WriteLine();
            Console.WriteLine("Player: " + player.GetBody()?.GetDisplayName() + ", special: " + player.GetBody()?.skillLocator.special.skillDef?.skillName);
            Console.WriteLine("Special used: " + used);
            foreach (CharacterMaster minion in CharacterMaster.readOnlyInstancesList)
            {
                CharacterBody body = minion.GetBody();
                if (minion.minionOwnership?.ownerMaster != player || body == null) continue;
                Console.WriteLine($"Summon of the player: {body.name} at {body.transform.position}, name token: {body.baseNameToken}");
            }

            Console.WriteLine();
            Console.WriteLine("Config files written:");
            foreach (string file in Directory.GetFiles(Paths.ConfigPath, "*.cfg"))
            {
                Console.WriteLine("--- " + file);
                Console.WriteLine(File.ReadAllText(file));
            }

            Console.WriteLine();
            Console.WriteLine("Effects spawned:");
            if (EffectManager.HostSpawnedEffects.Count == 0) Console.WriteLine("  (nothing)");
            foreach (EffectManager.SpawnedEffect effect in EffectManager.HostSpawnedEffects) Console.WriteLine("  " + effect);

            Console.WriteLine();
            Console.WriteLine("Chat record:");
            if (Chat.HostMessages.Count == 0) Console.WriteLine("  (nothing)");
            foreach (string line in Chat.HostMessages) Console.WriteLine("  " + line);
        }
    }
}
