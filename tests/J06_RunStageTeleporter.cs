// J6: run start resets all progress; stage start and scene exit purge the mod's summons; teleporter finish strips forbidden items.
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace BiomassConstructor.Tests
{
    public class J06_RunStageTeleporter
    {
        private static int Count(CharacterMaster m, string item) => m.inventory.GetItemCount(ItemCatalog.FindItemIndex(item));

        [Fact]
        public void ResetsPurgesAndStrips()
        {
            // Fortress rank 5 and a Lemurian 15 m away, run for 4.5 s, must yield five summons in
            // the combined clone and guard-turret lists.
            CharacterMaster player = Game.NewRun();
            player.inventory.GiveItem(ItemCatalog.FindItemIndex("Syringe"));
            player.inventory.GiveItem(ItemCatalog.FindItemIndex("ScrapWhite"), 2);
            Game.PlacePylon(player);
            ConstructorPylonController.PathB_FortressRank = 5;
            Game.SpawnMonster("LemurianMaster", new Vector3(0f, 0f, 15f));
            UnityEngine.Host.Run(4.5f);
            CharacterMaster pylon = PlaceConstructorPylonState.ActivePylonMaster;
            // The references are captured now, so the later == null checks can see that Unity
            // destroyed the very same masters.
            CharacterMaster[] summons = ConstructorPylonController.ActiveClones.Concat(ConstructorPylonController.ActiveGuardTurrets).ToArray();
            Assert.Equal(1 + 4, summons.Length);

            // Teleporter finish: forbidden items gone from every summon, microbots kept on the pylon at Fortress 5.
            TeleporterInteraction.HostFinishTeleporter();
            // The pylon keeps its single Syringe and its single CaptainDefenseMatrix from Fortress
            // 5. ScrapWhite leaves every summon, the pylon included, and only the pylon keeps the
            // matrix.
            Assert.Equal(1, Count(pylon, "Syringe"));
            Assert.Equal(1, Count(pylon, "CaptainDefenseMatrix"));
            Assert.All(summons.Append(pylon), m => Assert.Equal(0, Count(m, "ScrapWhite")));
            Assert.All(summons, m => Assert.Equal(0, Count(m, "CaptainDefenseMatrix")));

            // Stage start: every summon of the mod is purged.
            Stage.HostStartStage("blackbeach");
            // One step gives the purge time to complete before the destroyed-object checks.
            UnityEngine.Host.Step();
            Assert.True(pylon == null);
            Assert.All(summons, m => Assert.True(m == null));
            Assert.Null(PlaceConstructorPylonState.ActivePylonMaster);

            // Scene exit: the same.
            player.GetBody().skillLocator.special.stock = 1;
            Game.PlacePylon(player);
            SceneExitController.HostBeginExit();
            UnityEngine.Host.Step();
            Assert.Null(PlaceConstructorPylonState.ActivePylonMaster);
            Assert.Empty(Object.FindObjectsOfType<BiomassSummonMarker>());

            // Run start: all progress reset.
            ConstructorPylonController.SavedBiomass = 50f;
            ConstructorPylonController.SavedLevel = 6;
            ConstructorPylonController.PendingUpgradePoints = 1;
            ConstructorPylonController.PathA_ApexRank = ConstructorPylonController.PathC_NexusRank = 2;
            Run.HostStartRun();
            Assert.Equal((0f, 1, 0, 0, 0, 0), (ConstructorPylonController.SavedBiomass, ConstructorPylonController.SavedLevel, ConstructorPylonController.PendingUpgradePoints,
                ConstructorPylonController.PathA_ApexRank, ConstructorPylonController.PathB_FortressRank, ConstructorPylonController.PathC_NexusRank));
            // The remembered master index must also return to none.
            Assert.Equal(MasterCatalog.MasterIndex.none, ConstructorPylonController.LastValidMasterIndex);
            Assert.Empty(UnityEngine.Host.Exceptions);
        }
    }
}
