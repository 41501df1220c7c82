// J28: the expansion's safety hooks on pickups, inventories, AI targets, experience, hit checks, shield exit and orphaned minions.
using BiomassConstructor;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using Xunit;

namespace BiomassConstructor.Tests
{
    public class J28_SafetyHooks
    {
        /// <summary>
        /// Looks up the master prefab by name through the catalog; an enemy passes only a team
        /// override, and a minion passes a summoner body.
        /// </summary>
        private static CharacterMaster Summon(string master, Vector3 at, GameObject summoner = null, TeamIndex? team = null) =>
            new MasterSummon { masterPrefab = MasterCatalog.GetMasterPrefab(MasterCatalog.FindMasterIndex(master)), position = at, summonerBodyObject = summoner, teamIndexOverride = team }.Perform();

        [Fact]
        public void SummonsPickupsTargetsAndErrors()
        {
            CharacterMaster player = Game.NewRun();
            Game.PlacePylon(player);
            CharacterMaster lemurian = Summon("LemurianMaster", new Vector3(0f, 0f, 40f), team: TeamIndex.Monster);
            UnityEngine.Host.Run(4.5f);
            // A monster-team lemurian is on the field, and after 4.5 s exactly one clone must
            // exist.
            CharacterMaster clone = Assert.Single(ConstructorPylonController.ActiveClones);

            // A pickup the clone touches stays on the ground; the player takes it.
            ItemIndex syringe = ItemCatalog.FindItemIndex("Syringe");
            var pickup = new GameObject("Pickup").AddComponent<GenericPickupController>();
            pickup.itemIndex = syringe;
            pickup.transform.position = clone.GetBody().transform.position;
            UnityEngine.Host.Run(0.1f);
            // As a tuple: the clone holds 0 syringes and the pickup still carries the syringe, so
            // the touch did not take it.
            Assert.Equal((0, syringe), (clone.inventory.GetItemCount(syringe), pickup.itemIndex));
            player.GetBody().transform.position = pickup.transform.position;
            UnityEngine.Host.Run(0.1f);
            // Moving the player onto it picks it up within 0.1 s.
            Assert.Equal(1, player.inventory.GetItemCount(syringe));

            // A forbidden item given to a summon is stripped at once.
            clone.inventory.GiveItem(ItemCatalog.FindItemIndex("ScrapWhite"), 3);
            // The count is 0 straight after GiveItem with no Step in between, so the item is
            // removed during the give call itself.
            Assert.Equal(0, clone.inventory.GetItemCount(ItemCatalog.FindItemIndex("ScrapWhite")));

            // A drone's target pass skips the nearer shrine for the lemurian, and drops a shrine already its enemy.
            CharacterMaster drone = Summon("Drone1Master", new Vector3(0f, 0f, 30f), player.GetBody().gameObject);
            // The shrine is built by hand with a body, 100 health and a Neutral hurt box at z =
            // 27, which is 3 m from the drone at z = 30, while the lemurian at z = 40 is 10 m
            // away.
            var shrine = new GameObject("ShrineCombat", typeof(CharacterBody));
            shrine.transform.position = new Vector3(0f, 0f, 27f);
            HealthComponent shrineHealth = shrine.AddComponent<HealthComponent>();
            shrineHealth.health = 100f;
            var shrineBox = new GameObject("HurtBox").AddComponent<HurtBox>();
            shrineBox.transform.SetParent(shrine.transform, false);
            (shrineBox.healthComponent, shrineBox.teamIndex) = (shrineHealth, TeamIndex.Neutral);
            UnityEngine.Host.Run(0.6f);
            Assert.Same(lemurian.GetBody().gameObject, drone.GetComponent<BaseAI>().currentEnemy.gameObject);
            // With the shrine forced in as the current enemy, the target pass must switch back to
            // the lemurian within 1.1 s.
            drone.GetComponent<BaseAI>().currentEnemy.gameObject = shrine;
            UnityEngine.Host.Run(1.1f);
            Assert.Same(lemurian.GetBody().gameObject, drone.GetComponent<BaseAI>().currentEnemy.gameObject);

            // A kill by team 7 gives no experience and throws nothing.
            drone.GetBody().teamComponent.teamIndex = (TeamIndex)7;
            Summon("LemurianMaster", new Vector3(5f, 0f, 40f), team: TeamIndex.Monster).GetBody().healthComponent.TakeDamage(new DamageInfo { attacker = drone.GetBody().gameObject, damage = 1000f });
            Assert.Equal(0UL, TeamManager.instance.GetTeamExperience(TeamIndex.Player));

            // An attack's hit check on a hurt box left without health counts as not rejected.
            Assert.False(new GameObject("Leftover").AddComponent<HurtBox>().AttackHitRejectsHurtbox(default));

            // A bubble shield destroyed while deployed exits without error.
            GameObject shield = Object.Instantiate(BiomassConstructorPlugin.BubbleShieldPrefab, Vector3.zero, Quaternion.identity);
            UnityEngine.Host.Run(0.1f);
            Object.Destroy(shield);
            UnityEngine.Host.Step();
            Assert.Empty(UnityEngine.Host.Exceptions);
        }

        [Fact]
        public void OrphanedTurretCleanupFollowsConfig()
        {
            CharacterMaster player = Game.NewRun();
            Game.PlacePylon(player);
            Summon("LemurianMaster", new Vector3(0f, 0f, 40f), team: TeamIndex.Monster);
            UnityEngine.Host.Run(4.5f);
            CharacterMaster clone = Assert.Single(ConstructorPylonController.ActiveClones);
            // A turret summoned with the clone as its summoner; with cleanup off it must still be
            // alive 0.5 s after the clone dies.
            CharacterMaster kept = Summon("EngiTurretMaster", Vector3.one, clone.GetBody().gameObject);
            BiomassExpansionBootstrap.CfgCleanOrphanedTurrets.Value = false;
            try
            {
                clone.GetBody().healthComponent.Suicide();
                UnityEngine.Host.Run(0.5f);
                Assert.True(kept.GetBody().healthComponent.alive);
            }
            finally
            {
                BiomassExpansionBootstrap.CfgCleanOrphanedTurrets.Value = true;
            }
            // 10 s lets a replacement clone appear at index 0; with cleanup back on, its turret is
            // dead right after Suicide, with no Step in between.
            UnityEngine.Host.Run(10f);
            clone = ConstructorPylonController.ActiveClones[0];
            CharacterMaster killed = Summon("EngiTurretMaster", Vector3.one, clone.GetBody().gameObject);
            clone.GetBody().healthComponent.Suicide();
            Assert.False(killed.GetBody().healthComponent.alive);
            Assert.Empty(UnityEngine.Host.Exceptions);
        }
    }
}
