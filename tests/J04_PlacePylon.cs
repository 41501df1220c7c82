// J4: a player Engineer using the special places the pylon; an AI Engineer gets an ordinary turret.
using System.Linq;
using BiomassConstructor;
using EntityStates;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using Xunit;

namespace BiomassConstructor.Tests
{
    public class J04_PlacePylon
    {
        [Fact]
        public void PlayerPlacesPylon()
        {
            // The first placement copies this setup: three Syringes, a FreeChest and
            // CommandMissile. Its master is kept so the test can later check that the placement
            // replaced it.
            CharacterMaster player = Game.NewRun();
            CharacterBody owner = player.GetBody();
            player.inventory.GiveItem(ItemCatalog.FindItemIndex("Syringe"), 3);
            player.inventory.GiveItem(ItemCatalog.FindItemIndex("FreeChest"));
            player.inventory.SetEquipmentIndex(EquipmentCatalog.FindEquipmentIndex("CommandMissile"));
            CharacterMaster first = Game.PlacePylon(player).GetComponent<CharacterBody>().master;

            // Second use, aimed down and to the side: the pylon lands 3.8 out on the ground whatever the pitch.
            owner.skillLocator.special.stock = 1;
            // The aim is 45 degrees down along +x. The expected spot of (3.8, 0.05, 0) shows that
            // only the horizontal part of the aim sets where the pylon goes.
            owner.inputBank.aimDirection = new Vector3(1f, -1f, 0f).normalized;
            ConstructorPylonController pylon = Game.PlacePylon(player);
            Assert.Equal(0, owner.skillLocator.special.stock);
            // Unity's overloaded == makes a destroyed object equal null, which Assert.Null would
            // not see, so the comparison is made explicitly.
            Assert.True(first == null, "the previous pylon is gone");
            Assert.True(Vector3.Distance(new Vector3(3.8f, 0.05f, 0f), pylon.transform.position) < 0.01f, pylon.transform.position.ToString());

            CharacterMaster master = PlaceConstructorPylonState.ActivePylonMaster;
            Assert.Same(player, pylon.ownerMaster);
            Assert.True(master.GetComponent<BiomassSummonMarker>().isMainPylon);
            // The Syringe count is copied exactly, the FreeChest is stripped as a forbidden item,
            // and the owner's equipment is carried over.
            Assert.Equal(3, master.inventory.GetItemCount(ItemCatalog.FindItemIndex("Syringe")));
            Assert.Equal(0, master.inventory.GetItemCount(ItemCatalog.FindItemIndex("FreeChest")));
            Assert.Equal(EquipmentCatalog.FindEquipmentIndex("CommandMissile"), master.inventory.currentEquipmentIndex);

            CharacterBody body = pylon.GetComponent<CharacterBody>();
            // The pylon must stay inert: its body idles, its primary is off, and its AI and every
            // skill driver are disabled. The owner's Weapon machine must also have left the
            // placing state.
            Assert.IsType<Idle>(EntityStateMachine.FindByCustomName(body.gameObject, "Body").state);
            Assert.False(body.skillLocator.primary.enabled);
            Assert.False(master.GetComponent<BaseAI>().enabled);
            Assert.All(master.GetComponents<AISkillDriver>(), d => Assert.False(d.enabled));
            Assert.IsNotType<PlaceConstructorPylonState>(EntityStateMachine.FindByCustomName(owner.gameObject, "Weapon").state);
            Assert.Empty(UnityEngine.Host.Exceptions);
        }

        [Fact]
        public void AiEngineerGetsOrdinaryTurret()
        {
            CharacterMaster player = Game.NewRun();
            // A player pylon exists first, so the end of the test can check that the AI's use did
            // not replace it as the active pylon.
            ConstructorPylonController pylon = Game.PlacePylon(player);
            CharacterBody ai = Game.SpawnMonster("EngiMonsterMaster", new Vector3(20f, 0f, 0f)).GetBody();
            // The Replacement override gives the AI the pylon skill, so the test exercises the AI
            // branch of the same skill.
            ai.skillLocator.special.SetSkillOverride(this, BiomassConstructorPlugin.PylonSkillDef, GenericSkill.SkillOverridePriority.Replacement);

            Assert.True(ai.skillLocator.special.ExecuteIfReady());
            UnityEngine.Host.Run(0.1f);

            // This assumes the newest master is last in the instance list. StartsWith allows a
            // suffix on the spawned master's name.
            CharacterMaster turret = CharacterMaster.readOnlyInstancesList.Last();
            Assert.StartsWith("EngiTurretMaster", turret.name);
            // The turret still carries the mod's marker, but not as the main pylon, and it has no
            // pylon controller and a working AI.
            Assert.False(turret.GetComponent<BiomassSummonMarker>().isMainPylon);
            Assert.Null(turret.GetBody().GetComponent<ConstructorPylonController>());
            Assert.True(turret.GetComponent<BaseAI>().enabled);
            Assert.Same(pylon.GetComponent<CharacterBody>().master, PlaceConstructorPylonState.ActivePylonMaster);
            Assert.IsNotType<PlaceConstructorPylonState>(EntityStateMachine.FindByCustomName(ai.gameObject, "Weapon").state);
            Assert.Empty(UnityEngine.Host.Exceptions);
        }
    }
}
