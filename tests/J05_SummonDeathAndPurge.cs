// J5: a dying clone, guard or ally is detached and purged 0.25 s later; markers purge on lifetime expiry and with a dead pylon.
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace BiomassConstructor.Tests
{
    public class J05_SummonDeathAndPurge
    {
        [Fact]
        public void DyingCloneIsDetachedThenPurged()
        {
            CharacterMaster player = Game.NewRun();
            Game.PlacePylon(player);
            Game.SpawnMonster("LemurianMaster", new Vector3(0f, 0f, 15f));
            // 4.5 s is past the first fabrication, which comes about 3 s after placement.
            // Assert.Single then requires exactly one clone, made from the lemurian 15 m away.
            UnityEngine.Host.Run(4.5f);
            CharacterMaster clone = Assert.Single(ConstructorPylonController.ActiveClones);
            BiomassSummonMarker marker = clone.GetComponent<BiomassSummonMarker>();

            // Detachment happens within the Suicide call itself, with no host step between. The
            // owner is cleared, the team is set to None and the marker is flagged before any time
            // passes.
            clone.GetBody().healthComponent.Suicide();
            Assert.Null(clone.minionOwnership.ownerMaster);
            Assert.Equal(TeamIndex.None, clone.teamIndex);
            Assert.True(marker.pendingSafeDestroy);
            // Together, the 0.2 s and 0.1 s runs bracket the 0.25 s purge. The clone still exists
            // at 0.2 s and is gone by 0.3 s. Unity's overloaded equality makes a destroyed object
            // compare equal to null.
            UnityEngine.Host.Run(0.2f);
            Assert.True(clone != null);
            UnityEngine.Host.Run(0.1f);
            Assert.True(clone == null, "purged 0.25 s after death");
            // NewRun clears Host.Exceptions, so only exceptions raised during this test are
            // counted here.
            Assert.Empty(UnityEngine.Host.Exceptions);
        }

        [Fact]
        public void AllyExpiresAndGuardsFollowTheirPylon()
        {
            CharacterMaster player = Game.NewRun();
            ConstructorPylonController pylon = Game.PlacePylon(player);
            // The ranks are written straight to the static fields before time runs. The 3 s that
            // follows must then produce one survivor ally and exactly two guard turrets, as
            // asserted below.
            ConstructorPylonController.PathA_ApexRank = 5;
            ConstructorPylonController.PathB_FortressRank = 2;
            UnityEngine.Host.Run(3f);
            CharacterMaster ally = ConstructorPylonController.ActiveSurvivorAllyMaster;
            Assert.NotNull(ally);
            // ToArray copies the guard references, so they can still be checked after the live
            // collection drops them.
            CharacterMaster[] guards = ConstructorPylonController.ActiveGuardTurrets.ToArray();
            Assert.Equal(2, guards.Length);

            // The ally's 40 s run out: an effect where it stood, then it is gone.
            Vector3 at = ally.GetBody().corePosition;
            // Clearing first means the lookup below can only match effects spawned by the expiry.
            EffectManager.HostSpawnedEffects.Clear();
            // 3 s plus 37.5 s puts the ally 40.5 s past the rank change, beyond its 40 s lifetime.
            UnityEngine.Host.Run(37.5f);
            Assert.True(ally == null);
            // The position was captured before the expiry because the ally compares null
            // afterwards. It is matched exactly against the effect origin, along with scale 2.5.
            Assert.Contains(EffectManager.HostSpawnedEffects, e => e.prefab.name == "TeleportOutBoom" && e.scale == 2.5f && e.origin == at);

            // The pylon dies: its guard turrets go with it.
            pylon.GetComponent<CharacterBody>().healthComponent.Suicide();
            // The 0.3 s run gives the dead pylon's guards time to be purged.
            UnityEngine.Host.Run(0.3f);
            Assert.All(guards, g => Assert.True(g == null));
            Assert.Empty(UnityEngine.Host.Exceptions);
        }
    }
}
