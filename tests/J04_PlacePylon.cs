// J4: a player Engineer using the special places the pylon; an AI Engineer gets an ordinary turret.
using RoR2;
using UnityEngine;
using Xunit;

namespace BiomassConstructor.Tests
{
    public class J04_PlacePylon
    {
        [Fact]
        public void PlayerPlacesPylon()
        {
            CharacterMaster player = Game.NewRun();
            ConstructorPylonController pylon = Game.PlacePylon(player);
            Assert.NotNull(pylon);
            Assert.Same(player, pylon.ownerMaster);
            Assert.Equal(0, player.GetBody().skillLocator.special.stock);
            Vector3 expected = player.GetBody().footPosition + player.GetBody().inputBank.aimDirection * 3.8f;
            Assert.True(Vector3.Distance(new Vector3(expected.x, 0.05f, expected.z), pylon.transform.position) < 0.01f, pylon.transform.position.ToString());
            Assert.Empty(UnityEngine.Host.Exceptions);
        }
    }
}
