// J14: the public helpers: SnapPositionToGround as its comment's examples, and the turret skin index from the owner's skin.
using RoR2;
using UnityEngine;
using Xunit;

namespace BiomassConstructor.Tests
{
    public class J14_PublicHelpers
    {
        [Fact]
        public void SnapToGroundAndTurretSkin()
        {
            CharacterMaster player = Game.NewRun();

            // A ledge whose top is y = 4 at x = 100; elsewhere the stage ground is y = 0.
            var ledge = new GameObject("Ledge");
            ledge.layer = LayerIndex.world.intVal;
            ledge.transform.position = new Vector3(100f, 3.5f, 0f);
            ledge.AddComponent<BoxCollider>().size = new Vector3(10f, 1f, 10f);
            Near(new Vector3(100f, 4.05f, 0f), BiomassConstructorPlugin.SnapPositionToGround(new Vector3(100f, 10f, 0f)));
            Near(new Vector3(-100f, 10.05f, 0f), BiomassConstructorPlugin.SnapPositionToGround(new Vector3(-100f, 10f, 0f)));
            Near(new Vector3(-100f, 1.2f, 0f), BiomassConstructorPlugin.SnapPositionToGround(new Vector3(-100f, 2f, 0f), 1.2f));

            // Engineer skins: 1 reuses its index; 2 names the turret's skin 1 as its replacement; 3 is past the turret's two skins.
            CharacterBody owner = player.GetBody();
            uint[] expected = { 1, 1, 0 };
            for (uint skin = 1; skin < 4; skin++)
            {
                owner.skinIndex = skin;
                Assert.Equal(expected[skin - 1], BiomassConstructorPlugin.ResolveTurretSkinIndexFromOwner(owner));
            }
            Assert.Empty(UnityEngine.Host.Exceptions);
        }

        private static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 1e-4f, actual.ToString());
    }
}
