// Stand-in for the options-menu plug-in (RiskOfOptions): the plug-in and the settings manager the compat code reflects on. Written from the plug-ins' calls; not the plug-in's code.
using System.Collections.Generic;
using BepInEx;
using RiskOfOptions.Options;
using UnityEngine;

namespace RiskOfOptions
{
    [BepInPlugin("com.rune580.riskofoptions", "RiskOfOptions", "2.8.0")]
    public class RiskOfOptionsPlugin : BaseUnityPlugin
    {
    }

    /// <summary>
    /// Keeps what mods hand to the menu so its content can be read: the options in the order they
    /// were added, the mod icon and the mod description.
    /// </summary>
    public static class ModSettingsManager
    {
        public static readonly List<BaseOption> Options = new List<BaseOption>();

        public static Sprite ModIcon { get; private set; }

        public static string ModDescription { get; private set; }

        public static void SetModIcon(Sprite icon)
        {
            ModIcon = icon;
        }

        public static void SetModDescription(string description)
        {
            ModDescription = description;
        }

        public static void AddOption(BaseOption option)
        {
            Options.Add(option);
        }
    }
}
