// J23: the expansion's on-screen lines; assimilated drones add bonus clone capacity; a dead clone's minion dies with it.
using BiomassConstructor;
using RoR2;
using UnityEngine;
using Xunit;

namespace BiomassConstructor.Tests
{
    public class J23_ExpansionOnPylon
    {
        [Fact]
        public void LinesBonusClonesAndOrphans()
        {
            CharacterMaster player = Game.NewRun();
            Game.PlacePylon(player);
            // Three high-tier drones salvaged: 9 drones (bonus capacity 3), and 135 biomass puts the pylon at level 12 (base capacity 4).
            for (int i = 0; i < 3; i++)
            {
                J22_DroneAssimilation.BuyDrone(player, "MegaDroneMaster", new Vector3(3f, 0f, 3f));
                J22_DroneAssimilation.PressG();
            }
            string screen = UnityEngine.Host.ScreenText();
            Assert.Contains("Assimilate Drone/Turret (Salvaged: 9)   |   Quota: 0/28", screen);
            Assert.Contains("AI Singularity: <color=#FF766B>75%</color>", screen);

            // An enemy to copy: clones come up to the base capacity, then three more past it.
            Game.SpawnMonster("LemurianMaster", new Vector3(0f, 0f, 40f));
            UnityEngine.Host.Run(20f);
            Assert.Equal(4, ConstructorPylonController.ActiveClones.Count);
            UnityEngine.Host.Run(30f);
            Assert.Equal(7, ConstructorPylonController.ActiveClones.Count);

            // A clone's own minion dies with the clone.
            CharacterMaster clone = ConstructorPylonController.ActiveClones[0];
            CharacterMaster minion = new MasterSummon { masterPrefab = MasterCatalog.GetMasterPrefab(MasterCatalog.FindMasterIndex("Drone1Master")), position = Vector3.one, summonerBodyObject = clone.GetBody().gameObject }.Perform();
            clone.GetBody().healthComponent.Suicide();
            Assert.False(minion.GetBody().healthComponent.alive);
            UnityEngine.Host.Step();
            Assert.DoesNotContain(clone, ConstructorPylonController.ActiveClones);
            Assert.Empty(UnityEngine.Host.Exceptions);
        }
    }
}
