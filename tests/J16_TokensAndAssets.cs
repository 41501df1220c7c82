// J16: the expansion's token overrides and the assets it loads on game load.
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

namespace BiomassConstructor.Tests
{
    public class J16_TokensAndAssets
    {
        [Fact]
        public void TokensAndAssets()
        {
            // Game.Start is where the expansion sets up its token overrides and asset caches, so
            // every check below relies on it running first.
            Game.Start();
            Language language = Language.currentLanguage;
            // The four expansion tokens must resolve to these exact English strings, so changing a
            // label in the override fails these asserts.
            Assert.Equal("Biomass Data Center", language.GetLocalizedStringByToken("BIOMASS_DATACENTER_NAME"));
            Assert.Equal("Download Biomass Telemetry", language.GetLocalizedStringByToken("BIOMASS_DATACENTER_CONTEXT"));
            Assert.Equal("Biomass Signal Tower", language.GetLocalizedStringByToken("BIOMASS_SIGNALTOWER_NAME"));
            Assert.Equal("Calibrate Signal Tower", language.GetLocalizedStringByToken("BIOMASS_SIGNALTOWER_CONTEXT"));
            // Other tokens pass through to the language's own table.
            language.SetStringByToken("J16_OTHER_TOKEN", "unchanged");
            // This shows the override answers only its own tokens and hands any other token back
            // to the language's table untouched.
            Assert.Equal("unchanged", language.GetLocalizedStringByToken("J16_OTHER_TOKEN"));

            Assert.NotNull(BiomassExpansionManager.VanillaTurretSkillDef);
            // Assert.Same, not Equal: the cached skill def must be the very object Addressables
            // returns for this path, so a separately built or copied def fails.
            Assert.Same(Addressables.LoadAssetAsync<SkillDef>("RoR2/Base/Engi/EngiBodyPlaceTurret.asset").WaitForCompletion(), BiomassExpansionManager.VanillaTurretSkillDef);
            SpawnCard radarCard = Addressables.LoadAssetAsync<SpawnCard>("RoR2/Base/RadarTower/iscRadarTower.asset").WaitForCompletion();
            Assert.NotNull(BiomassExpansionManager.CachedRadarTowerPrefab);
            // The cached prefab must be the radar tower spawn card's own prefab, reached through
            // the card rather than by a path of its own.
            Assert.Same(radarCard.prefab, BiomassExpansionManager.CachedRadarTowerPrefab);
            Assert.NotNull(BiomassExpansionManager.CachedSolidMetalMaterial);
            // The cached material must be the same object that loading the radar tower material
            // path returns.
            Assert.Same(Addressables.LoadAssetAsync<Material>("RoR2/Base/RadarTower/matRadarTower.mat").WaitForCompletion(), BiomassExpansionManager.CachedSolidMetalMaterial);
        }
    }
}
