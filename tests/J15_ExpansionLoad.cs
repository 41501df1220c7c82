// J15: the expansion plug-in's load: config, mod icon from icon.png, the options menu content.
using System.IO;
using BepInEx.Bootstrap;
using RiskOfOptions;
using RiskOfOptions.Options;
using UnityEngine;
using Xunit;

namespace BiomassConstructor.Tests
{
    public class J15_ExpansionLoad
    {
        [Fact]
        public void ConfigIconAndOptions()
        {
            Game.Start();
            Assert.True(Chainloader.PluginInfos.ContainsKey("com.garterix.biomassconstructor.expansion"));

            string cfg = File.ReadAllText(Game.ConfigFile(Game.ExpansionCfg));
            foreach (string key in new[] { "EnableChamberVFX", "BaseScanDuration", "CleanOrphanedTurrets", "EnableTelemetryBroadcasts" })
            {
                Assert.Contains(key + " = ", cfg);
            }
            Assert.Equal(2f, BiomassExpansionBootstrap.CfgBaseScanDuration.Value);

            // icon.png beside the DLL (64x64) is the mod icon, handed to the options menu.
            Sprite icon = BiomassExpansionBootstrap.ModIconSprite;
            Assert.Equal(64, icon.texture.width);
            Assert.Equal(64, icon.texture.height);
            Assert.Same(icon, ModSettingsManager.ModIcon);
            Assert.StartsWith("Automated Biomass Pylon network", ModSettingsManager.ModDescription);

            // Checkbox, slider 1.0-3.5 step 0.25, checkbox, checkbox, in registration order.
            var options = ModSettingsManager.Options;
            Assert.Equal(4, options.Count);
            Assert.Same(BiomassExpansionBootstrap.CfgEnableCyberChamberVfx, Assert.IsType<CheckBoxOption>(options[0]).Entry);
            var slider = Assert.IsType<StepSliderOption>(options[1]);
            Assert.Same(BiomassExpansionBootstrap.CfgBaseScanDuration, slider.Entry);
            Assert.Equal((1.0f, 3.5f, 0.25f), (slider.Config.min, slider.Config.max, slider.Config.increment));
            Assert.Same(BiomassExpansionBootstrap.CfgCleanOrphanedTurrets, Assert.IsType<CheckBoxOption>(options[2]).Entry);
            Assert.Same(BiomassExpansionBootstrap.CfgEnableTelemetryBroadcasts, Assert.IsType<CheckBoxOption>(options[3]).Entry);

            // Init merged the extra ignored clone keywords into the controller's list, once.
            var keywords = (string[])typeof(ConstructorPylonController).GetField("IgnoredCloneKeywords", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            Assert.Contains("Mimic", keywords);
            Assert.Single(keywords, k => k == "Shrine");
        }
    }
}
