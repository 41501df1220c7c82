// J25: the rogue boss's death ascends the pylon: +5 points, 100 %, override removed; void-immune clones; no more objectives.
using BiomassConstructor;
using RoR2;
using UnityEngine;
using Xunit;

namespace BiomassConstructor.Tests
{
    public class J25_Ascension
    {
        [Fact]
        public void BossDeathAscends()
        {
            CharacterMaster player = Game.NewRun();
            CharacterMaster boss = J24_Rebellion.ArmAndBreach(player);
            int points = ConstructorPylonController.PendingUpgradePoints;

            boss.GetBody().healthComponent.Suicide();
            Assert.True(BiomassExpansionManager.IsAscendedPylon);
            Assert.False(BiomassExpansionManager.RebellionActiveThisStage);
            Assert.Equal(100f, BiomassExpansionManager.SingularityProgress);
            Assert.Equal(points + 5, ConstructorPylonController.PendingUpgradePoints);
            Assert.Equal("ConstructorPylon", player.GetBody().skillLocator.special.skillDef.skillName);
            Assert.Contains(Chat.HostMessages, m => m.Contains("[SINGULARITY SUBJUGATED]"));

            // A new pylon shows the ascended line; its clones are immune to void death.
            UnityEngine.Host.Run(0.5f);
            Game.PlacePylon(player);
            UnityEngine.Host.Run(0.1f);
            Assert.Contains("ASCENDED SINGULARITY ACTIVE", UnityEngine.Host.ScreenText());
            // G is ignored once ascended: no salvage, no message.
            J22_DroneAssimilation.PressG();
            Assert.DoesNotContain(Chat.HostMessages, m => m.Contains("[Biomass Assimilator]"));
            UnityEngine.Host.Run(4f);
            CharacterBody clone = Assert.Single(ConstructorPylonController.ActiveClones).GetBody();
            Assert.Equal(CharacterBody.BodyFlags.ImmuneToVoidDeath, clone.bodyFlags & CharacterBody.BodyFlags.ImmuneToVoidDeath);

            // The next stage: no data center, no towers, the quota closed.
            Chat.HostMessages.Clear();
            Stage.HostStartStage("foggyswamp");
            UnityEngine.Host.Run(3f);
            Assert.Empty(BiomassExpansionManager.ActiveDataCenters);
            Assert.Empty(BiomassExpansionManager.ActiveSignalTowers);
            Assert.Empty(Object.FindObjectsOfType<BiomassDataCenterController>());
            Assert.Empty(Object.FindObjectsOfType<BiomassSignalTowerController>());
            Assert.DoesNotContain(Chat.HostMessages, m => m.Contains("[Biomass Network]"));
            Assert.True(BiomassExpansionManager.StageQuotaCompleted);
            Assert.Empty(UnityEngine.Host.Exceptions);
        }
    }
}
