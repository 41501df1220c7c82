/*
 * Registers a plugin that loads after the core Biomass Constructor plugin and, if it is installed,
 * after Risk of Options. Awake binds four config entries, tries to turn an icon.png next to the
 * DLL into a sprite, registers the entries with Risk of Options, hooks game load and then starts
 * BiomassExpansionManager. RiskOfOptionsCompat reaches Risk of Options only through reflection by
 * type name, so this code builds and runs without that library. Each of its methods returns early
 * when the plugin is absent, and swallows lookup or invoke failures. If no icon file was loaded,
 * the onLoad hook picks a skill icon later and pushes it to the menu.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using RoR2.ExpansionManagement;
using RoR2.Skills;
using EntityStates;
using System.IO;
using System.Reflection;

namespace BiomassConstructor
{
    /// <summary>
    /// The hard dependency makes the chainloader load the core plugin first and skip this one
    /// without it; the soft dependency only orders loading when Risk of Options is present.
    /// </summary>
    [BepInPlugin("com.garterix.biomassconstructor.expansion", "BiomassConstructorExpansion", "3.9.3")]
    [BepInDependency("com.garterix.biomassconstructor", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.SoftDependency)]
    public class BiomassExpansionBootstrap : BaseUnityPlugin
    {
        /// <summary>
        /// Static and unset until Awake runs, so reads before Awake see null.
        /// </summary>
        public static ConfigEntry<bool> CfgEnableCyberChamberVfx;
        public static ConfigEntry<float> CfgBaseScanDuration;
        public static ConfigEntry<bool> CfgCleanOrphanedTurrets;
        public static ConfigEntry<bool> CfgEnableTelemetryBroadcasts;
        /// <summary>
        /// Filled from icon.png in Awake, or from a skill icon on game load; stays null if both
        /// fail.
        /// </summary>
        public static Sprite ModIconSprite;

        /// <summary>
        /// Entries are bound before the Risk of Options calls because AddCheckbox and AddSlider
        /// return early on a null entry, and the icon is loaded first so Init can pass it along.
        /// </summary>
        private void Awake()
        {
            // BCE Konsol Ayarlari
            CfgEnableCyberChamberVfx = Config.Bind("Visuals", "EnableChamberVFX", true, "Canavar dogarken taretin onunde olusan siber tarama kafesini ve lazer halkasini acar/kapatir.");
            // Bind sets no acceptable range, so the 1.0 to 3.5 limit is enforced only by the menu
            // slider, not by the config file.
            CfgBaseScanDuration = Config.Bind("Timing", "BaseScanDuration", 2.0f, "Klonlarin taranma ve materyalize olma taban suresi (1.0 ile 3.5 saniye arasi).");
            CfgCleanOrphanedTurrets = Config.Bind("Gameplay", "CleanOrphanedTurrets", true, "Klonlanan Engineer oldugunde sahada sahipsiz kalan Gauss taretlerin otomatik temizlenmesini saglar.");
            CfgEnableTelemetryBroadcasts = Config.Bind("Chat", "EnableTelemetryBroadcasts", true, "Data Center ve Signal Tower gorev ilerlemelerinin sohbet ekraninda gorunmesini saglar.");

            // Yerel icon.png dosyasini DLL konumundan guvenli bicimde oku
            LoadLocalIconFile();

            // Risk of Options Kodsuz Menu Entegrasyonu
            RiskOfOptionsCompat.Init(ModIconSprite, "Automated Biomass Pylon network with fauna cloning, telemetric towers, and AI singularity.");
            RiskOfOptionsCompat.AddCheckbox(CfgEnableCyberChamberVfx);
            // From 1.0 to 3.5 in steps of 0.25 the slider offers 11 positions, since (3.5 - 1.0) /
            // 0.25 = 10 steps.
            RiskOfOptionsCompat.AddSlider(CfgBaseScanDuration, 1.0f, 3.5f, 0.25f);
            RiskOfOptionsCompat.AddCheckbox(CfgCleanOrphanedTurrets);
            RiskOfOptionsCompat.AddCheckbox(CfgEnableTelemetryBroadcasts);

            // Deferred to onLoad because SkillCatalog lookups need the catalogs, which are filled
            // after Awake.
            RoR2Application.onLoad += OnGameLoadedSyncTurretIcon;

            BiomassExpansionManager.Init();
        }

        /// <summary>
        /// Info.Location is the plugin DLL path, so the icon is read from the same folder; a
        /// missing file or any exception leaves ModIconSprite null without stopping Awake.
        /// </summary>
        private void LoadLocalIconFile()
        {
            try
            {
                string dllDir = System.IO.Path.GetDirectoryName(Info.Location);
                string iconPath = System.IO.Path.Combine(dllDir, "icon.png");
                if (System.IO.File.Exists(iconPath))
                {
                    byte[] fileData = System.IO.File.ReadAllBytes(iconPath);
                    // The 256x256 size is only a start value; LoadImage resizes the texture to the
                    // image, so the Rect below reads tex.width and tex.height after loading.
                    Texture2D tex = new Texture2D(256, 256, TextureFormat.RGBA32, false);
                    if (LoadImageViaReflection(tex, fileData))
                    {
                        ModIconSprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Looks for ImageConversion first in its own module assembly, then in the UnityEngine
        /// assembly; returns false when neither type, the LoadImage overload or the call succeeds,
        /// otherwise LoadImage's own result.
        /// </summary>
        private static bool LoadImageViaReflection(Texture2D tex, byte[] data)
        {
            try
            {
                Type imageConversionType = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
                           ?? Type.GetType("UnityEngine.ImageConversion, UnityEngine");
                if (imageConversionType != null)
                {
                    MethodInfo loadImageMethod = imageConversionType.GetMethod("LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]) });
                    if (loadImageMethod != null)
                    {
                        // Static method, so the target is null; tex is filled in place.
                        return (bool)loadImageMethod.Invoke(null, new object[] { tex, data });
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Runs only when the file icon failed: tries the ConstructorPylon skill icon, then the
        /// vanilla turret skill icon, checking each for null.
        /// </summary>
        private void OnGameLoadedSyncTurretIcon()
        {
            if (ModIconSprite == null)
            {
                try
                {
                    var pylonDef = SkillCatalog.GetSkillDef(SkillCatalog.FindSkillIndex("ConstructorPylon"));
                    if (pylonDef != null && pylonDef.icon != null)
                    {
                        ModIconSprite = pylonDef.icon;
                    }
                    else if (BiomassExpansionManager.VanillaTurretSkillDef != null && BiomassExpansionManager.VanillaTurretSkillDef.icon != null)
                    {
                        ModIconSprite = BiomassExpansionManager.VanillaTurretSkillDef.icon;
                    }

                    if (ModIconSprite != null)
                    {
                        // Init ran in Awake with no sprite, so the icon is pushed to the menu here
                        // instead.
                        RiskOfOptionsCompat.SetModIcon(ModIconSprite);
                    }
                }
                catch { }
            }
        }
    }

    /// <summary>
    /// Risk of Options (RoO) entegrasyon noktasi. RoO bulunmadiginda tum metotlar
    /// reflection uzerinden no-op olarak gecirilerek sağlıklı calisir.
    /// </summary>
    public static class RiskOfOptionsCompat
    {
        /// <summary>
        /// Null means not checked yet; the result is cached after the first read.
        /// </summary>
        private static bool? s_isAvailable;

        public static bool IsAvailable
        {
            get
            {
                if (s_isAvailable == null)
                {
                    // The soft dependency makes Risk of Options load first when present, so its
                    // entry is already in PluginInfos when Awake asks.
                    s_isAvailable = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("com.rune580.riskofoptions");
                }
                return s_isAvailable.Value;
            }
        }

        public static void SetModIcon(Sprite icon)
        {
            if (!IsAvailable || icon == null) return;
            try
            {
                // Type.GetType with an assembly-qualified name gives null when the assembly is
                // missing, and the method then stops here.
                Type settingsManagerType = Type.GetType("RiskOfOptions.ModSettingsManager, RiskOfOptions");
                if (settingsManagerType == null) return;
                // Exact parameter types select the Sprite overload; a missing method makes the ?.
                // call a no-op.
                MethodInfo setModIconMethod = settingsManagerType.GetMethod("SetModIcon", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(Sprite) }, null);
                setModIconMethod?.Invoke(null, new object[] { icon });
            }
            catch
            {
                // RoO yoksa veya sürüm uyumsuzsa sessizce geç
            }
        }

        public static void Init(Sprite icon, string description)
        {
            if (!IsAvailable) return;
            try
            {
                Type settingsManagerType = Type.GetType("RiskOfOptions.ModSettingsManager, RiskOfOptions");
                if (settingsManagerType == null) return;

                if (icon != null)
                {
                    // SetModIcon repeats the availability check and type lookup on its own.
                    SetModIcon(icon);
                }
                if (!string.IsNullOrEmpty(description))
                {
                    MethodInfo setModDescriptionMethod = settingsManagerType.GetMethod("SetModDescription", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(string) }, null);
                    setModDescriptionMethod?.Invoke(null, new object[] { description });
                }
            }
            catch
            {
                // RoO yoksa veya sürüm uyumsuzsa sessizce geç
            }
        }

        /// <summary>
        /// Builds a CheckBoxOption around the entry and adds it through AddOption; any missing type
        /// makes it return without adding.
        /// </summary>
        public static void AddCheckbox(ConfigEntry<bool> config)
        {
            if (!IsAvailable || config == null) return;
            try
            {
                Type settingsManagerType = Type.GetType("RiskOfOptions.ModSettingsManager, RiskOfOptions");
                Type checkBoxType = Type.GetType("RiskOfOptions.Options.CheckBoxOption, RiskOfOptions");
                Type baseOptionType = Type.GetType("RiskOfOptions.Options.BaseOption, RiskOfOptions");
                if (settingsManagerType == null || checkBoxType == null || baseOptionType == null) return;

                object checkBox = Activator.CreateInstance(checkBoxType, new object[] { config });
                // AddOption is looked up by its BaseOption parameter so the concrete option type
                // still matches.
                MethodInfo addMethod = settingsManagerType.GetMethod("AddOption", BindingFlags.Public | BindingFlags.Static, null, new Type[] { baseOptionType }, null);
                addMethod?.Invoke(null, new object[] { checkBox });
            }
            catch
            {
                // RoO yoksa veya sürüm uyumsuzsa sessizce geç
            }
        }

        /// <summary>
        /// Builds a StepSliderConfig, sets its bounds and increment, then wraps the entry in a
        /// StepSliderOption and adds it.
        /// </summary>
        public static void AddSlider(ConfigEntry<float> config, float min, float max, float step)
        {
            if (!IsAvailable || config == null) return;
            try
            {
                Type settingsManagerType = Type.GetType("RiskOfOptions.ModSettingsManager, RiskOfOptions");
                Type sliderType = Type.GetType("RiskOfOptions.Options.StepSliderOption, RiskOfOptions");
                Type sliderConfigType = Type.GetType("RiskOfOptions.OptionConfigs.StepSliderConfig, RiskOfOptions");
                Type baseOptionType = Type.GetType("RiskOfOptions.Options.BaseOption, RiskOfOptions");
                if (settingsManagerType == null || sliderType == null || sliderConfigType == null || baseOptionType == null) return;

                object sliderConfig = Activator.CreateInstance(sliderConfigType);
                // If a name resolves to no public property, ?. skips that setting and the config
                // object's default stays.
                sliderConfigType.GetProperty("min")?.SetValue(sliderConfig, min);
                sliderConfigType.GetProperty("max")?.SetValue(sliderConfig, max);
                sliderConfigType.GetProperty("increment")?.SetValue(sliderConfig, step);

                // The constructor taking the entry and the slider config is picked from these two
                // arguments.
                object slider = Activator.CreateInstance(sliderType, new object[] { config, sliderConfig });
                MethodInfo addMethod = settingsManagerType.GetMethod("AddOption", BindingFlags.Public | BindingFlags.Static, null, new Type[] { baseOptionType }, null);
                addMethod?.Invoke(null, new object[] { slider });
            }
            catch
            {
                // RoO yoksa veya sürüm uyumsuzsa sessizce geç
            }
        }
    }
}
