// J8: the pylon clones the nearest clonable enemy every interval (the first after about 3 s) up to capacity.
using System.Linq;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using Xunit;

namespace BiomassConstructor.Tests
{
    public class J08_CloneFabrication
    {
        [Fact]
        public void ClonesNearestEnemyUpToCapacity()
        {
            CharacterMaster player = Game.NewRun();
            player.inventory.GiveItem(ItemCatalog.FindItemIndex("Syringe"), 2);
            ConstructorPylonController pylon = Game.PlacePylon(player);
            // The pylon stands at z = 3.8: the lemurian is nearer to it, the golem nearer to the owner.
            CharacterMaster lemurian = Game.SpawnMonster("LemurianMaster", new Vector3(0f, 0f, 12f));
            Game.SpawnMonster("GolemMaster", new Vector3(0f, 0f, -10f));

            UnityEngine.Host.Run(2.8f);
            Assert.Empty(ConstructorPylonController.ActiveClones);
            UnityEngine.Host.Run(1.5f);
            CharacterMaster clone = Assert.Single(ConstructorPylonController.ActiveClones);
            Assert.Equal(MasterCatalog.FindMasterIndex("LemurianMaster"), ConstructorPylonController.LastValidMasterIndex);

            CharacterBody body = clone.GetBody();
            Assert.Equal(TeamIndex.Player, clone.teamIndex);
            Assert.Same(pylon.GetComponent<CharacterBody>().master, clone.minionOwnership.ownerMaster);
            Assert.Equal(2, clone.inventory.GetItemCount(ItemCatalog.FindItemIndex("Syringe")));
            Assert.True(body.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
            Assert.Equal(80f * 0.72f, body.baseMaxHealth, 3);
            Assert.Equal(12f * 0.72f, body.baseDamage, 3);
            Assert.Contains(clone.GetComponents<AISkillDriver>(), d => d.customName == "BiomassCloneEscortPlayer" && d.minDistance == 12f);
            BaseAI ai = clone.GetComponent<BaseAI>();
            Assert.Same(lemurian.GetBody().gameObject, ai.currentEnemy.gameObject);
            Assert.Same(player.GetBody().gameObject, ai.leader.gameObject);

            // Capacity 2 at level 1, one every 9.5 s.
            UnityEngine.Host.Run(25f);
            Assert.Equal(2, ConstructorPylonController.ActiveClones.Count);
            Assert.Empty(UnityEngine.Host.Exceptions);
        }

        [Fact]
        public void WhichEnemiesSetTheType()
        {
            CharacterMaster player = Game.NewRun();
            Game.PlacePylon(player);
            // Five lemurians, each kept from being the type by one rule alone: champion, boss, over 1800 HP,
            // stationary, ignored name.
            Game.SpawnMonster("LemurianMaster", new Vector3(0f, 0f, 9f)).GetBody().isChampion = true;
            Game.SpawnMonster("LemurianMaster", new Vector3(0f, 0f, 10f)).GetBody().isBoss = true;
            Game.SpawnMonster("LemurianMaster", new Vector3(0f, 0f, 11f)).GetBody().baseMaxHealth = 1900f;
            CharacterBody still = Game.SpawnMonster("LemurianMaster", new Vector3(0f, 0f, 12f)).GetBody();
            still.baseMoveSpeed = 0f;
            Object.DestroyImmediate(still.characterMotor);
            Game.SpawnMonster("LemurianMaster", new Vector3(0f, 0f, 13f)).name = "ShrineLemurianMaster";
            UnityEngine.Host.Run(4.5f);

            // They are targets but never the type: the clone falls back to a golem.
            CharacterMaster clone = Assert.Single(ConstructorPylonController.ActiveClones);
            Assert.StartsWith("GolemMaster", clone.name);
            Assert.Equal(MasterCatalog.MasterIndex.none, ConstructorPylonController.LastValidMasterIndex);

            // The nearest clonable enemy lies past 60 m from the pylon: the one nearest the owner is used.
            player.GetBody().transform.position = new Vector3(100f, 0f, 0f);
            Game.SpawnMonster("GolemMaster", new Vector3(0f, 0f, -62f));
            Game.SpawnMonster("LemurianMaster", new Vector3(105f, 0f, 0f));
            UnityEngine.Host.Run(1.1f);
            Assert.Equal(MasterCatalog.FindMasterIndex("LemurianMaster"), ConstructorPylonController.LastValidMasterIndex);
            Assert.Empty(UnityEngine.Host.Exceptions);
        }
    }
}
