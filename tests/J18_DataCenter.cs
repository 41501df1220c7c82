// J18: the data center: built, activated by interaction, charged by a player inside 18 m, defended, rewarding.
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace BiomassConstructor.Tests
{
    public class J18_DataCenter
    {
        /// <summary>
        /// Counts monster-team masters whose name starts with LemurianMaster, which lets the test
        /// time the spawn of defenders during a charge.
        /// </summary>
        private static int Lemurians() => CharacterMaster.readOnlyInstancesList.Count(m => m.teamIndex == TeamIndex.Monster && m.name.StartsWith("LemurianMaster"));

        /// <summary>The stage's data center once built, with the player standing the given distance from it.</summary>
        private static BiomassDataCenterController BuiltDataCenter(CharacterMaster player, float distance)
        {
            // 2.2 s passes the 2 s build and Single insists on exactly one data center; the final
            // Step lets the moved player register before the caller acts.
            UnityEngine.Host.Run(2.2f);
            BiomassDataCenterController dc = BiomassExpansionManager.ActiveDataCenters.Single();
            player.GetBody().transform.position = dc.transform.position + new Vector3(distance, 0f, 0f);
            UnityEngine.Host.Step();
            return dc;
        }

        [Fact]
        public void DataCenter()
        {
            CharacterMaster player = Game.NewRun();
            Game.PlacePylon(player);
            // A pylon is placed so the reward feeds its level, and 6 m keeps the player inside the
            // 18 m zone.
            BiomassDataCenterController dc = BuiltDataCenter(player, 6f);
            // One combined mesh (base, pillars, canopy) 5.6 wide and 7.65 high; the zone ring hidden until activation.
            Mesh mesh = dc.transform.Find("SolidMonolithStructure").GetComponent<MeshFilter>().sharedMesh;
            // The bounds size is checked as one vector: 5.6 on x and z and 7.65 on y, within 0.01.
            Assert.True(Vector3.Distance(new Vector3(5.6f, 7.65f, 5.6f), mesh.bounds.size) < 0.01f, mesh.bounds.size.ToString());
            GameObject ring = dc.transform.Find("Indicator(Clone)").gameObject;
            Assert.False(ring.activeSelf);
            // A ring x scale of 18 matches the 18 m charging radius.
            Assert.Equal(18f, ring.transform.localScale.x);

            // The player's interactor reaches the purchase interaction; the expansion's hook activates instead.
            player.GetBody().GetComponent<Interactor>().AttemptInteraction(dc.gameObject);
            Assert.True(dc.isActivated && ring.activeSelf);
            Assert.False(dc.GetComponent<PurchaseInteraction>().available);
            // 7.9 s of an 18 s charge is 43.9 %, which the screen shows as 43 %; no lemurian is
            // present yet, and one must appear by 8.1 s.
            UnityEngine.Host.Run(7.9f);
            Assert.Contains("Charging Zone: <color=#7CE882>43%", UnityEngine.Host.ScreenText());
            Assert.Equal(0, Lemurians());
            UnityEngine.Host.Run(0.2f);
            Assert.Equal(1, Lemurians());

            // Completion must land between 18.0 and 18.3 s after activation.
            UnityEngine.Host.Run(9.9f); // 18.0 s in
            Assert.False(dc.isCompleted);
            UnityEngine.Host.Run(0.3f);
            Assert.True(dc.isCompleted);
            Assert.Equal(45f, ConstructorPylonController.SavedBiomass);
            // +1 point, and the 45 biomass lifts the pylon past level 5, which gives one more.
            Assert.Equal(6, ConstructorPylonController.SavedLevel);
            Assert.Equal(2, ConstructorPylonController.PendingUpgradePoints);
            // A data center adds 25 singularity progress; the tower test expects 15 from a signal
            // tower.
            Assert.Equal(25f, BiomassExpansionManager.SingularityProgress);
            Assert.True(dc.transform.Find("SeamlessHoloCheckmark_Root").gameObject.activeSelf);
            Assert.Contains(Chat.HostMessages, m => m.Contains("[Data Center Upload Complete]"));
            Assert.Empty(UnityEngine.Host.Exceptions);
        }

        [Fact]
        public void ChargesOnlyWithPlayerInsideAndSavesBiomassWithoutPylon()
        {
            CharacterMaster player = Game.NewRun();
            // No pylon is placed here, and at 8 m the player activates the center by pressing
            // interact on the input bank.
            BiomassDataCenterController dc = BuiltDataCenter(player, 8f);
            player.GetBody().inputBank.HostPressInteract();
            UnityEngine.Host.Step();
            Assert.True(dc.isActivated);
            // At 19 m, 1 m outside the radius, charge stays at 0 and no charge text is drawn.
            player.GetBody().transform.position = dc.transform.position + new Vector3(19f, 0f, 0f);
            UnityEngine.Host.Run(5f);
            Assert.Equal(0f, dc.chargeProgress);
            Assert.DoesNotContain("Charging Zone", UnityEngine.Host.ScreenText());
            // 17 m along z is just inside the radius, and 18.3 s covers the whole charge.
            player.GetBody().transform.position = dc.transform.position + new Vector3(0f, 0f, 17f);
            UnityEngine.Host.Run(18.3f);
            Assert.True(dc.isCompleted);
            // Without a pylon the reward is kept as one pending point and 45 saved biomass, with
            // no level-up point added.
            Assert.Equal(1, ConstructorPylonController.PendingUpgradePoints);
            Assert.Equal(45f, ConstructorPylonController.SavedBiomass);
            Assert.Empty(UnityEngine.Host.Exceptions);
        }
    }
}
