// J11: holding Tab near the pylon draws the inspect panel: level, biomass, clones and the squad list.
using RoR2;
using UnityEngine;
using Xunit;
using Host = UnityEngine.Host;

namespace BiomassConstructor.Tests
{
    public class J11InspectPanel
    {
        [Fact]
        public void TabShowsPanel()
        {
            CharacterMaster player = Game.NewRun();
            ConstructorPylonController pylon = Game.PlacePylon(player);
            Game.SpawnMonster("LemurianMaster", new Vector3(20f, 0f, 0f));
            pylon.AddBiomass(20f); // level 3, 25 needed for the next
            Host.Run(4f); // the first clone after about 3 s

            Host.KeyDown(KeyCode.Tab);
            Host.Run(0.1f);
            string screen = Host.ScreenText();
            Assert.Contains("Constructor Pylon [Lv. 3/30]", screen);
            Assert.Contains("Biomass: <color=#7CE882>20/25</color>", screen);
            Assert.Contains("Clones: <color=#5CE1E6>1/2</color>", screen);
            Assert.Contains("Squad: <color=#F2C94C>1x Lemurian</color>", screen);
            Assert.DoesNotContain("Tab Inspect", screen);

            Host.KeyUp(KeyCode.Tab);
            Host.Step();
            Assert.DoesNotContain("Squad:", Host.ScreenText());
            Assert.Contains("Tab Inspect", Host.ScreenText());
            Assert.Empty(Host.Exceptions);
        }
    }
}
