/*
 * Adds a special skill variant to the Engineer and manages the summons that the rest of the mod
 * spawns. `Awake` binds the config, sets up the language hook, creates the skill and appends it to
 * the Engineer's special family, then installs two hooks. Assets and the skill icon are built
 * later, once the game has finished loading. Run, stage, teleporter and scene-exit events call
 * static cleanup methods on `ConstructorPylonController`. `BiomassSummonMarker` sits on each
 * summoned master and removes the master and its body on the server when a death, a stage change,
 * an expired lifetime or a dead linked pylon calls for it.
 */
using System;
using System.Linq;
using System.Security;
using System.Security.Permissions;
using BepInEx;
using BepInEx.Configuration;
using EntityStates;
using RoR2;
using RoR2.UI;
using RoR2.Navigation;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using R2API;
using MonoMod.RuntimeDetour;
using RoR2.Skills;
using Object = UnityEngine.Object;

#pragma warning disable CS0618
#pragma warning disable BepInEx002

namespace BiomassConstructor
{
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    public class BiomassConstructorPlugin : BaseUnityPlugin
    {
        public const string ModGUID = "com.garterix.biomassconstructor";
        public const string ModName = "BiomassConstructor";
        public const string ModVersion = "3.5.1";

        /// <summary>
        /// Created once in `CreatePylonSkill`. The stat hook compares against it by reference to
        /// find bodies using this skill, and the icon builder assigns its icon after load.
        /// </summary>
        public static SkillDef PylonSkillDef;
        public static GameObject SpawnVfxPrefab;
        public static GameObject HealVfxPrefab;
        public static GameObject BubbleShieldPrefab;
        public static GameObject MushroomWardPrefab;
        public static Material HologramBlueprintMaterial;

        /// <summary>
        /// Built by `BuildTurretHeadOnlyIconFromVanilla` as a 128×128 texture. The sprite wraps the
        /// whole texture, with its pivot at the centre.
        /// </summary>
        public static Texture2D CustomPylonIconTex;
        public static Sprite CustomPylonIconSprite;

        /// <summary>
        /// Bound in `InitConfig` before anything else runs in `Awake`, so they are non-null for any
        /// code that reads them after plugin start.
        /// </summary>
        public static ConfigEntry<int> CfgBaseCloneCapacity;
        public static ConfigEntry<float> CfgBiomassGainMultiplier;
        public static ConfigEntry<float> CfgBaseCloneInterval;
        public static ConfigEntry<bool> CfgEnableLiveItemSync;

        private void Awake()
        {
            Logger.LogInfo($"{ModName} v{ModVersion} initializing...");
            InitConfig();
            // Order matters: `CreatePylonSkill` must run before `AddSkillToEngineerImmediate`,
            // which inserts `PylonSkillDef` and checks for duplicates by comparing against it. Run
            // in the other order, a null skill would be appended.
            RegisterLanguageTokens();
            CreatePylonSkill();
            AddSkillToEngineerImmediate();
            RegisterSafeMMHooks();

            // Asset loading and icon building wait for `RoR2Application.onLoad`. By then
            // `PylonSkillDef` already exists, so the new icon can be assigned to it directly.
            RoR2Application.onLoad += () =>
            {
                LoadAddressableAssets();
                BuildTurretHeadOnlyIconFromVanilla();
            };

            // Saved progress is reset at run start. Mod summons are purged both when a stage
            // starts and when a scene exit begins, so leftovers are removed on either side of the
            // transition.
            Run.onRunStartGlobal += (_) => { ConstructorPylonController.ResetSavedProgress(); };
            Stage.onStageStartGlobal += (_) => { ConstructorPylonController.PurgeAllModSummonsGlobal(); };
            TeleporterInteraction.onTeleporterFinishGlobal += (_) => { ConstructorPylonController.StripStageSpawnerItemsFromAllSummons(); };
            SceneExitController.onBeginExit += (_) => { ConstructorPylonController.PurgeAllModSummonsGlobal(); };

            Logger.LogInfo($"{ModName} v{ModVersion} loaded successfully!");
        }

        private void InitConfig()
        {
            CfgBaseCloneCapacity = Config.Bind("Balance", "BaseCloneCapacity", 2, "Base clone capacity at Level 1 (+1 capacity every 6 Pylon levels).");
            CfgBiomassGainMultiplier = Config.Bind("Balance", "BiomassGainMultiplier", 1.0f, "Biomass gained per kill multiplier.");
            CfgBaseCloneInterval = Config.Bind("Balance", "BaseCloneInterval", 9.5f, "Base clone fabrication interval in seconds at Level 1.");
            CfgEnableLiveItemSync = Config.Bind("Features", "EnableLiveItemSync", true, "Immediately syncs newly acquired player items to active Pylon, clones, and summoned Survivor.");
        }

        /// <summary>
        /// All five Addressables loads share one try block. If one throws, the ones after it stay
        /// null and fall through to the legacy-path loads below. `MushroomWardPrefab` has no legacy
        /// fallback and can remain null.
        /// </summary>
        private void LoadAddressableAssets()
        {
            try
            {
                SpawnVfxPrefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Common/VFX/TeleportOutBoom.prefab").WaitForCompletion();
                HealVfxPrefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Common/VFX/HealEffect.prefab").WaitForCompletion();
                BubbleShieldPrefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Engi/EngiBubbleShield.prefab").WaitForCompletion();
                MushroomWardPrefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Mushroom/MushroomWard.prefab").WaitForCompletion();
                HologramBlueprintMaterial = Addressables.LoadAssetAsync<Material>("RoR2/Base/Common/VFX/matBlueprintsOk.mat").WaitForCompletion();
            }
            catch (Exception e) { Logger.LogWarning("Addressables fallback triggered: " + e.Message); }

            if (SpawnVfxPrefab == null) SpawnVfxPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/TeleportOutBoom");
            if (HealVfxPrefab == null) HealVfxPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/HealEffect");
            if (BubbleShieldPrefab == null) BubbleShieldPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/EngiBubbleShield");
            if (HologramBlueprintMaterial == null) HologramBlueprintMaterial = LegacyResourcesAPI.Load<Material>("Materials/matBlueprintsOk");
        }

        private void RegisterSafeMMHooks()
        {
            // Runs after vanilla stat recalculation, so it overrides any extra stock that items
            // grant to this special. For example, a body that reaches `maxStock` 2 with stock 2
            // gets its bonus stock reset to 0 and its stock clamped to 1. This keeps the skill at
            // one charge.
            On.RoR2.CharacterBody.RecalculateStats += (orig, self) =>
            {
                orig(self);
                if (self != null && self.skillLocator != null && self.skillLocator.special != null)
                {
                    GenericSkill specialSkill = self.skillLocator.special;
                    if (specialSkill.skillDef == PylonSkillDef)
                    {
                        if (specialSkill.maxStock > 1)
                        {
                            specialSkill.SetBonusStockFromBody(0);
                        }
                        if (specialSkill.stock > 1)
                        {
                            specialSkill.stock = 1;
                        }
                    }
                }
            };

            // For clone, guard-turret and survivor-ally markers, owner and team are cleared before
            // the vanilla death handling runs, so that handling sees an ownerless master on
            // `TeamIndex.None`. The `pendingSafeDestroy` flag then makes the marker's
            // `FixedUpdate` purge the master 0.25 s later.
            On.RoR2.CharacterMaster.OnBodyDeath += (orig, self, body) =>
            {
                BiomassSummonMarker marker = self != null ? self.GetComponent<BiomassSummonMarker>() : null;
                if (marker != null)
                {
                    if (marker.isCloneUnit || marker.isGuardTurret || marker.isSurvivorAlly)
                    {
                        if (self.minionOwnership != null) self.minionOwnership.SetOwner(null);
                        self.teamIndex = TeamIndex.None;
                        marker.pendingSafeDestroy = true;
                    }
                }
                orig(self, body);
            };
        }

        /// <summary>
        /// Casts straight down from 3 units above the target for up to 18 units, so it can find
        /// ground from 3 above to 15 below. A hit is used only if it lies within 8 units vertically
        /// of the target; otherwise the target is returned unchanged. Either way, `verticalOffset`
        /// is added. Example with target y=10: a hit at y=4 (difference 6) gives 4.05, while a hit
        /// at y=0 (difference 10) falls back to 10.05.
        /// </summary>
        public static Vector3 SnapPositionToGround(Vector3 targetPos, float verticalOffset = 0.05f)
        {
            Ray groundRay = new Ray(targetPos + Vector3.up * 3.0f, Vector3.down);
            float maxCheckDist = 18.0f;
            RaycastHit groundHit;

            if (Physics.Raycast(groundRay, out groundHit, maxCheckDist, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                if (Mathf.Abs(groundHit.point.y - targetPos.y) <= 8.0f)
                {
                    return groundHit.point + Vector3.up * verticalOffset;
                }
            }
            return targetPos + Vector3.up * verticalOffset;
        }

        /// <summary>
        /// First looks through the owner skin's minion replacements for a body prefab whose name
        /// contains "EngiTurret", and returns that replacement skin's index in the turret's skin
        /// array. Failing that, it reuses the owner's own skin index if the turret has that many
        /// skins, and otherwise returns 0. Example: owner skin 2 with no replacement and a turret
        /// with 2 skins gives 0.
        /// </summary>
        public static uint ResolveTurretSkinIndexFromOwner(CharacterBody ownerBody)
        {
            if (ownerBody == null) return 0;

            uint ownerSkinIndex = ownerBody.skinIndex;
            GameObject turretBodyPrefab = BodyCatalog.FindBodyPrefab("EngiTurretBody");
            if (turretBodyPrefab == null) return 0;

            ModelLocator turretModelLocator = turretBodyPrefab.GetComponent<ModelLocator>();
            // Prefers the controller on the locator's model transform and searches the prefab's
            // children only when no model transform is set.
            ModelSkinController turretSkinController = (turretModelLocator != null && turretModelLocator.modelTransform != null) ? turretModelLocator.modelTransform.GetComponent<ModelSkinController>() : turretBodyPrefab.GetComponentInChildren<ModelSkinController>();

            if (turretSkinController == null || turretSkinController.skins == null || turretSkinController.skins.Length == 0) return 0;

            SkinDef ownerBodySkinDef = SkinCatalog.GetBodySkinDef(ownerBody.bodyIndex, (int)ownerSkinIndex);
            if (ownerBodySkinDef != null && ownerBodySkinDef.minionSkinReplacements != null)
            {
                for (int i = 0; i < ownerBodySkinDef.minionSkinReplacements.Length; i++)
                {
                    SkinDef.MinionSkinReplacement replacement = ownerBodySkinDef.minionSkinReplacements[i];
                    if (replacement.minionBodyPrefab != null && replacement.minionSkin != null &&
                        replacement.minionBodyPrefab.name.IndexOf("EngiTurret", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        for (int j = 0; j < turretSkinController.skins.Length; j++)
                        {
                            if (turretSkinController.skins[j] == replacement.minionSkin) return (uint)j;
                        }
                    }
                }
            }
            if (ownerSkinIndex < turretSkinController.skins.Length) return ownerSkinIndex;
            return 0;
        }

        /// <summary>
        /// Composes the pylon icon from the vanilla turret skill icon: a 4-pixel border, a dark
        /// background, and an elliptical crop of the upper part of the source icon. If no vanilla
        /// icon is found, only the border and background are drawn.
        /// </summary>
        private void BuildTurretHeadOnlyIconFromVanilla()
        {
            int size = 128;
            CustomPylonIconTex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            CustomPylonIconTex.filterMode = FilterMode.Bilinear;

            SkillDef vanillaTurretSkillDef = null;
            try { vanillaTurretSkillDef = Addressables.LoadAssetAsync<SkillDef>("RoR2/Base/Engi/EngiBodyPlaceTurret.asset").WaitForCompletion(); } catch { }
            if (vanillaTurretSkillDef == null) vanillaTurretSkillDef = LegacyResourcesAPI.Load<SkillDef>("SkillDefs/EngiBody/EngiBodyPlaceTurret");

            Texture2D sourceTex = null;
            Rect sourceRect = new Rect(0, 0, size, size);

            if (vanillaTurretSkillDef != null && vanillaTurretSkillDef.icon != null && vanillaTurretSkillDef.icon.texture != null)
            {
                Sprite sprite = vanillaTurretSkillDef.icon;
                Texture spriteTexture = sprite.texture;
                // The sprite texture is blitted into a temporary render texture and read back with
                // `ReadPixels`, giving a CPU-readable copy for `GetPixel`. The previously active
                // render texture is restored and the temporary one released, so global render
                // state is left as it was.
                RenderTexture readableRT = RenderTexture.GetTemporary(spriteTexture.width, spriteTexture.height, 0, RenderTextureFormat.Default, RenderTextureReadWrite.Linear);
                Graphics.Blit(spriteTexture, readableRT);
                RenderTexture previousRT = RenderTexture.active;
                RenderTexture.active = readableRT;

                sourceTex = new Texture2D(spriteTexture.width, spriteTexture.height, TextureFormat.RGBA32, false);
                sourceTex.ReadPixels(new Rect(0, 0, spriteTexture.width, spriteTexture.height), 0, 0);
                sourceTex.Apply();

                RenderTexture.active = previousRT;
                RenderTexture.ReleaseTemporary(readableRT);
                // The sprite may occupy only part of an atlas, so sampling is offset and scaled by
                // its `textureRect` rather than by the full texture.
                sourceRect = sprite.textureRect;
            }

            Color bgColor = new Color(0.10f, 0.12f, 0.15f, 1.0f);
            Color neonOuterRing = new Color(0.32f, 0.92f, 0.72f, 1.0f);

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Pixels within 4 of any edge form the border and skip sampling; for size 128,
                    // that is x or y below 4 or at least 124.
                    if (x < 4 || x >= size - 4 || y < 4 || y >= size - 4)
                    {
                        CustomPylonIconTex.SetPixel(x, y, neonOuterRing);
                        continue;
                    }

                    Color targetColor = bgColor;

                    if (sourceTex != null)
                    {
                        float u = (float)x / (size - 1);
                        float v = (float)y / (size - 1);

                        float insetStart = 0.08f;
                        float insetEnd = 0.92f;
                        float yInsetStart = 0.18f;
                        float yInsetEnd = 0.88f;

                        // Only pixels whose normalized u lies in 0.08–0.92 and v in 0.18–0.88 can
                        // show the source. That window maps onto source u 0.10–0.90 and v
                        // 0.48–0.93, the upper part of the source since Unity textures start at
                        // the bottom.
                        if (u >= insetStart && u <= insetEnd && v >= yInsetStart && v <= yInsetEnd)
                        {
                            float subU = Mathf.Lerp(0.10f, 0.90f, (u - insetStart) / (insetEnd - insetStart));
                            float subV = Mathf.Lerp(0.48f, 0.93f, (v - yInsetStart) / (yInsetEnd - yInsetStart));

                            float centerX = (u - 0.5f) * 2.0f;
                            float centerY = (v - 0.5f) * 2.0f;

                            bool isBelowNeck = v < 0.32f;
                            bool isOutsideNeck = Mathf.Abs(centerX) > 0.4f;

                            // The pixel is sampled if it passes the ellipse test 0.65·cx² +
                            // 0.85·cy² ≤ 1.05 and is not both below v 0.32 and beyond |cx| 0.4.
                            // Example for pixel (64,64): u and v are about 0.504, so subU is about
                            // 0.504, subV about 0.688, cx and cy about 0.008, and the pixel
                            // samples the source. Pixel (10,30) has u about 0.079, below 0.08, so
                            // it stays background.
                            float sphereRadiusCheck = (centerX * centerX) * 0.65f + (centerY * centerY) * 0.85f;

                            if (!(isBelowNeck && isOutsideNeck) && sphereRadiusCheck <= 1.05f)
                            {
                                int sampleX = Mathf.Clamp(Mathf.RoundToInt(sourceRect.x + subU * sourceRect.width), 0, sourceTex.width - 1);
                                int sampleY = Mathf.Clamp(Mathf.RoundToInt(sourceRect.y + subV * sourceRect.height), 0, sourceTex.height - 1);
                                targetColor = sourceTex.GetPixel(sampleX, sampleY);
                            }
                        }
                    }

                    CustomPylonIconTex.SetPixel(x, y, targetColor);
                }
            }

            // The temporary readable copy is only needed during sampling and is destroyed here.
            // The source sprite itself is not touched.
            if (sourceTex != null) UnityEngine.Object.Destroy(sourceTex);

            CustomPylonIconTex.Apply();
            CustomPylonIconSprite = Sprite.Create(CustomPylonIconTex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));

            if (PylonSkillDef != null) PylonSkillDef.icon = CustomPylonIconSprite;
        }

        private void RegisterLanguageTokens()
        {
            // The strings are written only when the current language changes, and are rewritten on
            // each change. The `?.` skips the writes while no language is set.
            Language.onCurrentLanguageChanged += () =>
            {
                Language.currentLanguage?.SetStringByToken("GARTERIX_PYLON_NAME", "Constructor Pylon");
                Language.currentLanguage?.SetStringByToken("GARTERIX_PYLON_DESC", "Deploy a <style=cIsUtility>Constructor Pylon</style> (Max 1) that inherits your items and fabricates enemy clones every <style=cIsUtility>9.5s</style> <style=cStack>(-0.16s per level, base 2 clones)</style>. Levels up to <style=cIsHealing>30</style> via kills, granting <style=cIsUtility>1 Evolution Point</style> every 5 levels.");
            };
        }

        /// <summary>
        /// The skill enters `PlaceConstructorPylonState` on the "Weapon" state machine and holds
        /// one stock with a 16 s recharge. Its cooldown begins when the state ends rather than on
        /// activation. Both the skill def and the state type are registered through R2API's
        /// `ContentAddition`.
        /// </summary>
        private void CreatePylonSkill()
        {
            PylonSkillDef = ScriptableObject.CreateInstance<SkillDef>();
            PylonSkillDef.skillName = "ConstructorPylon";
            PylonSkillDef.name = "ConstructorPylon";
            PylonSkillDef.skillNameToken = "GARTERIX_PYLON_NAME";
            PylonSkillDef.skillDescriptionToken = "GARTERIX_PYLON_DESC";
            PylonSkillDef.activationState = new SerializableEntityStateType(typeof(PlaceConstructorPylonState));
            PylonSkillDef.activationStateMachineName = "Weapon";
            PylonSkillDef.baseMaxStock = 1;
            PylonSkillDef.baseRechargeInterval = 16f;
            PylonSkillDef.beginSkillCooldownOnSkillEnd = true;
            PylonSkillDef.canceledFromSprinting = false;
            PylonSkillDef.cancelSprintingOnActivation = true;
            PylonSkillDef.fullRestockOnAssign = true;
            PylonSkillDef.interruptPriority = InterruptPriority.Skill;
            PylonSkillDef.isCombatSkill = false;
            PylonSkillDef.mustKeyPress = true;
            PylonSkillDef.rechargeStock = 1;
            PylonSkillDef.requiredStock = 1;
            PylonSkillDef.stockToConsume = 1;

            ContentAddition.AddSkillDef(PylonSkillDef);
            ContentAddition.AddEntityState<PlaceConstructorPylonState>(out _);
        }

        /// <summary>
        /// Loads the Engineer body prefab synchronously during `Awake` and edits its special skill
        /// family in place. If the prefab or family cannot be found, nothing is added.
        /// </summary>
        private void AddSkillToEngineerImmediate()
        {
            GameObject engiPrefab = null;
            try { engiPrefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Engi/EngiBody.prefab").WaitForCompletion(); } catch { }
            if (engiPrefab == null) engiPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/EngiBody");
            if (engiPrefab == null) return;

            SkillLocator skillLocator = engiPrefab.GetComponent<SkillLocator>();
            if (skillLocator?.special?.skillFamily != null)
            {
                SkillFamily skillFamily = skillLocator.special.skillFamily;
                // Returns early if the variant is already present, so calling this again does not
                // duplicate it.
                for (int i = 0; i < skillFamily.variants.Length; i++)
                {
                    if (skillFamily.variants[i].skillDef == PylonSkillDef) return;
                }

                // Grows the variants array by one and writes the new variant into the last slot.
                // No unlockable is attached, and the viewable node uses the skill's name token.
                Array.Resize(ref skillFamily.variants, skillFamily.variants.Length + 1);
                skillFamily.variants[skillFamily.variants.Length - 1] = new SkillFamily.Variant
                {
                    skillDef = PylonSkillDef,
                    unlockableDef = null,
                    viewableNode = new ViewablesCatalog.Node(PylonSkillDef.skillNameToken, false)
                };
            }
        }
    }

    /// <summary>
    /// Tags a summoned master with its role and handles its removal on the server. The flags are
    /// set by the spawning code, and `pendingSafeDestroy` is set by the death hook.
    /// </summary>
    public class BiomassSummonMarker : MonoBehaviour
    {
        public bool isMainPylon;
        public bool isGuardTurret;
        public bool isCloneUnit;
        public bool isSurvivorAlly;
        public bool pendingSafeDestroy;

        public float maxLifetime;
        /// <summary>
        /// A `maxLifetime` of 0 or less means the unit never expires; in that case this returns 0.
        /// Otherwise it counts down from `maxLifetime` using the same timer as the grace check and
        /// never goes below 0.
        /// </summary>
        public float RemainingLifetime => maxLifetime > 0 ? Mathf.Max(0f, maxLifetime - aliveGraceTimer) : 0f;

        public CharacterBody linkedPylonBody;

        /// <summary>
        /// The stage active when the marker starts. A later mismatch with `Stage.instance` means
        /// the unit outlived its stage.
        /// </summary>
        private Stage spawnedStageInstance;
        private float aliveGraceTimer;
        private float deathDestroyDelayTimer;
        private bool isPurged = false;

        private void Start()
        {
            spawnedStageInstance = Stage.instance;
        }

        private void FixedUpdate()
        {
            // Only runs on the server, and stops once a purge has begun. The checks run in
            // priority order: pending destroy, stage change, lifetime expiry, dead body, then dead
            // linked pylon. The first one that triggers purges and ends the tick.
            if (!NetworkServer.active || isPurged) return;

            aliveGraceTimer += Time.fixedDeltaTime;

            if (pendingSafeDestroy)
            {
                deathDestroyDelayTimer += Time.fixedDeltaTime;
                // Destruction is delayed by 0.25 s of fixed time after the death hook flags the
                // unit, so the vanilla death handling runs first.
                if (deathDestroyDelayTimer >= 0.25f)
                {
                    PurgeSelfFromServer();
                }
                return;
            }

            // Each reference must be non-null before comparing, so a null current or captured
            // stage never triggers a purge.
            if (RoR2.Stage.instance != null && spawnedStageInstance != null && RoR2.Stage.instance != spawnedStageInstance)
            {
                PurgeSelfFromServer();
                return;
            }

            // Example: with `maxLifetime` 30, once 30 s of fixed time have passed, a 2.5-scale
            // spawn effect plays at the body's core (if both body and prefab exist), then the unit
            // is purged.
            if (maxLifetime > 0 && aliveGraceTimer >= maxLifetime)
            {
                CharacterMaster master = GetComponent<CharacterMaster>();
                CharacterBody body = master != null ? master.GetBody() : null;
                if (body != null && BiomassConstructorPlugin.SpawnVfxPrefab != null)
                {
                    EffectManager.SpawnEffect(BiomassConstructorPlugin.SpawnVfxPrefab, new EffectData { origin = body.corePosition, scale = 2.5f }, true);
                }
                PurgeSelfFromServer();
                return;
            }

            if (isCloneUnit || isGuardTurret || isSurvivorAlly)
            {
                // For the first 0.5 s a missing or dead body does not purge, which gives the body
                // time to appear after the master is created. After that, any clone, guard turret
                // or ally without a living body is removed.
                if (aliveGraceTimer > 0.5f)
                {
                    CharacterMaster master = GetComponent<CharacterMaster>();
                    if (master != null)
                    {
                        CharacterBody body = master.GetBody();
                        if (body == null || body.healthComponent == null || !body.healthComponent.alive)
                        {
                            PurgeSelfFromServer();
                            return;
                        }
                    }
                }
            }

            if (isGuardTurret)
            {
                // A guard turret is removed as soon as its linked pylon is gone or dead, including
                // when the link was never set.
                if (linkedPylonBody == null || linkedPylonBody.healthComponent == null || !linkedPylonBody.healthComponent.alive)
                {
                    PurgeSelfFromServer();
                    return;
                }
            }
        }

        /// <summary>
        /// `isPurged` makes repeat calls no-ops. Forbidden items are stripped from the inventory,
        /// then owner and team are cleared. The body is destroyed before the master, through
        /// `NetworkServer.Destroy` when a server is active so clients drop them too, and through a
        /// local `Destroy` otherwise.
        /// </summary>
        public void PurgeSelfFromServer()
        {
            if (isPurged || this == null || gameObject == null) return;
            isPurged = true;

            CharacterMaster master = GetComponent<CharacterMaster>();

            if (master != null)
            {
                if (master.inventory != null)
                {
                    ConstructorPylonController.StripForbiddenItemsFromInventory(master.inventory);
                }

                if (master.minionOwnership != null) master.minionOwnership.SetOwner(null);
                master.teamIndex = TeamIndex.None;

                CharacterBody body = master.GetBody();
                if (body != null && body.gameObject != null)
                {
                    if (NetworkServer.active)
                    {
                        NetworkServer.Destroy(body.gameObject);
                    }
                    else
                    {
                        Destroy(body.gameObject);
                    }
                }
            }

            if (NetworkServer.active)
            {
                NetworkServer.Destroy(gameObject);
            }
            else
            {
                Destroy(gameObject);
            }
        }
    }
}
