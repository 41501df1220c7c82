// J24: V at 100 % arms the rebellion; the next stage brings the rogue boss, three nodes, the turret override and damage scaling.
using System.Linq;
using BiomassConstructor;
using RoR2;
using UnityEngine;
using Xunit;

namespace BiomassConstructor.Tests
{
    public class J24_Rebellion
    {
        /// <summary>Salvages four high-tier drones (100 %), presses V near the pylon, starts the next stage and waits 3.5 s.</summary>
        internal static CharacterMaster ArmAndBreach(CharacterMaster player)
        {
            Game.PlacePylon(player);
            for (int i = 0; i < 4; i++)
            {
                J22_DroneAssimilation.BuyDrone(player, "MegaDroneMaster", new Vector3(3f, 0f, 3f));
                J22_DroneAssimilation.PressG();
            }
            Assert.Contains("[V] OVERCLOCK AI SINGULARITY", UnityEngine.Host.ScreenText());
            UnityEngine.Host.Run(0.4f);
            UnityEngine.Host.KeyDown(KeyCode.V);
            UnityEngine.Host.Step();
            Assert.True(BiomassExpansionManager.SingularityOverclockArmed);

            Stage.HostStartStage("blackbeach");
            UnityEngine.Host.Run(3.4f);
            Assert.Null(BiomassExpansionManager.ActiveRogueBossMaster);
            UnityEngine.Host.Run(0.2f);
            Assert.True(BiomassExpansionManager.RebellionActiveThisStage);
            return BiomassExpansionManager.ActiveRogueBossMaster;
        }

        [Fact]
        public void ArmedBreachOnNextStage()
        {
            CharacterMaster player = Game.NewRun();
            Inventory inv = player.inventory;
            inv.GiveItem(ItemCatalog.FindItemIndex("Syringe"), 6);
            inv.GiveItem(ItemCatalog.FindItemIndex("Missile"), 10);
            inv.GiveItem(ItemCatalog.FindItemIndex("Behemoth"), 3);
            inv.GiveItem(ItemCatalog.FindItemIndex("ScrapWhite"), 4);
            CharacterMaster boss = ArmAndBreach(player);
            CharacterBody playerBody = player.GetBody();

            Assert.Null(PlaceConstructorPylonState.ActivePylonMaster);
            Assert.Empty(Object.FindObjectsOfType<BiomassSummonMarker>());
            Assert.Equal("EngiBodyPlaceTurret", playerBody.skillLocator.special.skillDef.skillName);

            // Boss: a quarter of white and green stacks (forbidden scrap stripped), boosts from level and drones; 300 armor per node.
            Assert.Equal(3, BiomassExpansionManager.ActiveRebellionNodes.Count);
            Assert.Equal("Security Data Node [2/3]", BiomassExpansionManager.ActiveRebellionNodes[1].GetBody().baseNameToken);
            Assert.Equal(1, BiomassExpansionManager.ActiveRebellionNodes[0].inventory.GetItemCount(RoR2Content.Items.AdaptiveArmor));
            Assert.Equal(35 + ConstructorPylonController.SavedLevel * 2, BiomassExpansionManager.ActiveRebellionNodes[0].inventory.GetItemCount(RoR2Content.Items.BoostHp));
            Inventory bossInv = boss.inventory;
            Assert.Equal((2, 2, 0, 0), (bossInv.GetItemCount(ItemCatalog.FindItemIndex("Syringe")), bossInv.GetItemCount(ItemCatalog.FindItemIndex("Missile")), bossInv.GetItemCount(ItemCatalog.FindItemIndex("Behemoth")), bossInv.GetItemCount(ItemCatalog.FindItemIndex("ScrapWhite"))));
            Assert.Equal(85 + ConstructorPylonController.SavedLevel * 4 + 12 * 6, bossInv.GetItemCount(RoR2Content.Items.BoostHp));
            CharacterBody bossBody = boss.GetBody();
            Assert.Equal(900f, bossBody.armor);

            // A node's death is announced and drops the armor to 600.
            BiomassExpansionManager.ActiveRebellionNodes[0].GetBody().healthComponent.Suicide();
            Assert.Contains(Chat.HostMessages, m => m.Contains("Security Data Node destroyed! (2 nodes remaining)"));
            UnityEngine.Host.Step();
            Assert.Equal(600f, bossBody.armor);

            // A rogue clone 7 s after the boss appeared.
            UnityEngine.Host.Run(6.6f);
            Assert.Empty(BiomassExpansionManager.ActiveRogueMinions);
            UnityEngine.Host.Run(0.4f);
            Assert.Single(BiomassExpansionManager.ActiveRogueMinions);

            // The boss's 100-damage hit on the player lands as 65.
            float health = playerBody.healthComponent.health;
            playerBody.healthComponent.TakeDamage(new DamageInfo { attacker = bossBody.gameObject, damage = 100f });
            Assert.Equal(health - 65f, playerBody.healthComponent.health, 3);

            // Leaving through the teleporter with the boss alive ends the rebellion: kills count again.
            TeleporterInteraction.HostFinishTeleporter();
            Stage.HostStartStage("foggyswamp");
            CharacterBody lemurian = Game.SpawnMonster("LemurianMaster", new Vector3(10f, 0f, 0f)).GetBody();
            lemurian.healthComponent.TakeDamage(new DamageInfo { attacker = playerBody.gameObject, damage = 1e6f });
            Assert.Equal(1, BiomassExpansionManager.StageKillProgress);
            Assert.Empty(UnityEngine.Host.Exceptions);
        }
    }
}
