// J9: kills by the owner, pylon or its summons give biomass x multiplier; level thresholds, points, armor and the name token.
using RoR2;
using UnityEngine;
using Xunit;

namespace BiomassConstructor.Tests
{
    public class J09_BiomassAndLevels
    {
        private static void Kill(GameObject killer, Vector3 at)
        {
            Game.SpawnMonster("LemurianMaster", at).GetBody().healthComponent.TakeDamage(new DamageInfo { attacker = killer, damage = 10000f });
        }

        [Fact]
        public void OwnerKillsLevelThePylon()
        {
            CharacterMaster player = Game.NewRun();
            ConstructorPylonController pylon = Game.PlacePylon(player);
            CharacterBody pylonBody = pylon.GetComponent<CharacterBody>();
            GameObject owner = player.GetBody().gameObject;

            // The config file's multiplier is 2: each kill gives 2. Thresholds 11, 18, 25, 34 against the total.
            for (int i = 0; i < 5; i++) Kill(owner, new Vector3(50f, 0f, i * 3f));
            Assert.Equal(10f, ConstructorPylonController.SavedBiomass);
            Assert.Equal(1, ConstructorPylonController.SavedLevel);
            Kill(pylonBody.gameObject, new Vector3(50f, 0f, 20f));
            Assert.Equal(2, ConstructorPylonController.SavedLevel);

            // A kill by someone else (an enemy) gives nothing.
            CharacterMaster stranger = Game.SpawnMonster("GolemMaster", new Vector3(-50f, 0f, 0f));
            Kill(stranger.GetBody().gameObject, new Vector3(-50f, 0f, 5f));
            Assert.Equal(12f, ConstructorPylonController.SavedBiomass);

            for (int i = 0; i < 10; i++) Kill(owner, new Vector3(50f, 0f, 30f + i * 3f));
            Assert.Equal(4, ConstructorPylonController.SavedLevel);
            Assert.Equal("Constructor Pylon [Lv.4]", pylonBody.baseNameToken);
            Kill(owner, new Vector3(50f, 0f, 70f));
            Assert.Equal(34f, ConstructorPylonController.SavedBiomass);
            Assert.Equal(5, ConstructorPylonController.SavedLevel);
            Assert.Equal(1, ConstructorPylonController.PendingUpgradePoints);
            Assert.Equal("Constructor Pylon [Lv.5] [E]", pylonBody.GetDisplayName());
            UnityEngine.Host.Step();
            Assert.Equal(50f, pylonBody.armor);

            // A zero multiplier is floored at 0.1.
            BiomassConstructorPlugin.CfgBiomassGainMultiplier.Value = 0f;
            try { Kill(owner, new Vector3(50f, 0f, 75f)); }
            finally { BiomassConstructorPlugin.CfgBiomassGainMultiplier.Value = 2f; }
            Assert.Equal(34.1f, ConstructorPylonController.SavedBiomass, 4);

            // A big gain crosses several levels at once and stops at 30.
            pylon.AddBiomass(100000f);
            Assert.Equal(30, ConstructorPylonController.SavedLevel);
            Assert.Equal(6, ConstructorPylonController.PendingUpgradePoints);
            Assert.Empty(UnityEngine.Host.Exceptions);
        }
    }
}
