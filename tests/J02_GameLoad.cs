// J2: on game load the main plug-in loads its assets and builds the 128x128 pylon icon from the turret skill icon.
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

namespace BiomassConstructor.Tests
{
    public class J02_GameLoad
    {
        [Fact]
        public void AssetsAndIcon()
        {
            // Each assertion loads the same address directly, so Assert.Same holds only if the
            // plug-in keeps the very instance the loader returns. Two nulls would also pass
            // Assert.Same, which is why two of the fields are checked for null as well.
            Game.Start();
            Assert.Same(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Common/VFX/TeleportOutBoom.prefab").WaitForCompletion(), BiomassConstructorPlugin.SpawnVfxPrefab);
            Assert.Same(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Common/VFX/HealEffect.prefab").WaitForCompletion(), BiomassConstructorPlugin.HealVfxPrefab);
            Assert.Same(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Engi/EngiBubbleShield.prefab").WaitForCompletion(), BiomassConstructorPlugin.BubbleShieldPrefab);
            Assert.Same(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Mushroom/MushroomWard.prefab").WaitForCompletion(), BiomassConstructorPlugin.MushroomWardPrefab);
            Assert.Same(Addressables.LoadAssetAsync<Material>("RoR2/Base/Common/VFX/matBlueprintsOk.mat").WaitForCompletion(), BiomassConstructorPlugin.HologramBlueprintMaterial);
            Assert.NotNull(BiomassConstructorPlugin.SpawnVfxPrefab);
            Assert.NotNull(BiomassConstructorPlugin.HologramBlueprintMaterial);

            Texture2D icon = BiomassConstructorPlugin.CustomPylonIconTex;
            Assert.Equal(128, icon.width);
            Assert.Equal(128, icon.height);
            // The skill's icon must be the same sprite object built from the texture, not just an
            // equal one.
            Assert.Same(BiomassConstructorPlugin.CustomPylonIconSprite, BiomassConstructorPlugin.PylonSkillDef.icon);

            // The 4-pixel ring on every edge.
            var ring = new Color(0.32f, 0.92f, 0.72f, 1f);
            // Points (3,64) and (124,64) are the innermost ring columns on each side (124 is 127
            // minus 3), so the ring covers pixels 0 to 3 and 124 to 127. The other points sit on
            // the corners and on the top and bottom rows.
            foreach (var (x, y) in new[] { (0, 0), (3, 64), (124, 64), (64, 0), (64, 127), (127, 127) })
            {
                Assert.True(icon.GetPixel(x, y) == ring, $"ring at {x},{y}");
            }
            // Outside the head mask: background; inside it: the source icon's pixel at the remapped spot.
            Assert.True(icon.GetPixel(5, 5) == new Color(0.10f, 0.12f, 0.15f, 1f));
            Sprite source = Addressables.LoadAssetAsync<SkillDef>("RoR2/Base/Engi/EngiBodyPlaceTurret.asset").WaitForCompletion().icon;
            Rect r = source.textureRect;
            foreach (var (x, y) in new[] { (64, 64), (40, 80), (90, 50) })
            {
                // The test applies the same remap the icon must use. For (64,64), u is about
                // 0.504, which gives t of (0.504 - 0.08) / 0.84, about 0.505, and subU = 0.10 +
                // 0.80 * 0.505, about 0.504. v gives t of about 0.463 and subV = 0.48 + 0.45 *
                // 0.463, about 0.688. Mathf.Lerp clamps t, so pixels past the mapped range read
                // the edge of the sub-rectangle.
                float u = x / 127f, v = y / 127f;
                float subU = Mathf.Lerp(0.10f, 0.90f, (u - 0.08f) / 0.84f);
                float subV = Mathf.Lerp(0.48f, 0.93f, (v - 0.18f) / 0.70f);
                // Rounding can land one past the last texel, so the index is clamped into the
                // texture.
                int sx = Mathf.Clamp(Mathf.RoundToInt(r.x + subU * r.width), 0, source.texture.width - 1);
                int sy = Mathf.Clamp(Mathf.RoundToInt(r.y + subV * r.height), 0, source.texture.height - 1);
                Assert.True(icon.GetPixel(x, y) == source.texture.GetPixel(sx, sy), $"head pixel at {x},{y}");
            }
        }
    }
}
