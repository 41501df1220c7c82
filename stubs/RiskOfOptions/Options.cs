// Stand-in for the options-menu plug-in (RiskOfOptions): option kinds and their configs. Written from the plug-ins' calls; not the plug-in's code.
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        /// <summary>The config entry the option shows and edits.</summary>
        public abstract ConfigEntryBase Entry { get; }
    }

    public class CheckBoxOption : BaseOption
    {
        private readonly ConfigEntry<bool> configEntry;

        public CheckBoxOption(ConfigEntry<bool> configEntry)
        {
            this.configEntry = configEntry;
        }

        public override ConfigEntryBase Entry => configEntry;
    }

    public class StepSliderOption : BaseOption
    {
        private readonly ConfigEntry<float> configEntry;

        public StepSliderOption(ConfigEntry<float> configEntry, StepSliderConfig config)
        {
            this.configEntry = configEntry;
            Config = config;
        }

        public override ConfigEntryBase Entry => configEntry;

        public StepSliderConfig Config { get; }
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public class StepSliderConfig
    {
        public float min { get; set; } = 0f;

        public float max { get; set; } = 100f;

        public float increment { get; set; } = 1f;
    }
}
