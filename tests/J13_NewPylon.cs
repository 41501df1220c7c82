// J13: a new pylon re-owns the living clones and the ally and teleports them around it.
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using Xunit;

namespace BiomassConstructor.Tests
{
    public class J13_NewPylon
    {
        [Fact]
        public void SecondPylonTakesOverSquad()
        {
            CharacterMaster player = Game.NewRun();
            Game.PlacePylon(player);
            // Apex rank 5, with a Lemurian nearby for 4.5 s, yields one clone and a survivor ally
            // to take over.
            ConstructorPylonController.PathA_ApexRank = 5;
            Game.SpawnMonster("LemurianMaster", new Vector3(0f, 0f, 15f));
            UnityEngine.Host.Run(4.5f);
            CharacterMaster clone = Assert.Single(ConstructorPylonController.ActiveClones);
            CharacterMaster ally = ConstructorPylonController.ActiveSurvivorAllyMaster;
            Assert.NotNull(ally);

            // The owner walks 60 m away and places a new pylon there.
            CharacterBody owner = player.GetBody();
            owner.transform.position = new Vector3(60f, 0f, 0f);
            owner.skillLocator.special.stock = 1;
            // Effects are cleared first, so only those spawned by the second placement are
            // checked.
            EffectManager.HostSpawnedEffects.Clear();
            ConstructorPylonController pylon = Game.PlacePylon(player);
            CharacterMaster pylonMaster = PlaceConstructorPylonState.ActivePylonMaster;

            // Ownership moves to the new pylon's master, while the clone's AI still follows the
            // player's body.
            Assert.Same(pylonMaster, clone.minionOwnership.ownerMaster);
            Assert.Same(pylonMaster, ally.minionOwnership.ownerMaster);
            Assert.Same(owner.gameObject, clone.GetComponent<BaseAI>().leader.gameObject);
            Vector3 p = pylon.transform.position;
            Vector3 c = clone.GetBody().transform.position;
            // Clones are teleported to a horizontal distance of 4.5 to 5.7 from the pylon (4.5
            // plus up to 1.2), at a height of 1.2, with a size-2 effect where each one lands.
            Assert.InRange(Vector3.Distance(new Vector3(c.x, 0f, c.z), new Vector3(p.x, 0f, p.z)), 4.5f, 4.5f + 1.2f + 0.01f);
            Assert.Equal(1.2f, c.y, 3);
            Assert.Contains(EffectManager.HostSpawnedEffects, e => e.origin == c && e.scale == 2f);
            // The ally lands 3.5 forward of the pylon and 1.15 up.
            Assert.True(Vector3.Distance(p + Vector3.forward * 3.5f + new Vector3(0f, 1.15f, 0f), ally.GetBody().transform.position) < 0.01f);
            Assert.Empty(UnityEngine.Host.Exceptions);
        }
    }
}
