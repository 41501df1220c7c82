// J27: a gummy clone of the Engineer (a copy of the player's master with GummyCloneIdentifier) gets the vanilla turret special.
using RoR2;
using UnityEngine;
using Xunit;

namespace BiomassConstructor.Tests
{
    public class J27_GummyClone
    {
        [Fact]
        public void GummyEngineerGetsVanillaTurret()
        {
            CharacterMaster player = Game.NewRun();
            Game.PlacePylon(player);

            // As the gummy item does: a copy of the owner's master (same loadout), marked with the identifier item.
            GameObject copy = Object.Instantiate(player.gameObject, new Vector3(2f, 0f, 0f), Quaternion.identity);
            Object.DestroyImmediate(copy.GetComponent<PlayerCharacterMasterController>());
            CharacterMaster gummy = copy.GetComponent<CharacterMaster>();
            gummy.inventory.GiveItem(DLC1Content.Items.GummyCloneIdentifier);
            gummy.SpawnBodyHere();
            Assert.Equal("ConstructorPylon", gummy.GetBody().skillLocator.special.skillDef.skillName);
            UnityEngine.Host.Step();

            Assert.Equal("EngiBodyPlaceTurret", gummy.GetBody().skillLocator.special.skillDef.skillName);
            Assert.Equal("ConstructorPylon", player.GetBody().skillLocator.special.skillDef.skillName);
            Assert.Empty(UnityEngine.Host.Exceptions);
        }
    }
}
