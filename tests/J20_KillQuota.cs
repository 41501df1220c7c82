// J20: the stage kill quota: player-team kills of monsters count 1, elite 3, champion 5; reaching it rewards once.
using RoR2;
using UnityEngine;
using Xunit;

namespace BiomassConstructor.Tests
{
    public class J20_KillQuota
    {
        /// <summary>Summons a monster 10 m away and kills it by the killer's hit; an elite one carries an elite affix.</summary>
        private static void Kill(string masterName, CharacterBody killer, bool elite = false)
        {
            // The monster is placed 10 m from the origin so that it is alive and separate from the
            // killer before the lethal hit.
            CharacterBody victim = Game.SpawnMonster(masterName, new Vector3(10f, 0f, 0f)).GetBody();
            // An elite is made by giving the victim the AffixRed buff. No elite master is spawned.
            if (elite) victim.AddBuff(BuffCatalog.GetBuffDef(BuffCatalog.FindBuffIndex("AffixRed")));
            // The damage of 1e6 makes the hit lethal in one step. Setting the attacker credits the
            // kill to the killer's team.
            victim.healthComponent.TakeDamage(new DamageInfo { attacker = killer.gameObject, damage = 1e6f });
        }

        [Fact]
        public void KillQuota()
        {
            CharacterBody player = Game.NewRun().GetBody();
            Kill("LemurianMaster", player);
            Assert.Equal(1, BiomassExpansionManager.StageKillProgress);
            Kill("LemurianMaster", player, elite: true);
            // An elite adds 3 to the 1 already counted, so progress reads 4.
            Assert.Equal(4, BiomassExpansionManager.StageKillProgress);
            Kill("TitanMaster", player);
            // A Titan counts 5, so 4 + 5 = 9.
            Assert.Equal(9, BiomassExpansionManager.StageKillProgress);

            for (int i = 0; i < 3; i++) Kill("TitanMaster", player);
            Kill("LemurianMaster", player, elite: true);
            // Three more Titans (15) and an elite (3) bring progress to 9 + 18 = 27. This is still
            // short of the quota, so no point is granted yet.
            Assert.Equal(27, BiomassExpansionManager.StageKillProgress);
            Assert.Equal(0, ConstructorPylonController.PendingUpgradePoints);
            Kill("LemurianMaster", player);
            // One more ordinary kill completes the quota.
            Assert.True(BiomassExpansionManager.StageQuotaCompleted);
            Assert.Equal(1, ConstructorPylonController.PendingUpgradePoints);
            Assert.Equal(15f, BiomassExpansionManager.SingularityProgress);
            Assert.Equal(30f, ConstructorPylonController.SavedBiomass);
            Assert.Contains(Chat.HostMessages, m => m.Contains("[Biomass Quota Complete]"));
            // Once per stage.
            Kill("TitanMaster", player);
            // A kill after completion leaves the point count and singularity progress unchanged,
            // so the reward is granted only once.
            Assert.Equal(1, ConstructorPylonController.PendingUpgradePoints);
            Assert.Equal(15f, BiomassExpansionManager.SingularityProgress);
            Assert.Empty(UnityEngine.Host.Exceptions);
        }

        [Fact]
        public void WhatDoesNotCount()
        {
            CharacterBody player = Game.NewRun().GetBody();
            // An elite champion counts as an elite; a monster's kill counts nothing.
            Kill("TitanMaster", player, elite: true);
            // The elite Titan counts 3, not 5 or 8, so elite weight replaces champion weight.
            Assert.Equal(3, BiomassExpansionManager.StageKillProgress);
            var golem = Game.SpawnMonster("GolemMaster", Vector3.zero);
            // The Golem is on the monster team, so its kill adds nothing.
            Kill("LemurianMaster", golem.GetBody());
            // Nothing during a rebellion or once ascended.
            BiomassExpansionManager.RebellionActiveThisStage = true;
            Kill("TitanMaster", player);
            BiomassExpansionManager.RebellionActiveThisStage = false;
            BiomassExpansionManager.IsAscendedPylon = true;
            Kill("TitanMaster", player);
            // Progress still reads 3, so neither the rebellion kill nor the ascended kill counted.
            Assert.Equal(3, BiomassExpansionManager.StageKillProgress);
            Assert.Empty(UnityEngine.Host.Exceptions);
        }
    }
}
