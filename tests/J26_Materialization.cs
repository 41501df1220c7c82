// J26: a new clone hangs in the scanner chamber (hurt boxes, AI and motor off), then lands with AI on; EnableChamberVFX off skips the chamber.
using BiomassConstructor;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using Xunit;

namespace BiomassConstructor.Tests
{
    public class J26_Materialization
    {
        /// <summary>
        /// Steps at most 1000 times until the clone list grows, then once more so the chamber takes
        /// the body, and returns the entry at the old count, which assumes new clones are appended.
        /// </summary>
        private static CharacterMaster NextClone()
        {
            int count = ConstructorPylonController.ActiveClones.Count;
            for (int i = 0; i < 1000 && ConstructorPylonController.ActiveClones.Count == count; i++) UnityEngine.Host.Step();
            UnityEngine.Host.Step(); // the body starts: the chamber takes it
            return ConstructorPylonController.ActiveClones[count];
        }

        [Fact]
        public void CloneHangsThenLands()
        {
            CharacterMaster player = Game.NewRun();
            Game.PlacePylon(player);
            Game.SpawnMonster("LemurianMaster", new Vector3(0f, 0f, 40f));

            CharacterMaster clone = NextClone();
            CharacterBody body = clone.GetBody();
            HurtBoxGroup group = body.GetComponentInChildren<HurtBoxGroup>();
            // Right after the body starts, its first hurt box is inactive and its motor is off, so
            // the hanging clone cannot be hit or moved.
            Assert.False(group.hurtBoxes[0].gameObject.activeSelf);
            Assert.False(body.characterMotor.enabled);
            UnityEngine.Host.Step();
            // One more Step raises it above 2 m, with its AI off and the chamber object present.
            Assert.True(body.transform.position.y > 2f, body.transform.position.ToString());
            Assert.False(clone.GetComponent<BaseAI>().enabled);
            Assert.NotNull(GameObject.Find("BiomassVirtualChamber_Root"));

            // Scan time clamp(9.5 / 2, 1.2, 2 + 0.5) = 2.5 s.
            UnityEngine.Host.Run(2.3f);
            Assert.NotNull(body.GetComponent<BiomassMaterializationController>());
            // Passing 2.5 s removes the controller, lands the body at 0.05, turns the hurt box,
            // motor and AI back on, and removes the chamber.
            UnityEngine.Host.Run(0.3f);
            Assert.Null(body.GetComponent<BiomassMaterializationController>());
            Assert.Equal(0.05f, body.transform.position.y, 3);
            Assert.True(group.hurtBoxes[0].gameObject.activeSelf);
            Assert.True(body.characterMotor.enabled);
            Assert.True(clone.GetComponent<BaseAI>().enabled);
            Assert.Null(GameObject.Find("BiomassVirtualChamber_Root"));

            // Chamber VFX off: the next clone is frozen without a chamber.
            BiomassExpansionBootstrap.CfgEnableCyberChamberVfx.Value = false;
            // The finally block restores the setting even if an assert fails, so later tests still
            // get the chamber.
            try
            {
                CharacterMaster second = NextClone();
                UnityEngine.Host.Step();
                // The controller is present without any chamber object, so the clone is still
                // frozen when the VFX is off.
                Assert.NotNull(second.GetBody().GetComponent<BiomassMaterializationController>());
                Assert.Null(GameObject.Find("BiomassVirtualChamber_Root"));
            }
            finally
            {
                BiomassExpansionBootstrap.CfgEnableCyberChamberVfx.Value = true;
            }
            Assert.Empty(UnityEngine.Host.Exceptions);
        }
    }
}
