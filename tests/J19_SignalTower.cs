// J19: the signal tower: its radar-tower visual and the key-combo mini-game opened by interacting within 5.5 m.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using RoR2;
using UnityEngine;
using Xunit;

namespace BiomassConstructor.Tests
{
    public class J19_SignalTower
    {
        /// <summary>
        /// Finds the single drawn label containing "Meditate Input"; Single throws if the mini-game
        /// draws none or more than one.
        /// </summary>
        private static string ComboLine() => UnityEngine.Host.Drawn.Select(d => d.Text).Single(t => t != null && t.Contains("Meditate Input"));

        /// <summary>
        /// Reads each bracketed W, A, S or D from the label in the order shown and parses it as a
        /// KeyCode.
        /// </summary>
        private static KeyCode[] ShownCombo() => Regex.Matches(ComboLine(), @"\[([WASD])\]").Select(m => Enum.Parse<KeyCode>(m.Groups[1].Value)).ToArray();

        /// <summary>
        /// A full press is key down, key up, then one Step so the mini-game reads the key before
        /// the next one.
        /// </summary>
        private static void Press(KeyCode key)
        {
            UnityEngine.Host.KeyDown(key);
            UnityEngine.Host.KeyUp(key);
            UnityEngine.Host.Step();
        }

        [Fact]
        public void SignalTower()
        {
            CharacterMaster player = Game.NewRun();
            Game.PlacePylon(player);
            UnityEngine.Host.Run(2.2f);
            BiomassSignalTowerController tower = BiomassExpansionManager.ActiveSignalTowers[0];
            // Copied from the radar tower's model without its purchase symbol and cost hologram.
            Assert.Equal(new[] { "RadarTowerBase_Visual", "RadarTowerMast_Visual", "RadarDish_Visual" }, tower.transform.Find("ScannerPureMeshHolder").Cast<Transform>().Select(t => t.name));

            CharacterBody body = player.GetBody();
            // 6 m is outside the 5.5 m reach, so the game stays closed; 5 m is inside, so it
            // opens, and doing them in this order keeps the first press from opening it early.
            foreach (float distance in new[] { 6f, 5f })
            {
                body.transform.position = tower.transform.position + new Vector3(distance, 0f, 0f);
                body.inputBank.HostPressInteract();
                UnityEngine.Host.Step();
                Assert.Equal(distance < 5.5f, tower.isMiniGameOpen);
            }
            Assert.Contains("SIGNAL TOWER #1</color> — Sequence: <color=#7CE882>1/3", UnityEngine.Host.ScreenText());
            // While the mini-game is open, one Step zeroes the motor's velocity and move direction
            // and the input move vector, pinning the player in place.
            body.characterMotor.velocity = new Vector3(3f, 2f, 1f);
            body.characterMotor.moveDirection = body.inputBank.moveVector = Vector3.forward;
            UnityEngine.Host.Step();
            Assert.Equal(Vector3.zero, body.characterMotor.velocity);
            Assert.Equal(Vector3.zero, body.characterMotor.moveDirection);
            Assert.Equal(Vector3.zero, body.inputBank.moveVector);

            // A wrong key (here an arrow) after a right one restarts the round: the first step is current again.
            KeyCode[] combo = ShownCombo();
            // Each round shows five keys.
            Assert.Equal(5, combo.Length);
            Press(combo[0]);
            // The second press is an arrow key, Down when W is expected and Up otherwise, so it
            // can never match the expected WASD key.
            Press(combo[1] == KeyCode.W ? KeyCode.DownArrow : KeyCode.UpArrow);
            // The label starting with the yellow colour tag shows the first step is highlighted as
            // current again.
            Assert.StartsWith("<b>Meditate Input:</b>   <color=#F2C94C>", ComboLine());

            float biomass = ConstructorPylonController.SavedBiomass;
            // Each round reads a fresh combo, and finishing three rounds completes the tower for
            // 30 biomass and 15 singularity progress.
            for (int round = 1; round <= 3; round++)
            {
                Assert.Contains($"Sequence: <color=#7CE882>{round}/3", UnityEngine.Host.ScreenText());
                foreach (KeyCode key in ShownCombo()) Press(key);
            }
            Assert.True(tower.isCompleted && !tower.isMiniGameOpen);
            Assert.Equal(15f, BiomassExpansionManager.SingularityProgress);
            Assert.Equal(biomass + 30f, ConstructorPylonController.SavedBiomass);
            Assert.True(tower.transform.Find("SeamlessHoloCheckmark_Root").gameObject.activeSelf);
            Assert.Contains(Chat.HostMessages, m => m.Contains("[Signal Tower #1 Online]"));
            // Once the tower is complete its header text is gone from the screen.
            Assert.DoesNotContain("SIGNAL TOWER", UnityEngine.Host.ScreenText());
            Assert.Empty(UnityEngine.Host.Exceptions);
        }
    }
}
