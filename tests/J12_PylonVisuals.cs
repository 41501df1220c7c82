// J12: the legless hover rig, the light following the leading path, the ward indicator, hidden item displays and guard turrets in the pylon's material.
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;
using Host = UnityEngine.Host;

namespace BiomassConstructor.Tests
{
    public class J12PylonVisuals
    {
        [Fact]
        public void HoverRigLightAndWard()
        {
            CharacterMaster player = Game.NewRun();
            ConstructorPylonController pylon = Game.PlacePylon(player);
            // The pending points then buy Nexus rank 2 through E, 3 and 3.
            pylon.AddBiomass(91f); // level 10, two points
            foreach (KeyCode k in new[] { KeyCode.E, KeyCode.Alpha3, KeyCode.Alpha3 }) { Host.KeyDown(k); Host.Step(); }
            Assert.Equal(2, ConstructorPylonController.PathC_NexusRank);
            Transform model = pylon.GetComponent<ModelLocator>().modelTransform;
            // A dummy item display under the model lets the test check that the pylon hides item
            // displays.
            GameObject display = new GameObject("DisplayBehemoth", typeof(ItemDisplay));
            display.transform.SetParent(model, false);
            Host.Run(0.5f);

            Transform[] bones = model.GetComponentInChildren<SkinnedMeshRenderer>().bones;
            Transform head = bones.First(b => b.name == "Head");
            Vector3 p = pylon.transform.position;
            // The test recomputes the hover bob from the same clock: amplitude 0.08 at 2.8 radians
            // per second. The head is expected 0.74 above the pylon, plus the bob.
            float hover = Mathf.Sin(Time.time * 2.8f) * 0.08f;
            Assert.True(Vector3.Distance(p + new Vector3(0f, 0.74f + hover, 0f), head.position) < 1e-3f, head.position.ToString());
            Assert.Equal(2.20f, head.localScale.x, 3);
            // Every Leg bone is scaled to zero, and the Base bone rides 0.36 above the pylon, plus
            // the bob.
            Assert.All(bones.Where(b => b.name.StartsWith("Leg")), b => Assert.Equal(Vector3.zero, b.localScale));
            Assert.Equal(0.36f + hover, bones.First(b => b.name == "Base").position.y - p.y, 3);

            // With Nexus leading, both the thruster glow and the bio light take this green.
            var green = new Color(0.25f, 1f, 0.45f);
            Assert.True(pylon.transform.Find("HoverThrusterFX/ThrusterJetGlow").GetComponent<Light>().color == green);
            Assert.True(pylon.transform.Find("PylonBioLight").GetComponent<Light>().color == green);
            // At Nexus rank 2 the ward indicator's world scale is 18.
            Assert.Equal(18f, pylon.transform.Find("NativeMushroomWardIndicator").lossyScale.x, 3);
            Assert.False(display.activeSelf);

            // Guard turrets (Fortress 2) wear the pylon's material.
            ConstructorPylonController.PendingUpgradePoints = 2;
            foreach (KeyCode k in new[] { KeyCode.E, KeyCode.Alpha2, KeyCode.Alpha2 }) { Host.KeyDown(k); Host.Step(); }
            Material pylonMaterial = model.GetComponentInChildren<SkinnedMeshRenderer>().sharedMaterial;
            Assert.All(ConstructorPylonController.ActiveGuardTurrets, g => Assert.Same(pylonMaterial, g.GetBody().modelLocator.modelTransform.GetComponentInChildren<SkinnedMeshRenderer>().sharedMaterial));
            Assert.Empty(Host.Exceptions);
        }
    }
}
