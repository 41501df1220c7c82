// J22: G near the pylon salvages the nearest drone the owner owns (ordinary, high-tier, back-up), else a chat line.
using BiomassConstructor;
using RoR2;
using UnityEngine;
using Xunit;

namespace BiomassConstructor.Tests
{
    public class J22_DroneAssimilation
    {
        /// <summary>A drone bought by the player: summoned from the player's body, so owned by the player's master.</summary>
        internal static CharacterMaster BuyDrone(CharacterMaster player, string masterName, Vector3 position)
        {
            return new MasterSummon
            {
                masterPrefab = MasterCatalog.GetMasterPrefab(MasterCatalog.FindMasterIndex(masterName)),
                position = position,
                summonerBodyObject = player.GetBody().gameObject
            }.Perform();
        }

        internal static void PressG()
        {
            UnityEngine.Host.Run(0.4f); // past the keys' 0.35 s cooldown
            UnityEngine.Host.KeyDown(KeyCode.G);
            UnityEngine.Host.Step();
        }

        [Fact]
        public void GSalvagesNearestOwnedDrone()
        {
            CharacterMaster player = Game.NewRun();
            ConstructorPylonController pylon = Game.PlacePylon(player);
            Assert.NotNull(pylon.GetComponent<PylonExpansionAttachment>());
            Inventory pylonInv = pylon.GetComponent<CharacterBody>().master.inventory;

            // None owned (a stray player-team drone is not the owner's): the chat line, nothing changes.
            CharacterMaster stray = new MasterSummon { masterPrefab = MasterCatalog.GetMasterPrefab(MasterCatalog.FindMasterIndex("Drone1Master")), position = new Vector3(1f, 0f, 3f), teamIndexOverride = TeamIndex.Player }.Perform();
            PressG();
            Assert.True(stray != null);
            Assert.Contains(Chat.HostMessages, m => m.Contains("No valid purchased drones"));
            Assert.Equal((0, 0f, 0f), (BiomassExpansionManager.AssimilatedDroneCount, BiomassExpansionManager.SingularityProgress, ConstructorPylonController.SavedBiomass));

            CharacterMaster gunner = BuyDrone(player, "Drone1Master", new Vector3(2f, 0f, 3f));
            CharacterMaster mega = BuyDrone(player, "MegaDroneMaster", new Vector3(-4f, 0f, 4f));
            CharacterMaster backup = BuyDrone(player, "DroneBackupMaster", new Vector3(6f, 0f, 5f));
            UnityEngine.Host.Step();

            PressG();
            Assert.True(gunner == null);
            Assert.True(mega != null && backup != null);
            Assert.Equal((1, 10f, 18f), (BiomassExpansionManager.AssimilatedDroneCount, BiomassExpansionManager.SingularityProgress, ConstructorPylonController.SavedBiomass));
            Assert.Equal(2, pylonInv.GetItemCount(RoR2Content.Items.BoostAttackSpeed));

            int points = ConstructorPylonController.PendingUpgradePoints;
            int level = ConstructorPylonController.SavedLevel;
            PressG();
            Assert.True(mega == null);
            Assert.Equal((4, 35f, 63f), (BiomassExpansionManager.AssimilatedDroneCount, BiomassExpansionManager.SingularityProgress, ConstructorPylonController.SavedBiomass));
            // +1 point from the drone, plus one for each multiple of 5 levels crossed on the way.
            Assert.Equal(points + 1 + ConstructorPylonController.SavedLevel / 5 - level / 5, ConstructorPylonController.PendingUpgradePoints);
            Assert.Equal(8, pylonInv.GetItemCount(RoR2Content.Items.BoostDamage));

            PressG();
            Assert.True(backup == null);
            Assert.Equal((4, 37f, 67f), (BiomassExpansionManager.AssimilatedDroneCount, BiomassExpansionManager.SingularityProgress, ConstructorPylonController.SavedBiomass));
            Assert.Contains(Chat.HostMessages, m => m.Contains("[Back-Up Drone Salvaged]"));
            Assert.Empty(UnityEngine.Host.Exceptions);
        }
    }
}
