// J1: the main plug-in's load: config, pylon skill def, Engineer variant, tokens on a language change.
using System.IO;
using System.Linq;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

namespace BiomassConstructor.Tests
{
    public class J01_Load
    {
        [Fact]
        public void ConfigSkillVariantAndTokens()
        {
            Game.Start();

            // Four entries in the file; the value edited in the file is used, the others are defaults.
            string cfg = File.ReadAllText(Game.ConfigFile(Game.PluginCfg));
            foreach (string key in new[] { "BaseCloneCapacity", "BiomassGainMultiplier", "BaseCloneInterval", "EnableLiveItemSync" })
            {
                Assert.Contains(key + " = ", cfg);
            }
            Assert.Equal(2f, BiomassConstructorPlugin.CfgBiomassGainMultiplier.Value);
            Assert.Equal(2, BiomassConstructorPlugin.CfgBaseCloneCapacity.Value);
            Assert.Equal(9.5f, BiomassConstructorPlugin.CfgBaseCloneInterval.Value);
            Assert.True(BiomassConstructorPlugin.CfgEnableLiveItemSync.Value);

            // The skill def, registered in the catalog.
            SkillDef pylon = BiomassConstructorPlugin.PylonSkillDef;
            Assert.Equal("ConstructorPylon", pylon.skillName);
            Assert.Equal(1, pylon.baseMaxStock);
            Assert.Equal(16f, pylon.baseRechargeInterval);
            Assert.Same(pylon, SkillCatalog.GetSkillDef(SkillCatalog.FindSkillIndex("ConstructorPylon")));

            // Appended once, last, to the Engineer's special family.
            GameObject engi = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Engi/EngiBody.prefab").WaitForCompletion();
            SkillFamily.Variant[] variants = engi.GetComponent<SkillLocator>().special.skillFamily.variants;
            Assert.Single(variants, v => v.skillDef == pylon);
            Assert.Same(pylon, variants.Last().skillDef);

            // Tokens are set on whichever language becomes current.
            Language.HostSetCurrentLanguage("de");
            Assert.Equal("Constructor Pylon", Language.GetString("GARTERIX_PYLON_NAME"));
            Assert.StartsWith("Deploy a", Language.GetString("GARTERIX_PYLON_DESC"));
            Language.HostSetCurrentLanguage("en");
            Assert.Equal("Constructor Pylon", Language.currentLanguage.GetLocalizedStringByToken("GARTERIX_PYLON_NAME"));
        }
    }
}
