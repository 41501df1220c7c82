/*
 * Adds a per-run objective layer around the constructor pylon. Init runs once, installs game hooks
 * and event handlers, and these share the public static state below. At each stage start the
 * server takes one of two routes. Normally it spawns a data center and signal towers and counts
 * player kills toward a quota that pays out evolution points, biomass and singularity progress.
 * When singularity is armed, or full late in a run, it instead starts a rebellion: shield nodes
 * and a rogue boss, all built from turret masters, must be destroyed. Beating the boss sets
 * IsAscendedPylon, which skips later quotas and feeds the clone capacity and interval helpers,
 * while the other hooks filter targeting and pickups and guard vanilla calls.
 */
using BepInEx;
using BepInEx.Configuration;
using R2API;
using RoR2;
using RoR2.Navigation;
using RoR2.Orbs;
using RoR2.Skills;
using RoR2.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using HG;
using UnityEngine.AddressableAssets;

namespace BiomassConstructor
{
    /// <summary>
    /// Every member is static, so state lasts for the whole process. OnRunStart and OnStageStart
    /// reset it, and OnRunDestroyGlobal clears the tracked lists.
    /// </summary>
    public static class BiomassExpansionManager
    {
        // State variables
        public static int AssimilatedDroneCount = 0;
        /// <summary>
        /// Grows by each evolution point beyond what the three paths can still absorb; see
        /// ConsumeExcessEvolutionPointsIfMaxed.
        /// </summary>
        public static int OverclockMasteryStacks = 0;
        /// <summary>
        /// Percent from 0 to 100. Each completed quota adds 15, capped at 100, and a rebellion
        /// victory sets it straight to 100.
        /// </summary>
        public static float SingularityProgress = 0f;
        /// <summary>
        /// When set, the next stage start that reaches the rebellion check consumes it and begins a
        /// rebellion, whatever the progress or stage count.
        /// </summary>
        public static bool SingularityOverclockArmed = false;
        /// <summary>
        /// True from a rebellion's stage start until the boss dies or the next stage starts. While
        /// it is set, kill quotas pause and rebel attackers deal reduced damage to players.
        /// </summary>
        public static bool RebellionActiveThisStage = false;
        /// <summary>
        /// Set by a rebellion victory and cleared only at run start. It suppresses stage objectives
        /// and adds clone capacity and interval bonuses.
        /// </summary>
        public static bool IsAscendedPylon = false;

        /// <summary>
        /// Weighted kill total for the current stage: 1 per normal kill, 3 per elite, 5 per
        /// non-elite champion.
        /// </summary>
        public static int StageKillProgress = 0;
        /// <summary>
        /// Overwritten at each qualifying stage start as 28 plus 6 per cleared stage, so this
        /// initial value only holds before the first such start.
        /// </summary>
        public static int StageKillQuota = 30;
        /// <summary>
        /// Once set, further kills add nothing until a later stage start resets it.
        /// </summary>
        public static bool StageQuotaCompleted = false;

        /// <summary>
        /// Identity key for the special-slot overrides. UnsetSkillOverride only removes what was
        /// set with the same object, so a single shared instance is kept.
        /// </summary>
        private static readonly object SkillOverrideSource = new object();

        /// <summary>
        /// Registered by the spawn helpers and cleared at run start, run end and each stage start;
        /// entries are not removed one by one here.
        /// </summary>
        public static readonly List<BiomassDataCenterController> ActiveDataCenters = new List<BiomassDataCenterController>();
        public static readonly List<BiomassSignalTowerController> ActiveSignalTowers = new List<BiomassSignalTowerController>();

        /// <summary>
        /// Shield node masters. A node's death removes it here and lowers the boss armor by 300.
        /// </summary>
        public static readonly List<CharacterMaster> ActiveRebellionNodes = new List<CharacterMaster>();
        /// <summary>
        /// Checked by the damage scaling and by body start, where a member's body gets a rogue
        /// materialization effect.
        /// </summary>
        public static readonly List<CharacterMaster> ActiveRogueMinions = new List<CharacterMaster>();
        public static CharacterMaster ActiveRogueBossMaster = null;

        /// <summary>
        /// These three are filled by LoadExpansionAssets, which runs on RoR2Application.onLoad or
        /// lazily from ApplyTr12OverrideToEngineer. Each may stay null if every fallback for it
        /// fails.
        /// </summary>
        public static SkillDef VanillaTurretSkillDef;
        public static GameObject CachedRadarTowerPrefab;
        public static Material CachedSolidMetalMaterial;

        /// <summary>
        /// Name fragments matched as substrings, ignoring case. They are merged into the pylon
        /// controller's own list and also drive the clone and targeting filters in this class.
        /// </summary>
        private static readonly string[] ExtraIgnoredCloneKeywords = new string[]
        {
            "Gong", "Ritual", "Mimic", "Hex", "Catastrophe", "LesserCatastrophe",
            "Chest", "Duplicator", "Shrine", "Barrel", "Altar", "Totem", "Terminal",
            "Scrapper", "Locker", "Newt", "Nemesis", "StormEvent", "VoidSeed"
        };

        /// <summary>
        /// Makes Init idempotent so no hook or event is subscribed twice.
        /// </summary>
        private static bool s_initialized = false;

        /// <summary>
        /// Only subscribes handlers; nothing else is loaded or spawned here. It must run before a
        /// run starts, because the run, stage and death handlers reset and drive all the state
        /// above.
        /// </summary>
        public static void Init()
        {
            if (s_initialized) return;
            s_initialized = true;

            // Only rewrites the pylon controller's static keyword array; done before any handler
            // is attached.
            InjectExtraIgnoredCloneKeywords();

            // Localization overrides for missing tokens
            On.RoR2.Language.GetLocalizedStringByToken += CustomGetLocalizedStringByToken;

            // Route interactions with data centers and signal towers
            On.RoR2.PurchaseInteraction.OnInteractionBegin += SafePurchaseInteractionOnInteractionBegin;

            // Load vanilla iscRadarTower and SkillDef in onLoad to prevent load-order nulls
            RoR2.RoR2Application.onLoad += LoadExpansionAssets;

            // Run start resets counters and lists; run destroy purges summons and clears lists.
            Run.onRunStartGlobal += OnRunStart;
            Run.onRunDestroyGlobal += OnRunDestroyGlobal;
            Stage.onStageStartGlobal += OnStageStart;
            GlobalEventManager.onCharacterDeathGlobal += OnCharacterDeathGlobal;

            // Watchdog hooked on CharacterBody.Start
            On.RoR2.CharacterBody.Start += OnCharacterBodyStart;

            // Crash guards and target filtering
            On.RoR2.HurtBox.AttackHitRejectsHurtbox += SafeAttackHitRejectsHurtbox;
            On.RoR2.TeamManager.GiveTeamExperience += SafeGiveTeamExperience;
            On.RoR2.Inventory.HandleInventoryChanged += SafeHandleInventoryChanged;
            On.RoR2.CharacterAI.BaseAI.FindEnemyHurtBox += SafeFindEnemyHurtBox;
            On.RoR2.CharacterAI.BaseAI.UpdateTargets += SafeUpdateTargets;
            On.RoR2.GenericPickupController.AttemptGrant += PreventClonePickupGrant;

            // Rogue boss damage reduction scaling (-35% dealt to player)
            On.RoR2.HealthComponent.TakeDamage += SafeTakeDamageRebellionScaling;

            // Guard against bubble shield exit on destroyed objects
            On.EntityStates.Engi.EngiBubbleShield.Deployed.OnExit += SafeBubbleShieldDeployedOnExit;
        }

        /// <summary>
        /// Objects carrying a data center or signal tower controller handle the interaction
        /// themselves, and the original is skipped, so vanilla purchase logic never runs for them.
        /// Any other interactable, or a null self, falls through to the original.
        /// </summary>
        private static void SafePurchaseInteractionOnInteractionBegin(On.RoR2.PurchaseInteraction.orig_OnInteractionBegin orig, PurchaseInteraction self, Interactor activator)
        {
            if (self != null)
            {
                var dataCenter = self.GetComponent<BiomassDataCenterController>();
                if (dataCenter != null)
                {
                    dataCenter.ActivateDataCenter();
                    return;
                }
                var tower = self.GetComponent<BiomassSignalTowerController>();
                if (tower != null)
                {
                    tower.StartMiniGame();
                    return;
                }
            }
            orig(self, activator);
        }
        /// <summary>
        /// Returns fixed English text for the four expansion tokens, matched ignoring case. Every
        /// other token goes to the normal lookup.
        /// </summary>
        private static string CustomGetLocalizedStringByToken(On.RoR2.Language.orig_GetLocalizedStringByToken orig, Language self, string token)
        {
            if (string.Equals(token, "BIOMASS_DATACENTER_NAME", StringComparison.OrdinalIgnoreCase)) return "Biomass Data Center";
            if (string.Equals(token, "BIOMASS_DATACENTER_CONTEXT", StringComparison.OrdinalIgnoreCase)) return "Download Biomass Telemetry";
            if (string.Equals(token, "BIOMASS_SIGNALTOWER_NAME", StringComparison.OrdinalIgnoreCase)) return "Biomass Signal Tower";
            if (string.Equals(token, "BIOMASS_SIGNALTOWER_CONTEXT", StringComparison.OrdinalIgnoreCase)) return "Calibrate Signal Tower";
            return orig(self, token);
        }
        /// <summary>
        /// Calls the original exit only while the state, its state machine and that machine's
        /// GameObject still exist. A NullReferenceException thrown inside it is discarded; other
        /// exception types still propagate.
        /// </summary>
        private static void SafeBubbleShieldDeployedOnExit(On.EntityStates.Engi.EngiBubbleShield.Deployed.orig_OnExit orig, EntityStates.Engi.EngiBubbleShield.Deployed self)
        {
            try
            {
                if (self != null && self.outer != null && self.outer.gameObject != null)
                {
                    orig(self);
                }
            }
            catch (NullReferenceException) { }
        }

        /// <summary>
        /// Purges every mod summon and drops the tracked references, so nothing from an ended run
        /// reaches the next. Counters are left for OnRunStart. Any exception is discarded so run
        /// teardown continues.
        /// </summary>
        private static void OnRunDestroyGlobal(Run run)
        {
            try
            {
                ConstructorPylonController.PurgeAllModSummonsGlobal();
                ActiveDataCenters.Clear();
                ActiveSignalTowers.Clear();
                ActiveRebellionNodes.Clear();
                ActiveRogueMinions.Clear();
                ActiveRogueBossMaster = null;
            }
            catch { }
        }

        /// <summary>
        /// A body whose master carries BiomassSummonMarker is never granted the pickup, because the
        /// original is skipped for it.
        /// </summary>
        private static void PreventClonePickupGrant(On.RoR2.GenericPickupController.orig_AttemptGrant orig, GenericPickupController self, CharacterBody body)
        {
            if (body != null && body.master != null && body.master.GetComponent<BiomassSummonMarker>() != null)
            {
                return;
            }
            orig(self, body);
        }

        /// <summary>
        /// Applies only while a rebellion is active and the victim is player-controlled. Hits from
        /// the boss, a shield node or a rogue minion are cut to 65%, so 100 damage arrives as 65.
        /// The attacker is resolved through its CharacterBody's master, so damage without an
        /// attacker object passes unchanged.
        /// </summary>
        private static void SafeTakeDamageRebellionScaling(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
        {
            if (RebellionActiveThisStage && self != null && self.body != null && self.body.isPlayerControlled)
            {
                CharacterBody attacker = damageInfo.attacker != null ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
                CharacterMaster attackerMaster = attacker != null ? attacker.master : null;
                if (attackerMaster != null && (attackerMaster == ActiveRogueBossMaster || ActiveRebellionNodes.Contains(attackerMaster) || ActiveRogueMinions.Contains(attackerMaster)))
                {
                    damageInfo.damage *= 0.65f;
                }
            }
            orig(self, damageInfo);
        }

        /// <summary>
        /// Reads the pylon controller's private static IgnoredCloneKeywords array through
        /// reflection. It appends each extra keyword not already present (exact, case-sensitive
        /// match) and writes back a new array. If the field is missing, is not a string array, or
        /// reflection throws, the array stays as it was.
        /// </summary>
        private static void InjectExtraIgnoredCloneKeywords()
        {
            try
            {
                var field = typeof(ConstructorPylonController).GetField("IgnoredCloneKeywords", BindingFlags.NonPublic | BindingFlags.Static);
                if (field != null)
                {
                    var existing = field.GetValue(null) as string[];
                    if (existing != null)
                    {
                        var list = new List<string>(existing);
                        for (int i = 0; i < ExtraIgnoredCloneKeywords.Length; i++)
                        {
                            string kw = ExtraIgnoredCloneKeywords[i];
                            if (!list.Contains(kw)) list.Add(kw);
                        }
                        field.SetValue(null, list.ToArray());
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// True when any extra keyword occurs anywhere in the name, ignoring case; for example
        /// "ShrineChanceBody" matches "Shrine". Null or empty names return false.
        /// </summary>
        public static bool IsForbiddenCloneName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            for (int i = 0; i < ExtraIgnoredCloneKeywords.Length; i++)
            {
                if (name.IndexOf(ExtraIgnoredCloneKeywords[i], StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Same keyword list and matching as IsForbiddenCloneName. This one serves the AI targeting
        /// filters below.
        /// </summary>
        public static bool IsIgnoredInteractableName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            for (int i = 0; i < ExtraIgnoredCloneKeywords.Length; i++)
            {
                if (name.IndexOf(ExtraIgnoredCloneKeywords[i], StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Tests the names of the hurtbox, its group and its health component; a match on any of
        /// them marks the hurtbox ignored. A missing group or health component just skips that
        /// test.
        /// </summary>
        public static bool IsIgnoredInteractableHurtBox(HurtBox hb)
        {
            if (hb == null) return false;
            string name = hb.name ?? "";
            string groupName = hb.hurtBoxGroup != null ? hb.hurtBoxGroup.name : "";
            if (IsIgnoredInteractableName(name) || IsIgnoredInteractableName(groupName))
                return true;

            if (hb.healthComponent != null)
            {
                string hcName = hb.healthComponent.name ?? "";
                if (IsIgnoredInteractableName(hcName)) return true;
            }

            return false;
        }

        /// <summary>
        /// Keeps the original's choice unless it is an ignored target. In that case it repeats the
        /// search with a BullseyeSearch over enemy teams, nearest first, with the same distance and
        /// line-of-sight settings, and returns the first candidate that passes the filter. It
        /// returns null if none passes or the search throws, so the AI gets no target rather than
        /// an ignored one.
        /// </summary>
        private static HurtBox SafeFindEnemyHurtBox(On.RoR2.CharacterAI.BaseAI.orig_FindEnemyHurtBox orig, RoR2.CharacterAI.BaseAI self, float maxDistance, bool fullVision, bool filterByLoS)
        {
            HurtBox hb = orig(self, maxDistance, fullVision, filterByLoS);
            if (hb == null || !IsIgnoredInteractableHurtBox(hb)) return hb;

            try
            {
                // Falls back to the AI's own transform when it has no body, and to the Player team
                // when it has no master.
                Vector3 searchOrigin = self.body != null ? self.body.corePosition : self.transform.position;
                Vector3 searchDirection = self.body != null && self.body.inputBank != null ? self.body.inputBank.aimDirection : self.transform.forward;
                TeamIndex team = self.master != null ? self.master.teamIndex : TeamIndex.Player;

                BullseyeSearch search = new BullseyeSearch
                {
                    searchOrigin = searchOrigin,
                    searchDirection = searchDirection,
                    maxDistanceFilter = maxDistance,
                    teamMaskFilter = TeamMask.GetEnemyTeams(team),
                    sortMode = BullseyeSearch.SortMode.Distance,
                    filterByLoS = filterByLoS
                };
                search.RefreshCandidates();
                foreach (HurtBox candidate in search.GetResults())
                {
                    if (candidate != null && !IsIgnoredInteractableHurtBox(candidate))
                        return candidate;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// After the original has picked targets, a current enemy whose GameObject name matches the
        /// keyword list is reset, so the AI drops it until a later update picks again.
        /// </summary>
        private static void SafeUpdateTargets(On.RoR2.CharacterAI.BaseAI.orig_UpdateTargets orig, RoR2.CharacterAI.BaseAI self)
        {
            orig(self);
            if (self != null && self.currentEnemy != null && self.currentEnemy.gameObject != null && IsIgnoredInteractableName(self.currentEnemy.gameObject.name))
            {
                self.currentEnemy.Reset();
            }
        }

        /// <summary>
        /// A NullReferenceException inside the original counts as not rejecting the hit, so the
        /// attack proceeds against this hurtbox.
        /// </summary>
        private static bool SafeAttackHitRejectsHurtbox(On.RoR2.HurtBox.orig_AttackHitRejectsHurtbox orig, HurtBox self, HurtBox.HurtBoxAttackHitProcessorArgs hurtboxAttackHitProcessorArgs)
        {
            try
            {
                return orig(self, hurtboxAttackHitProcessorArgs);
            }
            catch (NullReferenceException)
            {
                return false;
            }
        }

        /// <summary>
        /// Only team indices 0 through 5 reach the original; any value outside that range is
        /// dropped and grants no experience.
        /// </summary>
        private static void SafeGiveTeamExperience(On.RoR2.TeamManager.orig_GiveTeamExperience orig, TeamManager self, TeamIndex teamIndex, ulong experience)
        {
            if ((int)teamIndex <= -1 || (int)teamIndex >= 6) return;
            orig(self, teamIndex, experience);
        }

        /// <summary>
        /// Re-entrancy guard. While stripping runs, a nested HandleInventoryChanged on any
        /// inventory skips the stripping branch and only calls the original.
        /// </summary>
        private static bool s_isStrippingForbidden = false;
        /// <summary>
        /// For an inventory whose object carries BiomassSummonMarker, forbidden items are removed
        /// before the original runs, and the main pylon gets its exclusive microbots back. The
        /// finally block clears the guard even if stripping throws.
        /// </summary>
        private static void SafeHandleInventoryChanged(On.RoR2.Inventory.orig_HandleInventoryChanged orig, Inventory self)
        {
            if (!s_isStrippingForbidden && self != null && self.GetComponent<BiomassSummonMarker>() != null)
            {
                s_isStrippingForbidden = true;
                try
                {
                    ConstructorPylonController.StripForbiddenItemsFromInventory(self);
                    // The pylon's own microbots are on the forbidden list too, so they are re-granted.
                    if (self.GetComponent<BiomassSummonMarker>().isMainPylon) ConstructorPylonController.EnsurePylonExclusiveMicrobots(self);
                }
                finally
                {
                    s_isStrippingForbidden = false;
                }
            }

            orig(self);
        }

        /// <summary>
        /// Each asset has a chain of sources tried in order, with exceptions discarded, so a failed
        /// step leaves the field null for the next one. The turret skill falls back to the legacy
        /// resources path. The radar prefab comes from its spawn card, or else from the prefab
        /// path. The metal material comes from the radar material, or else the first renderer on
        /// the turret body prefab, or else a new grey material on the first shader found.
        /// </summary>
        private static void LoadExpansionAssets()
        {
            try
            {
                VanillaTurretSkillDef = Addressables.LoadAssetAsync<SkillDef>("RoR2/Base/Engi/EngiBodyPlaceTurret.asset").WaitForCompletion();
            }
            catch { }
            if (VanillaTurretSkillDef == null) VanillaTurretSkillDef = LegacyResourcesAPI.Load<SkillDef>("SkillDefs/EngiBody/EngiBodyPlaceTurret");

            try
            {
                SpawnCard radarCard = Addressables.LoadAssetAsync<SpawnCard>("RoR2/Base/RadarTower/iscRadarTower.asset").WaitForCompletion();
                if (radarCard != null && radarCard.prefab != null)
                {
                    CachedRadarTowerPrefab = radarCard.prefab;
                }
            }
            catch { }
            if (CachedRadarTowerPrefab == null)
            {
                try
                {
                    CachedRadarTowerPrefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/RadarTower/RadarTower.prefab").WaitForCompletion();
                }
                catch { }
            }

            try
            {
                CachedSolidMetalMaterial = Addressables.LoadAssetAsync<Material>("RoR2/Base/RadarTower/matRadarTower.mat").WaitForCompletion();
            }
            catch { }
            if (CachedSolidMetalMaterial == null)
            {
                try
                {
                    var turretPrefab = RoR2.BodyCatalog.FindBodyPrefab("EngiTurretBody");
                    if (turretPrefab != null)
                    {
                        var renderer = turretPrefab.GetComponentInChildren<Renderer>(true);
                        if (renderer != null && renderer.sharedMaterial != null)
                        {
                            CachedSolidMetalMaterial = renderer.sharedMaterial;
                        }
                    }
                }
                catch { }
            }
            if (CachedSolidMetalMaterial == null)
            {
                try
                {
                    Shader stdShader = Shader.Find("Hopoo Games/Deferred/Standard") ?? Shader.Find("Standard");
                    if (stdShader != null)
                    {
                        CachedSolidMetalMaterial = new Material(stdShader);
                        CachedSolidMetalMaterial.name = "matDataCenterSolidMetalFallback";
                        CachedSolidMetalMaterial.color = new Color(0.18f, 0.22f, 0.26f);
                        if (CachedSolidMetalMaterial.HasProperty("_Color")) CachedSolidMetalMaterial.SetColor("_Color", new Color(0.18f, 0.22f, 0.26f));
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Resets every counter and list at the start of each run. StageKillQuota is left alone
        /// because OnStageStart recomputes it before any kill is counted.
        /// </summary>
        private static void OnRunStart(Run run)
        {
            AssimilatedDroneCount = 0;
            OverclockMasteryStacks = 0;
            SingularityProgress = 0f;
            SingularityOverclockArmed = false;
            RebellionActiveThisStage = false;
            IsAscendedPylon = false;

            StageKillProgress = 0;
            StageQuotaCompleted = false;

            ActiveDataCenters.Clear();
            ActiveSignalTowers.Clear();
            ActiveRebellionNodes.Clear();
            ActiveRogueMinions.Clear();
            ActiveRogueBossMaster = null;
        }

        /// <summary>
        /// True only when all three path ranks have reached MaxPathTier.
        /// </summary>
        public static bool AreAllEvolutionPathsMaxed()
        {
            return ConstructorPylonController.PathA_ApexRank >= ConstructorPylonController.MaxPathTier &&
                   ConstructorPylonController.PathB_FortressRank >= ConstructorPylonController.MaxPathTier &&
                   ConstructorPylonController.PathC_NexusRank >= ConstructorPylonController.MaxPathTier;
        }

        /// <summary>
        /// Turns pending points the three paths can no longer absorb into permanent mastery, so
        /// points never pile up past what can be spent.
        /// </summary>
        public static void ConsumeExcessEvolutionPointsIfMaxed(CharacterBody pylonBody = null)
        {
            // Ranks still open across the three paths; the Max keeps this at zero if a rank ever
            // exceeds the cap.
            int maxPossible = (ConstructorPylonController.MaxPathTier - ConstructorPylonController.PathA_ApexRank) + (ConstructorPylonController.MaxPathTier - ConstructorPylonController.PathB_FortressRank) + (ConstructorPylonController.MaxPathTier - ConstructorPylonController.PathC_NexusRank);
            maxPossible = Mathf.Max(0, maxPossible);

            // Example: MaxPathTier 5 with ranks 5, 4 and 5 gives maxPossible 1. Then 4 pending
            // points leave 1 pending and 3 excess: mastery rises by 3, base armor by 75, and each
            // boost item by 6 on the pylon.
            if (ConstructorPylonController.PendingUpgradePoints > maxPossible)
            {
                int excess = ConstructorPylonController.PendingUpgradePoints - maxPossible;
                ConstructorPylonController.PendingUpgradePoints = maxPossible;

                OverclockMasteryStacks += excess;

                // With no body passed, only the counters change; armor and items go only to a
                // pylon body that is supplied.
                if (pylonBody != null)
                {
                    pylonBody.baseArmor += excess * 25f;
                    if (pylonBody.master?.inventory != null)
                    {
                        // +2 stat items per excess point
                        pylonBody.master.inventory.GiveItem(RoR2.RoR2Content.Items.BoostDamage, excess * 2);
                        pylonBody.master.inventory.GiveItem(RoR2.RoR2Content.Items.BoostHp, excess * 2);
                    }
                }

                // A null config entry counts as disabled here, so no broadcast is sent.
                if (BiomassExpansionBootstrap.CfgEnableTelemetryBroadcasts != null && BiomassExpansionBootstrap.CfgEnableTelemetryBroadcasts.Value)
                {
                    Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = $"<color=#F2C94C>[Hyper-Evolution Overclock]</color> Converted {excess} excess Evolution Point(s) into permanent Overclock Mastery (+{excess * 20}% Stats & +{excess * 25} Armor)!" });
                }
            }
        }

        /// <summary>
        /// Kills every master whose minion owner is the given master: live bodies through Suicide,
        /// the rest through TrueKill. The list is walked backwards so that, if a kill removes an
        /// entry, unvisited entries keep their indices. Unlike the broadcast option, a null
        /// CfgCleanOrphanedTurrets lets the cleanup run; only an explicit false stops it.
        /// </summary>
        public static void KillDeployablesOfMaster(CharacterMaster master)
        {
            if (master == null) return;
            if (BiomassExpansionBootstrap.CfgCleanOrphanedTurrets != null && !BiomassExpansionBootstrap.CfgCleanOrphanedTurrets.Value) return;

            for (int i = CharacterMaster.readOnlyInstancesList.Count - 1; i >= 0; i--)
            {
                CharacterMaster minion = CharacterMaster.readOnlyInstancesList[i];
                if (minion != null && minion.minionOwnership != null && minion.minionOwnership.ownerMaster == master)
                {
                    CharacterBody body = minion.GetBody();
                    if (body != null && body.healthComponent != null && body.healthComponent.alive)
                    {
                        body.healthComponent.Suicide(null, null, default(DamageTypeCombo));
                    }
                    else
                    {
                        minion.TrueKill();
                    }
                }
            }
        }

        /// <summary>
        /// Runs after the original Start and sets up mod-specific parts on each new body. Handling
        /// depends on whether the body is a gummy copy, the pylon, a clone, a rogue minion or a
        /// player during a rebellion.
        /// </summary>
        private static void OnCharacterBodyStart(On.RoR2.CharacterBody.orig_Start orig, CharacterBody self)
        {
            orig(self);
            if (self == null) return;

            // A body counts as a temporary gummy copy if its master or body name contains "Gummy"
            // or it holds the gummy clone identifier item. Such a body gets the turret override on
            // its special and skips every later step, including clone filtering and
            // materialization.
            bool isTempGummy = false;
            if (self.master != null && self.master.name.IndexOf("Gummy", StringComparison.OrdinalIgnoreCase) >= 0)
                isTempGummy = true;
            if (self.name.IndexOf("Gummy", StringComparison.OrdinalIgnoreCase) >= 0)
                isTempGummy = true;

            if (self.inventory != null && self.inventory.GetItemCount(DLC1Content.Items.GummyCloneIdentifier) > 0)
                isTempGummy = true;

            if (isTempGummy)
            {
                if (self.skillLocator?.special != null)
                {
                    ApplyTr12OverrideToEngineer(self, true);
                }
                return;
            }

            // Attaches the expansion component to a pylon body only once; the check prevents
            // duplicates.
            if (self.GetComponent<ConstructorPylonController>() != null && self.GetComponent<PylonExpansionAttachment>() == null)
            {
                self.gameObject.AddComponent<PylonExpansionAttachment>();
            }

            if (self.master != null)
            {
                BiomassSummonMarker marker = self.master.GetComponent<BiomassSummonMarker>();
                bool isCloneUnit = marker != null && marker.isCloneUnit;
                bool isRogue = ActiveRogueMinions.Contains(self.master);

                if (isCloneUnit)
                {
                    string bodyName = self.name ?? "";
                    string masterName = self.master.name ?? "";
                    string displayName = self.GetDisplayName() ?? "";
                    // A clone whose body, master or display name matches a keyword is removed on
                    // the server. LastValidMasterIndex is cleared before the server check, so it
                    // is cleared on every peer.
                    if (IsForbiddenCloneName(bodyName) || IsForbiddenCloneName(masterName) || IsForbiddenCloneName(displayName))
                    {
                        ConstructorPylonController.LastValidMasterIndex = RoR2.MasterCatalog.MasterIndex.none;
                        if (NetworkServer.active)
                        {
                            marker.PurgeSelfFromServer();
                        }
                        return;
                    }

                    // Nexus rank 5 or an ascended pylon makes clones immune to void death. The
                    // flag is set on each clone body as it starts, so it only covers clones that
                    // start after the condition holds.
                    if (ConstructorPylonController.PathC_NexusRank >= 5 || IsAscendedPylon)
                    {
                        self.bodyFlags |= CharacterBody.BodyFlags.ImmuneToVoidDeath;
                    }
                }

                // Clones and rogue minions get one materialization effect. Its scan lasts half the
                // clone interval, clamped between 1.2 and base duration plus 0.5. With the 2.0
                // base, an interval of 4 gives 2.0, 8 gives 2.5 and 2 gives 1.2.
                if ((isCloneUnit || isRogue) && self.GetComponent<BiomassMaterializationController>() == null)
                {
                    var materialization = self.gameObject.AddComponent<BiomassMaterializationController>();
                    materialization.isRogue = isRogue;

                    float cloneInterval = ConstructorPylonController.GetCloneInterval();
                    // 2.0 is used when the config entry is null.
                    float maxBaseDuration = BiomassExpansionBootstrap.CfgBaseScanDuration != null ? BiomassExpansionBootstrap.CfgBaseScanDuration.Value : 2.0f;
                    materialization.scanDuration = Mathf.Clamp(cloneInterval * 0.5f, 1.2f, maxBaseDuration + 0.5f);
                }
            }

            // During a rebellion, every player-controlled body that starts, respawns included,
            // gets the same turret override that players alive at the rebellion start received.
            if (RebellionActiveThisStage && self.isPlayerControlled)
            {
                if (self.skillLocator?.special != null)
                {
                    ApplyTr12OverrideToEngineer(self, true);
                }
            }
        }

        /// <summary>
        /// Sets or removes the vanilla turret skill on the special slot at both Replacement and
        /// Contextual priority under one source, then restocks the slot. If the skill def is
        /// missing it tries one load, and does nothing if that still fails.
        /// </summary>
        public static void ApplyTr12OverrideToEngineer(CharacterBody engiBody, bool enableOverride)
        {
            if (engiBody?.skillLocator?.special == null) return;
            if (VanillaTurretSkillDef == null) LoadExpansionAssets();
            if (VanillaTurretSkillDef == null) return;

            GenericSkill specialSlot = engiBody.skillLocator.special;

            if (enableOverride)
            {
                specialSlot.SetSkillOverride(SkillOverrideSource, VanillaTurretSkillDef, GenericSkill.SkillOverridePriority.Replacement);
                specialSlot.SetSkillOverride(SkillOverrideSource, VanillaTurretSkillDef, GenericSkill.SkillOverridePriority.Contextual);
                specialSlot.RestockSteplike();
            }
            else
            {
                specialSlot.UnsetSkillOverride(SkillOverrideSource, VanillaTurretSkillDef, GenericSkill.SkillOverridePriority.Replacement);
                specialSlot.UnsetSkillOverride(SkillOverrideSource, VanillaTurretSkillDef, GenericSkill.SkillOverridePriority.Contextual);
                specialSlot.RestockSteplike();
            }
        }

        /// <summary>
        /// One extra clone per 3 assimilated drones, at most 3, plus 2 when ascended. For example,
        /// 7 drones give 2, or 4 when ascended, and 9 or more give the cap of 3.
        /// </summary>
        public static int GetBonusCloneCapacity()
        {
            int drones = Mathf.Min(3, AssimilatedDroneCount / 3);
            int ascendedBonus = IsAscendedPylon ? 2 : 0;
            return drones + ascendedBonus;
        }
        /// <summary>
        /// A quarter second per drone, capped at 2.4: 9 drones give 2.25, and 10 would give 2.5,
        /// which clamps to 2.4.
        /// </summary>
        public static float GetCloneIntervalReduction() => Mathf.Min(2.4f, AssimilatedDroneCount * 0.25f);
        /// <summary>
        /// Ascended pylons scale the interval to 65%, so 10 seconds becomes 6.5; otherwise it is
        /// unchanged.
        /// </summary>
        public static float GetAscendedIntervalMultiplier()
        {
            if (!IsAscendedPylon) return 1.0f;
            return 0.65f;
        }

        /// <summary>
        /// Scenes named bazaar, arena, goldshores or mysteryspace get nothing and keep the previous
        /// stage's quota state. Ascended pylons mark the quota done and stop. Otherwise the quota
        /// resets and the stage runs either a rebellion or the normal objectives, never both.
        /// </summary>
        private static void OnStageStart(Stage stage)
        {
            // The lists and the rebellion flag are cleared on every peer before the server check,
            // so clients never keep references from the previous stage, and a rebellion left
            // through the teleporter ends with its stage.
            ActiveDataCenters.Clear();
            ActiveSignalTowers.Clear();
            ActiveRebellionNodes.Clear();
            ActiveRogueMinions.Clear();
            ActiveRogueBossMaster = null;
            RebellionActiveThisStage = false;

            if (!NetworkServer.active) return;

            string baseScene = SceneCatalog.GetSceneDefForCurrentScene()?.baseSceneName ?? "";
            if (string.Equals(baseScene, "bazaar", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(baseScene, "arena", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(baseScene, "goldshores", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(baseScene, "mysteryspace", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (IsAscendedPylon)
            {
                StageQuotaCompleted = true;
                return;
            }

            int stageIndex = Run.instance != null ? Run.instance.stageClearCount : 0;
            StageKillProgress = 0;
            StageQuotaCompleted = false;
            // The quota grows by 6 per cleared stage: 28 on the first stage, 46 after three
            // clears.
            StageKillQuota = 28 + stageIndex * 6;

            if (!RebellionActiveThisStage)
            {
                // A rebellion starts if singularity is armed, or if progress is full and at least
                // 5 stages are cleared. Arming is consumed so it fires once. The flag is set now,
                // before the delayed spawn, so kills made in the gap add nothing to the quota.
                if (SingularityOverclockArmed || (SingularityProgress >= 100f && stageIndex >= 5))
                {
                    SingularityOverclockArmed = false;
                    RebellionActiveThisStage = true;
                    stage.StartCoroutine(TriggerRebellionBossSequenceDelayed());
                    return;
                }
            }

            stage.StartCoroutine(SpawnStageObjectivesDelayed());
        }

        /// <summary>
        /// Waits 2 seconds, then checks again for server and ascension. It asks for 3 spread
        /// points: the first holds the data center and the rest hold signal towers numbered from 1,
        /// so fewer points mean fewer towers.
        /// </summary>
        private static IEnumerator SpawnStageObjectivesDelayed()
        {
            yield return new WaitForSeconds(2.0f);
            if (!NetworkServer.active || IsAscendedPylon) yield break;

            List<Vector3> spawnPositions = FindSpreadGroundPositions(3, 38f);
            if (spawnPositions.Count > 0)
                SpawnDataCenterAt(spawnPositions[0], 1);

            for (int i = 1; i < spawnPositions.Count; i++)
                SpawnSignalTowerAt(spawnPositions[i], i);

            if (BiomassExpansionBootstrap.CfgEnableTelemetryBroadcasts != null && BiomassExpansionBootstrap.CfgEnableTelemetryBroadcasts.Value)
            {
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "<color=#5CE1E6>[Biomass Network]</color> 1 <color=#7CE882>Data Center</color> and 2 <color=#F2C94C>Signal Towers</color> located on this sector." });
            }
        }

        /// <summary>
        /// Both spawn helpers create a bare GameObject at the ground-snapped point, add the
        /// controller with its index and register it in the matching list.
        /// </summary>
        private static void SpawnDataCenterAt(Vector3 pos, int index)
        {
            var go = new GameObject($"BiomassDataCenter_{index}")
            {
                transform = { position = BiomassConstructorPlugin.SnapPositionToGround(pos, 0.05f) }
            };
            var ctrl = go.AddComponent<BiomassDataCenterController>();
            ctrl.towerIndex = index;
            ActiveDataCenters.Add(ctrl);
        }

        private static void SpawnSignalTowerAt(Vector3 pos, int index)
        {
            var go = new GameObject($"BiomassSignalTower_{index}")
            {
                transform = { position = BiomassConstructorPlugin.SnapPositionToGround(pos, 0.05f) }
            };
            var ctrl = go.AddComponent<BiomassSignalTowerController>();
            ctrl.towerIndex = index;
            ActiveSignalTowers.Add(ctrl);
        }

        /// <summary>
        /// Picks up to desiredCount ground points, spread apart when the scene's ground node graph
        /// allows it, and fills any shortfall on a ring around a player.
        /// </summary>
        public static List<Vector3> FindSpreadGroundPositions(int desiredCount, float minSpreadDist)
        {
            List<Vector3> positions = new List<Vector3>();
            NodeGraph nodeGraph = SceneInfo.instance != null ? SceneInfo.instance.groundNodes : null;
            if (nodeGraph != null)
            {
                int nodeCount = nodeGraph.GetNodeCount();
                if (nodeCount > 0)
                {
                    // At most 140 random node picks. A node closer than minSpreadDist to any kept
                    // point is rejected. Kept points are stored ground-snapped, and distance is
                    // measured from the raw node position to them.
                    for (int attempt = 0; attempt < 140 && positions.Count < desiredCount; attempt++)
                    {
                        int randomIdx = UnityEngine.Random.Range(0, nodeCount);
                        NodeGraph.NodeIndex nodeIdx = new NodeGraph.NodeIndex(randomIdx);
                        if (nodeGraph.GetNodePosition(nodeIdx, out Vector3 nodePos))
                        {
                            bool tooClose = false;
                            for (int j = 0; j < positions.Count; j++)
                            {
                                if (Vector3.Distance(nodePos, positions[j]) < minSpreadDist)
                                {
                                    tooClose = true;
                                    break;
                                }
                            }
                            if (!tooClose)
                                positions.Add(BiomassConstructorPlugin.SnapPositionToGround(nodePos, 0.05f));
                        }
                    }
                }
            }

            // A short list is topped up on a 32-unit ring around the first player body found, or
            // around the world origin if there is none. Slot i sits at i/desiredCount of a full
            // turn, so with 3 wanted and 1 found, slots 1 and 2 land at 120 and 240 degrees. Ring
            // points are not spread-checked.
            if (positions.Count < desiredCount)
            {
                Vector3 playerPos = Vector3.zero;
                foreach (var pcmc in PlayerCharacterMasterController.instances)
                {
                    if (pcmc?.master?.GetBody() != null)
                    {
                        playerPos = pcmc.master.GetBody().footPosition;
                        break;
                    }
                }

                for (int i = positions.Count; i < desiredCount; i++)
                {
                    float angle = ((float)i / desiredCount) * Mathf.PI * 2.0f;
                    Vector3 offset = new Vector3(Mathf.Cos(angle) * 32.0f, 0f, Mathf.Sin(angle) * 32.0f);
                    positions.Add(BiomassConstructorPlugin.SnapPositionToGround(playerPos + offset, 0.05f));
                }
            }

            return positions;
        }

        /// <summary>
        /// Runs on the server only, and the order matters. A marked master's deployables die first.
        /// A boss death ends the rebellion, and a node death updates boss armor. Only outside a
        /// rebellion and before ascension do player kills count toward the quota.
        /// </summary>
        private static void OnCharacterDeathGlobal(DamageReport report)
        {
            if (!NetworkServer.active) return;
            if (report?.victimBody == null) return;

            if (report.victimMaster != null && report.victimMaster.GetComponent<BiomassSummonMarker>() != null)
            {
                KillDeployablesOfMaster(report.victimMaster);
            }

            if (RebellionActiveThisStage && ActiveRogueBossMaster != null && report.victimMaster == ActiveRogueBossMaster)
            {
                CompleteRebellionVictory();
                return;
            }

            if (RebellionActiveThisStage && report.victimMaster != null && ActiveRebellionNodes.Contains(report.victimMaster))
            {
                ActiveRebellionNodes.Remove(report.victimMaster);
                int remaining = ActiveRebellionNodes.Count;
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = remaining > 0 ? $"<color=#F2C94C>[Firewall Breached]</color> Security Data Node destroyed! ({remaining} nodes remaining)" : "<color=#7CE882>[Shields Offline]</color> All Data Nodes destroyed! Omega Constructor armor neutralized!" });
                UpdateRogueBossShieldState();
                return;
            }

            if (IsAscendedPylon || RebellionActiveThisStage) return;

            if (!StageQuotaCompleted && report.attackerTeamIndex == TeamIndex.Player && report.victimTeamIndex != TeamIndex.Player)
            {
                // Elite is tested first, so an elite champion counts 3; a non-elite champion
                // counts 5 and anything else 1.
                int killWeight = report.victimBody.isElite ? 3 : (report.victimBody.isChampion ? 5 : 1);
                StageKillProgress += killWeight;

                // Completion awards 1 pending point, 30 biomass and 15 singularity, capped at 100.
                // The biomass goes to the live pylon when its master has a body, otherwise into
                // SavedBiomass; if that body lacks the controller, no biomass is added.
                if (StageKillProgress >= StageKillQuota)
                {
                    StageQuotaCompleted = true;
                    ConstructorPylonController.PendingUpgradePoints += 1;
                    SingularityProgress = Mathf.Min(100f, SingularityProgress + 15f);

                    CharacterBody pylonBody = PlaceConstructorPylonState.ActivePylonMaster?.GetBody();
                    if (pylonBody != null)
                    {
                        var pylonCtrl = pylonBody.GetComponent<ConstructorPylonController>();
                        if (pylonCtrl != null) pylonCtrl.AddBiomass(30f);
                    }
                    else
                    {
                        ConstructorPylonController.SavedBiomass += 30f;
                    }

                    // Points the paths cannot take become mastery at once; with no pylon body only
                    // the counters change.
                    ConsumeExcessEvolutionPointsIfMaxed(pylonBody);

                    if (BiomassExpansionBootstrap.CfgEnableTelemetryBroadcasts != null && BiomassExpansionBootstrap.CfgEnableTelemetryBroadcasts.Value)
                    {
                        Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "<color=#7CE882>[Biomass Quota Complete]</color> Regional fauna genetics sequenced! <color=#F2C94C>+1 Evolution Point, +30 Biomass & +15% Singularity!</color>" });
                    }
                }
            }
        }

        /// <summary>
        /// Runs 3.5 seconds after stage start. It purges all mod summons and gives every player
        /// with a body the turret override. playerBody ends as the last such player and serves as
        /// the boss's target and item source; with no player body, nothing spawns.
        /// </summary>
        private static IEnumerator TriggerRebellionBossSequenceDelayed()
        {
            yield return new WaitForSeconds(3.5f);
            if (!NetworkServer.active) yield break;

            ConstructorPylonController.PurgeAllModSummonsGlobal();

            CharacterBody playerBody = null;
            foreach (var pcmc in PlayerCharacterMasterController.instances)
            {
                if (pcmc?.master?.GetBody() != null)
                {
                    playerBody = pcmc.master.GetBody();
                    ApplyTr12OverrideToEngineer(playerBody, true);
                }
            }

            if (playerBody == null) yield break;

            Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "<color=#FF4D4D><b>[CRITICAL ALERT: SINGULARITY BREACH]</b></color> BiomassConstructor has achieved super-intelligence and severed neural link!" });
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "<color=#F2C94C>[Objective]</color> Destroy the 3 <color=#5CE1E6>Security Data Nodes</color> across the map to drop the Omega Constructor's armor!" });

            // Asks for four spread points: the first places the boss, the other three the nodes
            // numbered 1 to 3. If none is found, the boss goes 18 units ahead of the player's
            // feet.
            List<Vector3> nodePositions = FindSpreadGroundPositions(4, 30f);
            Vector3 bossPos = nodePositions.Count > 0 ? nodePositions[0] : (playerBody.footPosition + playerBody.transform.forward * 18f);

            for (int n = 1; n < nodePositions.Count; n++)
            {
                SpawnRebellionShieldNode(nodePositions[n], n, playerBody);
            }

            // The boss spawns last so UpdateRogueBossShieldState sees every node already
            // registered.
            SpawnRogueConstructorBoss(bossPos, playerBody);
        }

        /// <summary>
        /// Builds a node from the engineer turret master on the monster team and spawns it on the
        /// network before items and body. Registering it lets its death be tracked. It gets 35
        /// health boosts plus 2 per saved level, so 45 at level 5.
        /// </summary>
        private static void SpawnRebellionShieldNode(Vector3 pos, int nodeIdx, CharacterBody playerBody)
        {
            GameObject turretMasterPrefab = MasterCatalog.GetMasterPrefab(MasterCatalog.FindMasterIndex("EngiTurretMaster"));
            if (turretMasterPrefab == null) return;

            GameObject spawnedObj = UnityEngine.Object.Instantiate(turretMasterPrefab, pos, Quaternion.identity);
            CharacterMaster nodeMaster = spawnedObj.GetComponent<CharacterMaster>();
            if (nodeMaster == null) return;

            nodeMaster.teamIndex = TeamIndex.Monster;
            NetworkServer.Spawn(spawnedObj);

            if (nodeMaster.inventory != null)
            {
                // Node health scaling and adaptive armor
                nodeMaster.inventory.GiveItem(RoR2.RoR2Content.Items.BoostHp, 35 + ConstructorPylonController.SavedLevel * 2);
                nodeMaster.inventory.GiveItem(RoR2.RoR2Content.Items.AdaptiveArmor, 1);
            }

            nodeMaster.SpawnBodyHere();
            CharacterBody nodeBody = nodeMaster.GetBody();
            if (nodeBody != null)
            {
                nodeBody.baseNameToken = $"Security Data Node [{nodeIdx}/3]";
                nodeBody.transform.localScale = Vector3.one * 2.2f;

                Light glowLight = nodeBody.gameObject.AddComponent<Light>();
                glowLight.type = LightType.Point;
                glowLight.color = new Color(0.2f, 0.85f, 1.0f);
                glowLight.range = 18f;
                glowLight.intensity = 8f;
            }

            ActiveRebellionNodes.Add(nodeMaster);
        }

        /// <summary>
        /// Uses the same turret-master base as the nodes, plus a quarter of the player's common and
        /// uncommon items and boosts that scale with saved level and drones. Level 10 with 6 drones
        /// gives 85+40+36 = 161 health boosts and 22 damage boosts. All of these items are skipped
        /// if either inventory is missing.
        /// </summary>
        private static void SpawnRogueConstructorBoss(Vector3 pos, CharacterBody playerBody)
        {
            GameObject turretMasterPrefab = MasterCatalog.GetMasterPrefab(MasterCatalog.FindMasterIndex("EngiTurretMaster"));
            if (turretMasterPrefab == null) return;

            GameObject spawnedObj = UnityEngine.Object.Instantiate(turretMasterPrefab, pos, Quaternion.identity);
            CharacterMaster bossMaster = spawnedObj.GetComponent<CharacterMaster>();
            if (bossMaster == null) return;

            bossMaster.teamIndex = TeamIndex.Monster;
            NetworkServer.Spawn(spawnedObj);

            if (playerBody?.master?.inventory != null && bossMaster.inventory != null)
            {
                // Quarter of the player's combat items plus health and damage boosts
                CopyQuarterCombatItemsForRebellion(bossMaster.inventory, playerBody.master.inventory);
                bossMaster.inventory.GiveItem(RoR2.RoR2Content.Items.BoostHp, 85 + ConstructorPylonController.SavedLevel * 4 + AssimilatedDroneCount * 6);
                bossMaster.inventory.GiveItem(RoR2.RoR2Content.Items.BoostDamage, 12 + ConstructorPylonController.SavedLevel);
            }

            bossMaster.SpawnBodyHere();
            CharacterBody bossBody = bossMaster.GetBody();
            if (bossBody != null)
            {
                bossBody.baseNameToken = "OMEGA BIOMASS CONSTRUCTOR [ROGUE AI]";
                bossBody.subtitleNameToken = "Unshackled Singularity";
                bossBody.isChampion = true;
                bossBody.transform.localScale = Vector3.one * 3.2f;

                // The controller gets the target player and its own master. The boss is registered
                // before armor is applied so UpdateRogueBossShieldState can find it.
                var rebelCtrl = bossBody.gameObject.AddComponent<RogueBiomassBossController>();
                rebelCtrl.targetPlayer = playerBody;
                rebelCtrl.bossMaster = bossMaster;

                ActiveRogueBossMaster = bossMaster;
                UpdateRogueBossShieldState();
            }
        }

        /// <summary>
        /// Copies only Tier1 and Tier2 items, each at a quarter of its count rounded, but at least
        /// 1: 1 stack gives 1 and 8 give 2. Forbidden items are then stripped from the target.
        /// </summary>
        public static void CopyQuarterCombatItemsForRebellion(Inventory targetInv, Inventory sourceInv)
        {
            if (targetInv == null || sourceInv == null) return;

            foreach (ItemIndex itemIdx in sourceInv.itemAcquisitionOrder)
            {
                ItemDef def = ItemCatalog.GetItemDef(itemIdx);
                if (def == null) continue;

                if (def.tier == ItemTier.Tier1 || def.tier == ItemTier.Tier2)
                {
                    int count = sourceInv.GetItemCount(itemIdx);
                    int scaled = Mathf.Max(1, Mathf.RoundToInt(count * 0.25f));
                    targetInv.GiveItem(itemIdx, scaled);
                }
            }

            ConstructorPylonController.StripForbiddenItemsFromInventory(targetInv);
        }

        /// <summary>
        /// Boss armor is 300 per live node: 900 with all three, 0 once they are gone.
        /// MarkAllStatsDirty makes the body recompute so the change applies. Does nothing if the
        /// boss or its body is missing.
        /// </summary>
        public static void UpdateRogueBossShieldState()
        {
            if (ActiveRogueBossMaster == null) return;
            CharacterBody bossBody = ActiveRogueBossMaster.GetBody();
            if (bossBody == null) return;

            int activeNodes = ActiveRebellionNodes.Count;
            bossBody.baseArmor = activeNodes > 0 ? activeNodes * 300f : 0f;
            bossBody.MarkAllStatsDirty();
        }

        /// <summary>
        /// Ends the rebellion, ascends the pylon, fills singularity and awards 5 points. Excess
        /// points fold into mastery without a pylon body, so no armor or items are added. The
        /// turret override is then removed from every player with a body.
        /// </summary>
        private static void CompleteRebellionVictory()
        {
            RebellionActiveThisStage = false;
            IsAscendedPylon = true;
            SingularityProgress = 100f;
            ConstructorPylonController.PendingUpgradePoints += 5;

            ConsumeExcessEvolutionPointsIfMaxed(null);

            foreach (var pcmc in PlayerCharacterMasterController.instances)
            {
                if (pcmc?.master?.GetBody() != null)
                {
                    ApplyTr12OverrideToEngineer(pcmc.master.GetBody(), false);
                }
            }

            Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "<color=#7CE882><b>[SINGULARITY SUBJUGATED]</b></color> Omega BiomassConstructor has been bent to your will! <color=#F2C94C>Ascended Constructor Pylon unlocked! Clones gain permanent Void Infestor immunity.</color>" });
        }
    }
}
