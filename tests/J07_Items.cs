// J7: pylon, clones and ally take the owner's items without the forbidden ones; owner pickups are synced at once.
using RoR2;
using UnityEngine;
using Xunit;

namespace BiomassConstructor.Tests
{
    public class J07_Items
    {
        private static int Count(CharacterMaster m, string item) => m.inventory.GetItemCount(ItemCatalog.FindItemIndex(item));

        /// <summary>
        /// Items are granted through a pickup controller acting on the player's body, the path that
        /// live sync follows, rather than straight into the inventory.
        /// </summary>
        private static void PickUp(CharacterMaster player, string item)
        {
            var pickup = new GameObject("Pickup").AddComponent<GenericPickupController>();
            pickup.itemIndex = ItemCatalog.FindItemIndex(item);
            pickup.AttemptGrant(player.GetBody());
        }

        [Fact]
        public void OwnerItemsReachSummons()
        {
            CharacterMaster player = Game.NewRun();
            // ExtraLife is given before placement, and the later check expects none of the three
            // summons to receive it.
            player.inventory.GiveItem(ItemCatalog.FindItemIndex("ExtraLife"));
            player.inventory.SetEquipmentIndex(EquipmentCatalog.FindEquipmentIndex("CommandMissile"));
            Game.PlacePylon(player);
            // Apex rank 5, with a Lemurian nearby for 4.5 s, produces exactly one clone and a
            // survivor ally.
            ConstructorPylonController.PathA_ApexRank = 5;
            Game.SpawnMonster("LemurianMaster", new Vector3(0f, 0f, 15f));
            UnityEngine.Host.Run(4.5f);
            CharacterMaster pylon = PlaceConstructorPylonState.ActivePylonMaster;
            CharacterMaster clone = Assert.Single(ConstructorPylonController.ActiveClones);
            CharacterMaster ally = ConstructorPylonController.ActiveSurvivorAllyMaster;
            CharacterMaster[] summons = { pylon, clone, ally };
            Assert.All(summons, m => Assert.Equal(0, Count(m, "ExtraLife")));

            // The clone is already elite (affix and boosts); the owner picks up an item and a forbidden one.
            EquipmentIndex affix = RoR2Content.Equipment.AffixRed.equipmentIndex;
            clone.inventory.SetEquipmentIndex(affix);
            clone.inventory.GiveItem(RoR2Content.Items.BoostHp, 8);
            clone.inventory.GiveItem(RoR2Content.Items.BoostDamage, 4);
            // The boost counts are taken before the pickups, so the test can check that syncing
            // does not reset the clone's elite boosts.
            var boosts = (clone.inventory.GetItemCount(RoR2Content.Items.BoostHp), clone.inventory.GetItemCount(RoR2Content.Items.BoostDamage));
            PickUp(player, "Hoof");
            PickUp(player, "TreasureCache");
            // Each pickup syncs at once: Hoof reaches all three summons at a count of one, while
            // the forbidden TreasureCache reaches none.
            Assert.All(summons, m => Assert.Equal(1, Count(m, "Hoof")));
            Assert.All(summons, m => Assert.Equal(0, Count(m, "TreasureCache")));
            // The clone keeps its elite affix rather than the owner's equipment, while the pylon
            // and the ally still carry CommandMissile.
            Assert.Equal(affix, clone.inventory.currentEquipmentIndex);
            Assert.Equal(boosts, (clone.inventory.GetItemCount(RoR2Content.Items.BoostHp), clone.inventory.GetItemCount(RoR2Content.Items.BoostDamage)));
            Assert.Equal(EquipmentCatalog.FindEquipmentIndex("CommandMissile"), pylon.inventory.currentEquipmentIndex);
            Assert.Equal(EquipmentCatalog.FindEquipmentIndex("CommandMissile"), ally.inventory.currentEquipmentIndex);
            Assert.Empty(UnityEngine.Host.Exceptions);
        }

        [Fact]
        public void SyncFollowsReplacedOwner()
        {
            CharacterMaster player = Game.NewRun();
            Game.PlacePylon(player);
            CharacterMaster pylon = PlaceConstructorPylonState.ActivePylonMaster;
            // The second player owns a Hoof before any sync happens, so it shows that the later
            // sync copies the new owner's whole inventory.
            CharacterMaster other = PlayerCharacterMasterController.HostSpawnPlayer("EngiBody", new Vector3(5f, 0f, 0f));
            other.inventory.GiveItem(ItemCatalog.FindItemIndex("Hoof"));

            // The owner's body is gone, so the other player becomes the owner; the first one's items no longer sync.
            player.GetBody().healthComponent.Suicide();
            UnityEngine.Host.Run(3f);
            Assert.Null(player.GetBody());
            // A direct grant to the first player's inventory no longer reaches the pylon. The
            // pylon also has no Hoof yet, because changing owner alone does not sync.
            player.inventory.GiveItem(ItemCatalog.FindItemIndex("Syringe"));
            Assert.Equal(0, Count(pylon, "Hoof"));
            // The new owner's pickup triggers a sync that brings both the earlier Hoof and the
            // Syringe, each at a count of one. The dead player's Syringe is not added in.
            PickUp(other, "Syringe");
            Assert.Equal((1, 1), (Count(pylon, "Hoof"), Count(pylon, "Syringe")));
            Assert.Empty(UnityEngine.Host.Exceptions);
        }

        [Fact]
        public void LiveSyncOff()
        {
            CharacterMaster player = Game.NewRun();
            // The config value is static and shared with other tests, so the finally block
            // restores it even if an assertion fails.
            BiomassConstructorPlugin.CfgEnableLiveItemSync.Value = false;
            try
            {
                Game.PlacePylon(player);
                PickUp(player, "Hoof");
                Assert.Equal(0, Count(PlaceConstructorPylonState.ActivePylonMaster, "Hoof"));
            }
            finally
            {
                BiomassConstructorPlugin.CfgEnableLiveItemSync.Value = true;
            }
            Assert.Empty(UnityEngine.Host.Exceptions);
        }
    }
}
