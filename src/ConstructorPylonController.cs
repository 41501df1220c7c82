/*
 * Runs a player-owned pylon that levels up from kills, clones nearby enemies as allies, and spends
 * level-up points on three upgrade paths. Progress, path ranks and the lists of summoned clones,
 * guard turrets and the single survivor ally are held in static fields, so they outlive any one
 * pylon; a new pylon's Start takes them over and pulls surviving clones to itself. Update does
 * visuals and focus checks on every peer, then on the server alone prunes dead summons and drives
 * the timers for cloning, healing, cleansing, turrets, shield and the ally. LateUpdate poses the
 * turret model, OnGUI draws the prompts, inspect panel and upgrade window, and kills credited to
 * controlled units feed AddBiomass, which levels the pylon and reapplies stats.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using RoR2.CharacterAI;
using EntityStates;

namespace BiomassConstructor
{
    /// <summary>
    /// Expects a CharacterBody on the same object; Start reads it, and while it is missing or dead
    /// Update stops after the focus check and OnGUI draws nothing.
    /// </summary>
    public class ConstructorPylonController : MonoBehaviour
    {
        /// <summary>
        /// A running total that level-ups never subtract from; AddBiomass compares it against each
        /// level's threshold. Being static, it carries over when one pylon is destroyed and another
        /// is placed, until ResetSavedProgress zeroes it.
        /// </summary>
        public static float SavedBiomass = 0f;
        public static int SavedLevel = 1;
        /// <summary>
        /// Earned at every fifth level in AddBiomass and spent one per tier in SelectUpgradePath.
        /// While any remain, the pylon light pulses, the outline stays on, the HUD name gains an
        /// [E] and the upgrade window can be opened.
        /// </summary>
        public static int PendingUpgradePoints = 0;

        public static int PathA_ApexRank = 0;       // 5 Tiers Offense (Red)
        public static int PathB_FortressRank = 0;   // 5 Tiers Defense (Blue)
        public static int PathC_NexusRank = 0;      // 5 Tiers Support (Green)
        /// <summary>
        /// Counts down in Update only while Apex rank is 5. It is set to the full cooldown after
        /// each spawn attempt, and to 2 seconds when rank 5 is first reached.
        /// </summary>
        public static float SurvivorSummonCooldownTimer = 0f;
        /// <summary>
        /// Holds at most one ally at a time; Update clears it once its body is missing or dead, and
        /// that is what lets the next ally spawn when the cooldown runs out.
        /// </summary>
        public static CharacterMaster ActiveSurvivorAllyMaster = null;

        public const int MaxPylonLevel = 30;
        public const int MaxPathTier = 5;
        public const float SurvivorAllyLifetimeSeconds = 40.0f;
        public const float SurvivorAllyCooldownSeconds = 100.0f;

        /// <summary>
        /// Master type of the last clonable enemy the scan chose. It stays set when a later scan
        /// finds nothing clonable, so cloning continues from memory, and SpawnClone clears it when
        /// a spawned body fails to come alive.
        /// </summary>
        public static MasterCatalog.MasterIndex LastValidMasterIndex = MasterCatalog.MasterIndex.none;
        /// <summary>
        /// Shared lists of live summons. Update's prune step removes dead entries, the purge
        /// methods clear them wholesale, and their counts are checked against GetMaxCloneCapacity
        /// and GetTargetGuardTurretCount before new ones are spawned.
        /// </summary>
        public static readonly List<CharacterMaster> ActiveClones = new List<CharacterMaster>();
        public static readonly List<CharacterMaster> ActiveGuardTurrets = new List<CharacterMaster>();

        /// <summary>
        /// Resolved through MasterCatalog each time an ally is summoned; names the catalog does not
        /// know are skipped, and if none resolve no ally spawns that time.
        /// </summary>
        private static readonly string[] SurvivorMonsterMasterNames = {
            "CommandoMonsterMaster", "HuntressMonsterMaster", "Bandit2MonsterMaster", "ToolbotMonsterMaster",
            "EngiMonsterMaster", "MageMonsterMaster", "MercMonsterMaster", "TreebotMonsterMaster",
            "LoaderMonsterMaster", "CrocoMonsterMaster", "CaptainMonsterMaster", "RailgunnerMonsterMaster",
            "VoidSurvivorMonsterMaster", "SeekerMonsterMaster", "ChefMonsterMaster", "FalseSonMonsterMaster"
        };

        /// <summary>
        /// Matched as case-insensitive substrings against an enemy's body name, master name and
        /// display name in IsEnemyValidForCloning, so one entry also excludes every name that
        /// contains it.
        /// </summary>
        private static string[] IgnoredCloneKeywords = {
            "VoidInfestor", "UrchinTurret", "AffixEarthHealer", "LynxTotem", "MinorConstructOnKill", "MinorConstructAttachable",
            "SquidTurret", "BeetleWard", "WispSoul", "Shopkeeper", "PotMobile", "ArtifactShell", "Geode", "HealerPod", "GummyClone", 
            "Solus", "SolusWing", "SolusHeart", "Alloyed", "RoboBallBoss", "SuperRoboBall", "FalseSon", "Meridian", "VoidRaid", 
            "MiniVoidRaid", "Brother", "TitanGold", "MegaConstruct", "MajorConstruct", "XiConstruct", "MagmaWorm", "ElectricWorm",
            "Grandparent", "Vagrant", "Gravekeeper", "Direseeker", "Battery", "Beacon", "Shrine", "Turret1"
        };

        /// <summary>
        /// Gives the target the source's items, and its equipment when copyEquipment is true, then
        /// strips the forbidden list from the target. A null inventory on either side makes it do
        /// nothing. The strip includes CaptainDefenseMatrix, so callers that want it on the pylon
        /// must call EnsurePylonExclusiveMicrobots afterwards.
        /// </summary>
        public static void CopySafeCombatItems(Inventory targetInv, Inventory sourceInv, bool copyEquipment)
        {
            if (targetInv == null || sourceInv == null) return;
            
            targetInv.CopyItemsFrom(sourceInv);
            
            if (copyEquipment)
            {
                targetInv.CopyEquipmentFrom(sourceInv);
            }
            
            StripForbiddenItemsFromInventory(targetInv);
        }

        /// <summary>
        /// Items taken off every summon after copying. Each name is looked up in ItemCatalog at
        /// strip time; a name with no catalog entry is skipped without error.
        /// </summary>
        private static readonly string[] ForbiddenClonedItemNames = {
            "FreeChest", "TreasureCache", "TreasureCacheVoid", "ExtraLife", "ExtraLifeVoid",
            "RegeneratingScrap", "RegeneratingScrapConsumed", "ScrapWhite", "ScrapGreen", "ScrapRed", "ScrapYellow",
            "GummyCloneIdentifier", "MinionLeash", "TeleportWhenOob", "CaptainDefenseMatrix", "TeleportOnLowHealth"
        };

        /// <summary>
        /// Removes the whole stack of each listed item the inventory holds, whatever its count; a
        /// null inventory is ignored.
        /// </summary>
        public static void StripForbiddenItemsFromInventory(Inventory inv)
        {
            if (inv == null) return;
            for (int i = 0; i < ForbiddenClonedItemNames.Length; i++)
            {
                ItemIndex itemToRemove = ItemCatalog.FindItemIndex(ForbiddenClonedItemNames[i]);
                if (itemToRemove != ItemIndex.None)
                {
                    int count = inv.GetItemCount(itemToRemove);
                    if (count > 0)
                    {
                        inv.RemoveItem(itemToRemove, count);
                    }
                }
            }
        }

        /// <summary>
        /// Reapplies the forbidden-item strip to the pylon master, every tracked clone and guard
        /// turret, and the survivor ally, skipping any whose inventory is missing. On the pylon the
        /// strip runs first and the microbot check second, because the strip list contains
        /// CaptainDefenseMatrix and would otherwise take the microbots from a rank-5 Fortress
        /// pylon.
        /// </summary>
        public static void StripStageSpawnerItemsFromAllSummons()
        {
            if (PlaceConstructorPylonState.ActivePylonMaster?.inventory != null)
            {
                StripForbiddenItemsFromInventory(PlaceConstructorPylonState.ActivePylonMaster.inventory);
                EnsurePylonExclusiveMicrobots(PlaceConstructorPylonState.ActivePylonMaster.inventory);
            }
            for (int i = 0; i < ActiveClones.Count; i++)
            {
                if (ActiveClones[i]?.inventory != null)
                    StripForbiddenItemsFromInventory(ActiveClones[i].inventory);
            }
            for (int i = 0; i < ActiveGuardTurrets.Count; i++)
            {
                if (ActiveGuardTurrets[i]?.inventory != null)
                    StripForbiddenItemsFromInventory(ActiveGuardTurrets[i].inventory);
            }
            if (ActiveSurvivorAllyMaster?.inventory != null)
                StripForbiddenItemsFromInventory(ActiveSurvivorAllyMaster.inventory);
        }

        /// <summary>
        /// Keeps CaptainDefenseMatrix on the pylon only from Fortress rank 5. Example: rank 5 with
        /// 0 stacks gives 1; rank 5 with 3 stacks leaves 3, since only a shortfall below one is
        /// topped up; rank 4 with 2 stacks removes both. If the catalog has no such item, nothing
        /// changes.
        /// </summary>
        public static void EnsurePylonExclusiveMicrobots(Inventory pylonInventory)
        {
            if (pylonInventory == null) return;
            ItemIndex microIdx = ItemCatalog.FindItemIndex("CaptainDefenseMatrix");
            if (microIdx == ItemIndex.None) return;

            int currentCount = pylonInventory.GetItemCount(microIdx);
            if (PathB_FortressRank >= 5)
            {
                if (currentCount < 1) pylonInventory.GiveItem(microIdx, (1 - currentCount));
            }
            else
            {
                if (currentCount > 0) pylonInventory.RemoveItem(microIdx, currentCount);
            }
        }

        /// <summary>
        /// Returns each static progress field to its starting value, then destroys every summon,
        /// the pylon master included, through PurgeAllModSummonsGlobal.
        /// </summary>
        public static void ResetSavedProgress()
        {
            SavedBiomass = 0f;
            SavedLevel = 1;
            PendingUpgradePoints = 0;
            PathA_ApexRank = 0;
            PathB_FortressRank = 0;
            PathC_NexusRank = 0;
            SurvivorSummonCooldownTimer = 0f;
            ActiveSurvivorAllyMaster = null;
            LastValidMasterIndex = MasterCatalog.MasterIndex.none;
            PurgeAllModSummonsGlobal();
        }

        /// <summary>
        /// Tears down summons in stages: both tracked lists, then the survivor ally, then the
        /// active pylon master, then a scene-wide sweep for any object still carrying a
        /// BiomassSummonMarker. Objects with a marker go through PurgeSelfFromServer; objects
        /// without one are detached from their owner and team and destroyed over the network, which
        /// only happens when this peer is the server.
        /// </summary>
        public static void PurgeAllModSummonsGlobal()
        {
            DestroySummonListServer(ActiveGuardTurrets);
            DestroySummonListServer(ActiveClones);

            if (ActiveSurvivorAllyMaster != null)
            {
                BiomassSummonMarker marker = ActiveSurvivorAllyMaster.GetComponent<BiomassSummonMarker>();
                if (marker != null)
                {
                    marker.PurgeSelfFromServer();
                }
                else
                {
                    if (ActiveSurvivorAllyMaster.minionOwnership != null) ActiveSurvivorAllyMaster.minionOwnership.SetOwner(null);
                    ActiveSurvivorAllyMaster.teamIndex = TeamIndex.None;
                    CharacterBody b = ActiveSurvivorAllyMaster.GetBody();
                    if (b != null && NetworkServer.active) NetworkServer.Destroy(b.gameObject);
                    if (NetworkServer.active) NetworkServer.Destroy(ActiveSurvivorAllyMaster.gameObject);
                }
                // The reference is dropped on every peer even where no destroy call ran, so later
                // code does not reach the old ally.
                ActiveSurvivorAllyMaster = null;
            }

            if (PlaceConstructorPylonState.ActivePylonMaster != null)
            {
                BiomassSummonMarker marker = PlaceConstructorPylonState.ActivePylonMaster.GetComponent<BiomassSummonMarker>();
                if (marker != null)
                {
                    marker.PurgeSelfFromServer();
                }
                else
                {
                    if (PlaceConstructorPylonState.ActivePylonMaster.minionOwnership != null) PlaceConstructorPylonState.ActivePylonMaster.minionOwnership.SetOwner(null);
                    PlaceConstructorPylonState.ActivePylonMaster.teamIndex = TeamIndex.None;
                    CharacterBody b = PlaceConstructorPylonState.ActivePylonMaster.GetBody();
                    if (b != null && NetworkServer.active) NetworkServer.Destroy(b.gameObject);
                    if (NetworkServer.active) NetworkServer.Destroy(PlaceConstructorPylonState.ActivePylonMaster.gameObject);
                }
                // Cleared like the ally reference, so nothing later treats the torn-down master as
                // the live pylon.
                PlaceConstructorPylonState.ActivePylonMaster = null;
            }

            // Catches marked summons that no list or static field still points at.
            var allMarkers = FindObjectsOfType<BiomassSummonMarker>();
            for (int i = 0; i < allMarkers.Length; i++)
            {
                if (allMarkers[i] != null)
                {
                    allMarkers[i].PurgeSelfFromServer();
                }
            }
        }

        /// <summary>
        /// Walks the list from the end and clears it afterwards, so the list ends up empty even on
        /// a client where no destroy call runs.
        /// </summary>
        private static void DestroySummonListServer(List<CharacterMaster> list)
        {
            for (int i = list.Count - 1; i >= 0; i--)
            {
                CharacterMaster m = list[i];
                if (m != null)
                {
                    BiomassSummonMarker marker = m.GetComponent<BiomassSummonMarker>();
                    if (marker != null)
                    {
                        marker.PurgeSelfFromServer();
                    }
                    else
                    {
                        // Without a marker the master is detached from its owner and from every
                        // team first, then its body and the master are destroyed; on a client only
                        // the detaching happens.
                        if (m.minionOwnership != null) m.minionOwnership.SetOwner(null);
                        m.teamIndex = TeamIndex.None;
                        CharacterBody b = m.GetBody();
                        if (b != null && NetworkServer.active) NetworkServer.Destroy(b.gameObject);
                        if (NetworkServer.active) NetworkServer.Destroy(m.gameObject);
                    }
                }
            }
            list.Clear();
        }

        /// <summary>
        /// Drops entries whose master is gone, which Unity's overloaded null check also catches for
        /// destroyed objects, or whose body is missing or dead. Marked summons are disowned, moved
        /// to no team and flagged with pendingSafeDestroy rather than destroyed here; unmarked ones
        /// are destroyed at once on the server. Removing the entry is what frees capacity for
        /// SpawnClone and MaintainGuardTurrets.
        /// </summary>
        private static void PruneDeadMastersAndDestroyServer(List<CharacterMaster> list)
        {
            for (int i = list.Count - 1; i >= 0; i--)
            {
                CharacterMaster m = list[i];
                if (m == null)
                {
                    list.RemoveAt(i);
                    continue;
                }

                CharacterBody b = m.GetBody();
                if (b == null || b.healthComponent == null || !b.healthComponent.alive)
                {
                    BiomassSummonMarker marker = m.GetComponent<BiomassSummonMarker>();
                    if (marker != null)
                    {
                        if (m.minionOwnership != null) m.minionOwnership.SetOwner(null);
                        m.teamIndex = TeamIndex.None;
                        marker.pendingSafeDestroy = true;
                    }
                    else
                    {
                        if (m.minionOwnership != null) m.minionOwnership.SetOwner(null);
                        m.teamIndex = TeamIndex.None;
                        if (b != null && NetworkServer.active) NetworkServer.Destroy(b.gameObject);
                        if (NetworkServer.active) NetworkServer.Destroy(m.gameObject);
                    }
                    list.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Total biomass needed to leave currentLevel, with integer division on the square term.
        /// Examples: level 1 needs 6 + 5 + 0 = 11; level 2 needs 6 + 10 + 2 = 18; level 29 needs 6
        /// + 145 + 420 = 571. At level 30 the large return value keeps AddBiomass's loop from going
        /// further.
        /// </summary>
        public static int GetRequiredBiomassForNextLevel(int currentLevel)
        {
            if (currentLevel >= MaxPylonLevel) return 999999;
            return 6 + (currentLevel * 5) + ((currentLevel * currentLevel) / 2);
        }

        /// <summary>
        /// Configured base (2 when the config entry is missing) plus one per six levels, plus one
        /// from Apex rank 3. Example: level 12 with Apex 3 gives 2 + 2 + 1 = 5. The outer Max keeps
        /// at least one slot if the configured base is zero or negative.
        /// </summary>
        public static int GetMaxCloneCapacity()
        {
            int baseCap = (BiomassConstructorPlugin.CfgBaseCloneCapacity != null ? BiomassConstructorPlugin.CfgBaseCloneCapacity.Value : 2) + (SavedLevel / 6);
            int apexBonus = (PathA_ApexRank >= 3) ? 1 : 0;
            return Mathf.Max(1, baseCap + apexBonus);
        }

        /// <summary>
        /// Seconds between clone spawns, 0.16 s shorter for each level past the first. Example with
        /// the default base 9.5: level 30 gives 9.5 - 29 * 0.16 = 4.86, and Apex rank 4 takes 0.8
        /// more for 4.06. The 3.2 floor only takes effect with a lower configured base.
        /// </summary>
        public static float GetCloneInterval()
        {
            float baseInterval = (BiomassConstructorPlugin.CfgBaseCloneInterval != null ? BiomassConstructorPlugin.CfgBaseCloneInterval.Value : 9.5f) - ((SavedLevel - 1) * 0.16f);
            if (PathA_ApexRank >= 4) baseInterval -= 0.8f; 
            return Mathf.Max(3.2f, baseInterval);
        }

        /// <summary>
        /// Chance that a new clone becomes elite; Apex ranks 0 and 1 fall to the default and give
        /// none.
        /// </summary>
        public static float GetEliteSpawnChance()
        {
            switch (PathA_ApexRank)
            {
                case 2: return 0.06f;
                case 3: return 0.12f;
                case 4: return 0.18f;
                case 5: return 0.25f;
                default: return 0.0f;
            }
        }

        /// <summary>
        /// Fortress ranks 2 and 3 keep two guard turrets, rank 4 and above keep four, and lower
        /// ranks keep none, which also stops the turret upkeep timer in Update.
        /// </summary>
        public static int GetTargetGuardTurretCount()
        {
            if (PathB_FortressRank >= 4) return 4;
            if (PathB_FortressRank >= 2) return 2;
            return 0;
        }

        /// <summary>
        /// One radius in metres shared by the ward visual, heal pulses and cleanse pulses. Nexus
        /// ranks 0 and 1 return 0, which makes all three skip.
        /// </summary>
        public static float GetHealRadius()
        {
            if (PathC_NexusRank >= 4) return 28.0f;
            if (PathC_NexusRank >= 3) return 24.0f;
            if (PathC_NexusRank >= 2) return 18.0f;
            return 0.0f;
        }

        /// <summary>
        /// Assigned by whoever creates the pylon. CheckPylonFocusAndInteraction adopts the first
        /// player with a body when ownerBody is null, and moves the inventory listener to the new
        /// owner.
        /// </summary>
        public CharacterMaster ownerMaster;
        public CharacterBody ownerBody;
        private CharacterBody pylonBody;
        /// <summary>
        /// Nearest living non-player body to the pylon at the last scan; clones and the ally are
        /// sent at it, and having one is enough to let the clone timer run.
        /// </summary>
        private CharacterBody currentAttackTarget;

        // --- LEGLESS ORBITAL TURRET ANIMATION ---
        private SkinnedMeshRenderer nativeTurretSmr = null;
        /// <summary>
        /// Mesh the head rig was built for; LateUpdate rebuilds the rig when the renderer's mesh no
        /// longer matches it.
        /// </summary>
        private Mesh lastBoundTurretMesh = null;
        private Material nativeTurretMaterial = null;
        private Transform turretHeadBone = null;
        private Transform turretBaseBone = null;
        private GameObject thrusterEffectHolder = null;
        private ParticleSystem thrusterJetParticles = null;
        private Light thrusterFlameLight = null;
        private Highlight nativePylonHighlight = null;
        private float headSpinAngle = 0.0f;

        private GameObject targetHologramObj;
        private float hologramSpinAngle = 0.0f;

        private GameObject activeBubbleShieldObj = null;
        /// <summary>
        /// Counts time with no shield present; Update spawns a new shield once it reaches 2
        /// seconds.
        /// </summary>
        private float shieldRespawnCooldownTimer = 0.0f;

        // --- NATIVE HEALING ZONE ---
        private GameObject nativeHealingWardIndicatorObj = null;

        // --- SIMPLE INTERACTION ---
        private Light pylonLight;
        /// <summary>
        /// Forced closed when the game is paused, when the owner is more than 14 m away, and
        /// whenever no upgrade points remain.
        /// </summary>
        private bool isUpgradeWindowOpen = false;
        /// <summary>
        /// Set by CheckPylonFocusAndInteraction; it gates the on-screen prompt, the Tab inspect
        /// panel, the E key and the outline highlight.
        /// </summary>
        private bool isPlayerLookingOrNearPylon = false;

        // --- CUSTOM TAB INSPECT ---
        private bool isTabKeyHeld = false;
        /// <summary>
        /// Starts far in the past so the first toggle passes the 0.25 s debounce in
        /// ToggleUpgradeWindow.
        /// </summary>
        private float lastInteractToggleTime = -999f;
        private Transform cachedScoreboardPanel = null;
        /// <summary>
        /// Records that Start attached the inventory listener, so an owner change and OnDestroy
        /// only detach a listener that was attached.
        /// </summary>
        private bool subscribedToInventory = false;
        private bool guardSkinSyncedOnce = false;
        /// <summary>
        /// Time since the pylon appeared; Update uses it for a one-time refresh of rig, turret
        /// material and HUD name at 0.35 s.
        /// </summary>
        private float aliveTime = 0f;

        private float scanTimer;
        private float cloneTimer;
        private float healPulseTimer;
        private float cleansePulseTimer;
        private float turretCheckTimer;

        /// <summary>
        /// Wires the pylon up once: death events, portrait icon, the optional owner-inventory
        /// mirror, the model rig, stats, and adoption of clones left by an earlier pylon. Live item
        /// sync is on when its config entry is missing.
        /// </summary>
        private void Start()
        {
            pylonBody = GetComponent<CharacterBody>();

            GlobalEventManager.onCharacterDeathGlobal += OnCharacterDeathGlobal;

            if (BiomassConstructorPlugin.CustomPylonIconTex != null && pylonBody != null)
            {
                pylonBody.portraitIcon = BiomassConstructorPlugin.CustomPylonIconTex;
            }

            if (ownerMaster != null && ownerMaster.inventory != null)
            {
                if (BiomassConstructorPlugin.CfgEnableLiveItemSync == null || BiomassConstructorPlugin.CfgEnableLiveItemSync.Value)
                {
                    ownerMaster.inventory.onInventoryChanged += OnOwnerInventoryChanged;
                    subscribedToInventory = true;
                }
            }

            // Starting 3 s short of a full interval makes the first clone arrive after about 3 s
            // of counting. Example: at level 1 the interval is 9.5, so the timer starts at 6.5; an
            // interval under 3 starts it at 0.
            cloneTimer = Mathf.Max(0f, GetCloneInterval() - 3f); 
            EnsureStaticUiTextures();
            SetupLeglessTurretHeadWithThrusterRig();
            ApplyLevelAndPathStats();
            // Runs after the stats are applied so clones left in the static list by a previous
            // pylon are re-owned by this pylon's master and moved next to it.
            RecallAndRebindExistingClonesToNewPylon();
            UpdateHudDisplay();
        }

        /// <summary>
        /// Detaches both event handlers so a destroyed pylon stops reacting to deaths and inventory
        /// changes, removes its shield and ward visual, and destroys the guard turrets. Clones and
        /// the survivor ally stay in their static lists for the next pylon to take over.
        /// </summary>
        private void OnDestroy()
        {
            GlobalEventManager.onCharacterDeathGlobal -= OnCharacterDeathGlobal;
            if (subscribedToInventory && ownerMaster != null && ownerMaster.inventory != null)
            {
                ownerMaster.inventory.onInventoryChanged -= OnOwnerInventoryChanged;
            }
            isUpgradeWindowOpen = false;
            DestroyBubbleShield();
            if (nativeHealingWardIndicatorObj != null) Destroy(nativeHealingWardIndicatorObj);
            DestroySummonListServer(ActiveGuardTurrets);
        }

        /// <summary>
        /// The shield is spawned over the network on the server, so it is destroyed the same way
        /// there, and with a local destroy elsewhere.
        /// </summary>
        private void DestroyBubbleShield()
        {
            if (activeBubbleShieldObj != null)
            {
                if (NetworkServer.active) NetworkServer.Destroy(activeBubbleShieldObj);
                else Destroy(activeBubbleShieldObj);
                activeBubbleShieldObj = null;
            }
        }

        /// <summary>
        /// Mirrors the owner's inventory onto the pylon, each clone and the survivor ally whenever
        /// it changes, on the server only. The pylon also receives equipment, then has its
        /// microbots reapplied because the copy and the strip that follows it take them away.
        /// </summary>
        private void OnOwnerInventoryChanged()
        {
            if (!NetworkServer.active || ownerMaster?.inventory == null) return;

            if (pylonBody != null && pylonBody.master != null && pylonBody.master.inventory != null)
            {
                CopySafeCombatItems(pylonBody.master.inventory, ownerMaster.inventory, true);
                EnsurePylonExclusiveMicrobots(pylonBody.master.inventory);
            }

            for (int i = 0; i < ActiveClones.Count; i++)
            {
                CharacterMaster clone = ActiveClones[i];
                if (clone != null && clone.inventory != null)
                {
                    // A clone keeps any equipment it already has, such as an elite affix, and only
                    // takes the owner's equipment when it has none. Health and damage boosts the
                    // copy took away, such as an elite's, are given back.
                    EquipmentIndex prevEquip = clone.inventory.currentEquipmentIndex;
                    // Example: an elite clone holds 8 BoostHp and the owner holds none; after the
                    // copy it holds 0, the difference is 8, and 8 are given back. When the copy
                    // leaves as many or more than before, the difference is zero or negative and
                    // nothing is added.
                    int prevBoostHp = clone.inventory.GetItemCount(RoR2Content.Items.BoostHp);
                    int prevBoostDamage = clone.inventory.GetItemCount(RoR2Content.Items.BoostDamage);
                    CopySafeCombatItems(clone.inventory, ownerMaster.inventory, false);
                    prevBoostHp -= clone.inventory.GetItemCount(RoR2Content.Items.BoostHp);
                    prevBoostDamage -= clone.inventory.GetItemCount(RoR2Content.Items.BoostDamage);
                    if (prevBoostHp > 0) clone.inventory.GiveItem(RoR2Content.Items.BoostHp, prevBoostHp);
                    if (prevBoostDamage > 0) clone.inventory.GiveItem(RoR2Content.Items.BoostDamage, prevBoostDamage);
                    if (prevEquip != EquipmentIndex.None) clone.inventory.SetEquipmentIndex(prevEquip);
                    else clone.inventory.CopyEquipmentFrom(ownerMaster.inventory);
                }
            }
            
            if (ActiveSurvivorAllyMaster != null && ActiveSurvivorAllyMaster.inventory != null)
            {
                CopySafeCombatItems(ActiveSurvivorAllyMaster.inventory, ownerMaster.inventory, true);
            }
        }

        /// <summary>
        /// Shared 1x1 solid-color textures used by every pylon's GUI drawing.
        /// </summary>
        private static Texture2D s_texInspectSlateBg;
        private static Texture2D s_texInspectBorderLight;
        private static Texture2D s_texInspectRecessDark;
        private static Texture2D s_texInspectCardHover;
        private static Texture2D s_texWhiteLine;
        private static Texture2D s_texMutedBorder;
        private static Texture2D s_texGoldBorder;
        private static Texture2D s_texRedRarity;
        private static Texture2D s_texBlueRarity;
        private static Texture2D s_texGreenRarity;

        private static bool s_uiTexturesInitialized = false;

        private static void EnsureStaticUiTextures()
        {
            // The null check on the first texture makes it rebuild all ten if Unity has destroyed
            // them while the flag is still true.
            if (s_uiTexturesInitialized && s_texInspectSlateBg != null) return;

            s_texInspectSlateBg = MakeStaticSolidTex(new Color(0.24f, 0.28f, 0.33f, 0.96f));
            s_texInspectBorderLight = MakeStaticSolidTex(new Color(0.48f, 0.54f, 0.62f, 0.96f));
            s_texInspectRecessDark = MakeStaticSolidTex(new Color(0.14f, 0.17f, 0.21f, 0.98f));
            s_texInspectCardHover = MakeStaticSolidTex(new Color(0.20f, 0.25f, 0.31f, 0.99f));
            s_texWhiteLine = MakeStaticSolidTex(new Color(0.94f, 0.96f, 0.98f, 0.92f));
            s_texMutedBorder = MakeStaticSolidTex(new Color(0.38f, 0.43f, 0.49f, 0.85f));
            s_texGoldBorder = MakeStaticSolidTex(new Color(0.96f, 0.82f, 0.32f, 0.98f));
            s_texRedRarity = MakeStaticSolidTex(new Color(0.90f, 0.30f, 0.25f, 0.95f));
            s_texBlueRarity = MakeStaticSolidTex(new Color(0.25f, 0.72f, 0.95f, 0.95f));
            s_texGreenRarity = MakeStaticSolidTex(new Color(0.32f, 0.88f, 0.45f, 0.95f));
            s_uiTexturesInitialized = true;
        }

        private static Texture2D MakeStaticSolidTex(Color col)
        {
            Texture2D t = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            // Stops the texture from being dropped when unused assets are unloaded, since only
            // static fields hold it.
            t.hideFlags = HideFlags.DontUnloadUnusedAsset;
            t.SetPixel(0, 0, col);
            t.Apply();
            return t;
        }

        /// <summary>
        /// Puts the pylon's current turret material on every guard turret renderer, leaving
        /// renderers under item displays alone. The cached material is refreshed from the pylon
        /// renderer first, so a material change on the pylon carries over.
        /// </summary>
        private void SyncSkinMaterialToGuardTurrets()
        {
            if (nativeTurretSmr != null && nativeTurretSmr.sharedMaterial != null)
            {
                nativeTurretMaterial = nativeTurretSmr.sharedMaterial;
            }
            if (nativeTurretMaterial == null) return;

            for (int i = 0; i < ActiveGuardTurrets.Count; i++)
            {
                CharacterBody b = ActiveGuardTurrets[i]?.GetBody();
                if (b != null && b.modelLocator?.modelTransform != null)
                {
                    SkinnedMeshRenderer[] rends = b.modelLocator.modelTransform.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                    for (int j = 0; j < rends.Length; j++)
                    {
                        SkinnedMeshRenderer smr = rends[j];
                        if (smr != null && smr.GetComponentInParent<ItemDisplay>() == null)
                        {
                            smr.sharedMaterial = nativeTurretMaterial;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Body type currently shown in the hologram; a new preview is built only when the chosen
        /// target's body type differs or the hologram is gone.
        /// </summary>
        private RoR2.BodyIndex lastPreviewBodyIndex = RoR2.BodyIndex.None;

        // --- LEGLESS ORBITAL TURRET ANIMATION ---
        private void SetupLeglessTurretHeadWithThrusterRig()
        {
            // Finds the turret renderer and its head, base and leg bones, adds the thruster
            // particles and lights once, then refreshes the ward visual and thruster color. Called
            // from Start, from the delayed refresh in Update, and from LateUpdate whenever the rig
            // is lost.
            if (pylonBody?.modelLocator?.modelTransform == null) return;
            Transform modelRoot = pylonBody.modelLocator.modelTransform;

            CharacterModel rootModel = modelRoot.GetComponent<CharacterModel>();
            if (rootModel != null)
            {
                // Clearing the rule set stops new item displays being attached to the pylon model;
                // HideAnySpawnedItemDisplaysOnPylon hides any that still appear.
                rootModel.itemDisplayRuleSet = null;
            }

            // Two passes: the first takes the first active renderer outside item displays whose
            // name contains EngiTurret or that has at least 8 bones; the second drops the active
            // and name tests and takes the first non-display renderer with at least 8 bones.
            SkinnedMeshRenderer[] allSmrs = modelRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            SkinnedMeshRenderer bestSmr = null;

            for (int i = 0; i < allSmrs.Length; i++)
            {
                SkinnedMeshRenderer smr = allSmrs[i];
                if (smr == null || smr.bones == null || smr.GetComponentInParent<ItemDisplay>() != null || !smr.gameObject.activeInHierarchy) continue;
                if (smr.name.IndexOf("EngiTurret", StringComparison.OrdinalIgnoreCase) >= 0 || smr.bones.Length >= 8)
                {
                    bestSmr = smr;
                    break;
                }
            }

            if (bestSmr == null)
            {
                for (int i = 0; i < allSmrs.Length; i++)
                {
                    SkinnedMeshRenderer smr = allSmrs[i];
                    if (smr != null && smr.GetComponentInParent<ItemDisplay>() == null && smr.bones != null && smr.bones.Length >= 8)
                    {
                        bestSmr = smr;
                        break;
                    }
                }
            }

            if (bestSmr != null)
            {
                nativeTurretSmr = bestSmr;
                lastBoundTurretMesh = nativeTurretSmr.sharedMesh;
                // Keeps the skinned mesh updated and its bounds current even off screen.
                nativeTurretSmr.updateWhenOffscreen = true;
                nativeTurretSmr.enabled = true;
                nativeTurretMaterial = nativeTurretSmr.sharedMaterial;

                // Reuses a Highlight already on the pylon or adds one, and points it at the turret
                // renderer; LateUpdate switches it on and off.
                nativePylonHighlight = base.gameObject.GetComponent<Highlight>();
                if (nativePylonHighlight == null) nativePylonHighlight = base.gameObject.AddComponent<Highlight>();
                nativePylonHighlight.targetRenderer = nativeTurretSmr;
                nativePylonHighlight.strength = 1.0f;
                nativePylonHighlight.highlightColor = Highlight.HighlightColor.interactive;

                turretHeadBone = null;
                turretBaseBone = null;
                Transform[] turretBones = nativeTurretSmr.bones;
                // An exact Head name overrides any earlier pick; a name that merely contains Head
                // is taken only while nothing is picked yet. Base must match exactly.
                for (int i = 0; i < turretBones.Length; i++)
                {
                    Transform b = turretBones[i];
                    if (b == null) continue;
                    string bName = b.name;
                    if (string.Equals(bName, "Head", StringComparison.OrdinalIgnoreCase) || (turretHeadBone == null && bName.IndexOf("Head", StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        turretHeadBone = b;
                    }
                    else if (string.Equals(bName, "Base", StringComparison.OrdinalIgnoreCase))
                    {
                        turretBaseBone = b;
                    }
                }

                // Every other bone is collapsed except the head, its children and its ancestors,
                // since scaling an ancestor to zero would shrink the head with it. A Base bone
                // that is an ancestor of the head is therefore kept and posed separately in
                // LateUpdate. The list is only rebuilt when a head is found.
                if (turretHeadBone != null)
                {
                    legBonesToCollapse.Clear();
                    for (int i = 0; i < turretBones.Length; i++)
                    {
                        Transform b = turretBones[i];
                        if (b == null || b == turretHeadBone || b.IsChildOf(turretHeadBone) || turretHeadBone.IsChildOf(b))
                            continue;
                        legBonesToCollapse.Add(b);
                    }
                }
            }

            // The thruster objects are created once per pylon; later calls only rebind bones and
            // refresh colors.
            if (thrusterEffectHolder == null)
            {
                thrusterEffectHolder = new GameObject("HoverThrusterFX");
                thrusterEffectHolder.transform.SetParent(transform, false);
                thrusterEffectHolder.transform.localPosition = new Vector3(0f, 0.34f, 0f);

                GameObject plasmaGo = new GameObject("ThrusterPlasmaParticles");
                plasmaGo.transform.SetParent(thrusterEffectHolder.transform, false);
                plasmaGo.transform.localPosition = new Vector3(0f, -0.05f, 0f);
                plasmaGo.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);

                thrusterJetParticles = plasmaGo.AddComponent<ParticleSystem>();
                var main = thrusterJetParticles.main;
                main.startLifetime = 0.25f;
                main.startSpeed = 3.8f;
                main.startSize = 0.28f;
                main.startColor = new Color(0.25f, 1f, 0.72f, 0.8f);
                // World space leaves emitted particles where they were released instead of
                // carrying them along with the hovering model.
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.maxParticles = 50;

                var emission = thrusterJetParticles.emission;
                emission.rateOverTime = 38f;

                var shape = thrusterJetParticles.shape;
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.angle = 16f;
                shape.radius = 0.15f;

                ParticleSystemRenderer psr = plasmaGo.GetComponent<ParticleSystemRenderer>();
                // Falls back to the turret's own material when the plugin has no hologram material
                // loaded.
                if (psr != null) psr.sharedMaterial = BiomassConstructorPlugin.HologramBlueprintMaterial ?? nativeTurretMaterial;

                GameObject lightGo = new GameObject("ThrusterJetGlow");
                lightGo.transform.SetParent(thrusterEffectHolder.transform, false);
                lightGo.transform.localPosition = new Vector3(0f, -0.35f, 0f);

                thrusterFlameLight = lightGo.AddComponent<Light>();
                thrusterFlameLight.type = LightType.Point;
                thrusterFlameLight.color = new Color(0.2f, 1f, 0.65f);
                thrusterFlameLight.range = 6f;
                thrusterFlameLight.intensity = 6f;
            }

            // Created once; Update then drives its color, intensity and range from the pending
            // points.
            if (pylonLight == null)
            {
                GameObject lightObj = new GameObject("PylonBioLight");
                lightObj.transform.SetParent(transform, false);
                lightObj.transform.localPosition = new Vector3(0f, 1.4f, 0f);

                pylonLight = lightObj.AddComponent<Light>();
                pylonLight.type = LightType.Point;
                pylonLight.color = new Color(0.15f, 1f, 0.55f);
                pylonLight.range = 13f;
                pylonLight.intensity = 5f;
            }

            UpdateNativeHealingZoneVisual();
            RefreshThrusterDominantColor();
        }

        /// <summary>
        /// Tints the thruster by the leading path. Ties: Apex must beat Fortress outright and at
        /// least match Nexus, Fortress must at least match Apex and beat Nexus outright. Examples:
        /// Apex 2, Fortress 2 gives blue; Apex 2, Nexus 2 gives red; Fortress 2, Nexus 2 gives
        /// green; all three at 1 give green; all at 0 keep the default.
        /// </summary>
        private void RefreshThrusterDominantColor()
        {
            Color activeColor = new Color(0.2f, 1f, 0.65f);

            if (PathA_ApexRank > PathB_FortressRank && PathA_ApexRank >= PathC_NexusRank && PathA_ApexRank > 0)
            {
                activeColor = new Color(1f, 0.38f, 0.22f);
            }
            else if (PathB_FortressRank >= PathA_ApexRank && PathB_FortressRank > PathC_NexusRank && PathB_FortressRank > 0)
            {
                activeColor = new Color(0.22f, 0.78f, 1f);
            }
            else if (PathC_NexusRank > 0)
            {
                activeColor = new Color(0.25f, 1f, 0.45f);
            }

            if (thrusterFlameLight != null) thrusterFlameLight.color = activeColor;
            if (thrusterJetParticles != null)
            {
                var main = thrusterJetParticles.main;
                main.startColor = new Color(activeColor.r, activeColor.g, activeColor.b, 0.8f);
            }
        }

        /// <summary>
        /// Runs every LateUpdate because displays can still be created after setup; each active
        /// display under the model is switched off rather than destroyed.
        /// </summary>
        private void HideAnySpawnedItemDisplaysOnPylon()
        {
            if (pylonBody?.modelLocator?.modelTransform == null) return;
            ItemDisplay[] displays = pylonBody.modelLocator.modelTransform.GetComponentsInChildren<ItemDisplay>(true);
            for (int i = 0; i < displays.Length; i++)
            {
                ItemDisplay id = displays[i];
                if (id != null && id.gameObject.activeSelf)
                {
                    id.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Shows a ward indicator sized to the heal radius while the radius is above zero and hides
        /// it otherwise. The indicator is cloned once from the prefab's Indicator child; any
        /// exception during that is swallowed and the visual simply stays absent.
        /// </summary>
        private void UpdateNativeHealingZoneVisual()
        {
            float radius = GetHealRadius();
            if (radius <= 0f)
            {
                if (nativeHealingWardIndicatorObj != null) nativeHealingWardIndicatorObj.SetActive(false);
                return;
            }

            if (nativeHealingWardIndicatorObj == null && BiomassConstructorPlugin.MushroomWardPrefab != null)
            {
                try
                {
                    Transform indicatorTransform = BiomassConstructorPlugin.MushroomWardPrefab.transform.Find("Indicator");
                    if (indicatorTransform != null)
                    {
                        nativeHealingWardIndicatorObj = Instantiate(indicatorTransform.gameObject, transform);
                        nativeHealingWardIndicatorObj.name = "NativeMushroomWardIndicator";
                        nativeHealingWardIndicatorObj.transform.localPosition = Vector3.zero;
                        nativeHealingWardIndicatorObj.transform.localRotation = Quaternion.identity;
                    }
                }
                catch { }
            }

            if (nativeHealingWardIndicatorObj != null)
            {
                nativeHealingWardIndicatorObj.SetActive(true);

                // Divides out the pylon's own x scale so the indicator's world scale equals the
                // radius. Example: pylon scale 2 and radius 18 give a local scale of 9; a pylon
                // scale of 0.01 or less is treated as 1.
                float parentScale = transform.localScale.x > 0.01f ? (1f / transform.localScale.x) : 1f;
                nativeHealingWardIndicatorObj.transform.localScale = Vector3.one * (radius * parentScale);
            }
        }

        /// <summary>
        /// Builds a floating preview of the clone target from its first active skinned mesh, or
        /// else its first mesh filter. If no mesh is found the old hologram has already been
        /// destroyed, so the check at the top lets a later scan try again.
        /// </summary>
        private void UpdateTargetHologram(CharacterBody target)
        {
            if (target == null) return;
            if (target.bodyIndex == lastPreviewBodyIndex && targetHologramObj != null) return;

            lastPreviewBodyIndex = target.bodyIndex;
            if (targetHologramObj != null) Destroy(targetHologramObj);

            ModelLocator locator = target.GetComponent<ModelLocator>();
            Transform modelRoot = (locator != null && locator.modelTransform != null) ? locator.modelTransform : target.transform;

            Mesh mesh = null;
            Material targetMat = null;

            SkinnedMeshRenderer smr = modelRoot.GetComponentInChildren<SkinnedMeshRenderer>(false);
            if (smr != null && smr.sharedMesh != null)
            {
                mesh = smr.sharedMesh;
                targetMat = smr.sharedMaterial;
            }
            else
            {
                MeshFilter mf = modelRoot.GetComponentInChildren<MeshFilter>(false);
                if (mf != null && mf.sharedMesh != null)
                {
                    mesh = mf.sharedMesh;
                    MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                    if (mr != null) targetMat = mr.sharedMaterial;
                }
            }

            if (mesh == null) return;

            // Prefers the plugin's hologram material, then the target's own material, then the
            // turret's.
            Material hologramMat = BiomassConstructorPlugin.HologramBlueprintMaterial ?? targetMat ?? nativeTurretMaterial;

            targetHologramObj = new GameObject("TargetClonePreview");
            targetHologramObj.transform.SetParent(transform, false);
            targetHologramObj.transform.localPosition = new Vector3(0f, 1.85f, 0f);
            targetHologramObj.transform.localRotation = Quaternion.Euler(0f, hologramSpinAngle, 0f);

            GameObject meshWrapper = new GameObject("HologramCenteredMesh");
            meshWrapper.transform.SetParent(targetHologramObj.transform, false);

            // Fits any model to about 1.25 units across using its bounds diagonal. Examples: a
            // 5-unit diagonal scales by 0.25; a 20-unit one would give 0.0625 and is raised to
            // 0.12; a 0.3-unit one is treated as 0.5, giving 2.5, and capped at 1.35.
            float maxBound = Mathf.Max(0.5f, mesh.bounds.size.magnitude);
            float scaleFactor = Mathf.Clamp(1.25f / maxBound, 0.12f, 1.35f);
            meshWrapper.transform.localScale = Vector3.one * scaleFactor;
            // Offsetting by the scaled bounds center puts the mesh's middle on the spin axis, so
            // it turns in place rather than orbiting.
            meshWrapper.transform.localPosition = -mesh.bounds.center * scaleFactor;
            meshWrapper.transform.localRotation = Quaternion.identity;

            MeshFilter newMf = meshWrapper.AddComponent<MeshFilter>();
            newMf.sharedMesh = mesh;
            MeshRenderer newMr = meshWrapper.AddComponent<MeshRenderer>();
            if (hologramMat != null) newMr.sharedMaterial = hologramMat;
        }

        /// <summary>
        /// Runs after the animation update each frame, so the bone positions set here override the
        /// turret's own animation. The rig is rebuilt whenever the head bone or renderer is lost or
        /// the renderer's mesh has changed.
        /// </summary>
        private void LateUpdate()
        {
            if (turretHeadBone == null || nativeTurretSmr == null || nativeTurretSmr.sharedMesh != lastBoundTurretMesh)
            {
                SetupLeglessTurretHeadWithThrusterRig();
            }

            HideAnySpawnedItemDisplaysOnPylon();

            if (turretHeadBone != null)
            {
                // --- UNIFIED ROOT POSITION WITH SINE HOVER ---
                float spinSpeed = 30.0f + (SavedLevel * 3.0f) + (PathA_ApexRank * 8.0f);
                // Degrees per second are 30, plus 3 per level, plus 8 per Apex rank. Example:
                // level 1 with no Apex turns 33°/s; level 30 with Apex 5 turns 30 + 90 + 40 =
                // 160°/s.
                headSpinAngle += spinSpeed * Time.deltaTime;

                // Hover bob offset
                float hoverOffset = Mathf.Sin(Time.time * 2.8f) * 0.08f;

                // Head scale grows with level
                float nativeScaleX = 2.10f + (SavedLevel * 0.010f);

                // Root position slightly above the ground
                Vector3 modelRootPosition = transform.position + new Vector3(0f, 0.36f + hoverOffset, 0f);

                // Head sits above the root and spins around the vertical axis
                Vector3 headAxialPosition = transform.position + new Vector3(0f, 0.74f + hoverOffset, 0f);
                Quaternion headQuat = Quaternion.Euler(0f, headSpinAngle, 0f);

                // 1. Native Base Bone: Pin to absolute root
                if (turretBaseBone != null && turretBaseBone != turretHeadBone)
                {
                    // Pinning the base to the root line stops the model drifting with its
                    // animation; the check keeps it from overriding the head when both names
                    // resolve to the same bone.
                    turretBaseBone.position = modelRootPosition;
                    turretBaseBone.localScale = Vector3.one;
                }

                // 2. Thruster particle effects follow the lowered root line
                if (thrusterEffectHolder != null) thrusterEffectHolder.transform.position = modelRootPosition;
                if (thrusterFlameLight != null) thrusterFlameLight.intensity = 5f + Mathf.Sin(Time.time * 18f) * 1.5f;

                // 3. Propeller Head: Locked to exact 0.74f axial peak center
                turretHeadBone.position = headAxialPosition;
                turretHeadBone.rotation = headQuat;
                // Example: level 10 gives 2.10 + 0.10 = 2.20 on every axis.
                turretHeadBone.localScale = Vector3.one * nativeScaleX;

                // 4. Kill Walk Animations: Pin legs at the root, shrink to zero
                for (int i = 0; i < legBonesToCollapse.Count; i++)
                {
                    // Each collapsed bone is moved to the root and scaled to zero every frame,
                    // because animation would otherwise restore it.
                    Transform legBone = legBonesToCollapse[i];
                    if (legBone != null)
                    {
                        legBone.position = modelRootPosition;
                        legBone.localScale = Vector3.zero;
                    }
                }
            }

            // Target Blueprint anchor bobbing
            if (targetHologramObj != null)
            {
                float cloneInterval = GetCloneInterval();
                hologramSpinAngle = (hologramSpinAngle + 75f * Time.deltaTime) % 360f;
                float bobY = 1.85f + Mathf.Sin(Time.time * 3.0f) * 0.06f;
                targetHologramObj.transform.localPosition = new Vector3(0f, bobY, 0f);
                targetHologramObj.transform.localRotation = Quaternion.Euler(0f, hologramSpinAngle, 0f);

                // The preview grows as the clone timer fills. Example: halfway through the
                // interval it is 0.28 + 0.5 * 0.64 = 0.60, and it returns to 0.28 when the timer
                // resets on a spawn.
                float progress = Mathf.Clamp01(cloneTimer / cloneInterval);
                float holoScale = Mathf.Lerp(0.28f, 0.92f, progress);
                targetHologramObj.transform.localScale = Vector3.one * holoScale;
            }

            if (nativePylonHighlight != null)
            {
                // The outline stays on while points are waiting even when the owner is not near or
                // looking.
                nativePylonHighlight.isOn = isPlayerLookingOrNearPylon || PendingUpgradePoints > 0;
            }

            // Reapplied every frame while the window is open so the cursor stays free if something
            // else locks it again; a paused game is left alone.
            if (isUpgradeWindowOpen && Time.timeScale > 0.01f)
            {
                Cursor.visible = true;
                Cursor.lockState = CursorLockMode.None;
            }
        }

        /// <summary>
        /// Hands clones and the survivor ally left by a previous pylon to this one. Dead entries
        /// are pruned first, so each remaining clone has a master and a living body; each is
        /// re-owned by this pylon's master and led by the owner, and on the server clones are
        /// spaced evenly on a ring around the pylon.
        /// </summary>
        private void RecallAndRebindExistingClonesToNewPylon()
        {
            if (pylonBody == null || pylonBody.master == null) return;

            PruneDeadMastersAndDestroyServer(ActiveClones);
            int cloneCount = ActiveClones.Count;
            for (int i = 0; i < cloneCount; i++)
            {
                CharacterMaster clone = ActiveClones[i];
                CharacterBody cloneBody = clone.GetBody();
                if (clone.minionOwnership != null) clone.minionOwnership.SetOwner(pylonBody.master);

                BaseAI cloneAI = clone.GetComponent<BaseAI>();
                if (cloneAI != null && ownerBody != null)
                {
                    cloneAI.leader.gameObject = ownerBody.gameObject;
                }

                if (NetworkServer.active && cloneBody != null)
                {
                    // Example: 3 clones land at 0°, 120° and 240°; a clone of radius 2 sits 4.5 +
                    // 2.4 = 6.9 m out, and the radius share is capped at 6 m.
                    float angle = ((float)i / Mathf.Max(1, cloneCount)) * Mathf.PI * 2f;
                    float followDist = 4.5f + Mathf.Clamp(cloneBody.radius * 1.2f, 0f, 6f);
                    Vector3 followOffset = new Vector3(Mathf.Cos(angle) * followDist, 0f, Mathf.Sin(angle) * followDist);
                    Vector3 safeTp = BiomassConstructorPlugin.SnapPositionToGround(transform.position + followOffset, 1.2f);

                    TeleportHelper.TeleportBody(cloneBody, safeTp);
                    if (BiomassConstructorPlugin.SpawnVfxPrefab != null)
                    {
                        EffectManager.SpawnEffect(BiomassConstructorPlugin.SpawnVfxPrefab, new EffectData { origin = safeTp, scale = 2.0f }, true);
                    }
                }
            }

            if (ActiveSurvivorAllyMaster != null && ActiveSurvivorAllyMaster.GetBody() != null)
            {
                if (ActiveSurvivorAllyMaster.minionOwnership != null) ActiveSurvivorAllyMaster.minionOwnership.SetOwner(pylonBody.master);
                CharacterBody survivorBody = ActiveSurvivorAllyMaster.GetBody();
                // The ally lands 3.5 m from the pylon along world forward, snapped to the ground.
                Vector3 safeSurvivorTp = BiomassConstructorPlugin.SnapPositionToGround(transform.position + (Vector3.forward * 3.5f), 1.2f);
                TeleportHelper.TeleportBody(survivorBody, safeSurvivorTp);
            }
        }

        /// <summary>
        /// The 0.25 s unscaled debounce stops one press from opening and closing the window again
        /// when it arrives through both the interact input in Update and the E key in OnGUI.
        /// </summary>
        private void ToggleUpgradeWindow()
        {
            if ((Time.unscaledTime - lastInteractToggleTime) < 0.25f) return;
            lastInteractToggleTime = Time.unscaledTime;

            isUpgradeWindowOpen = !isUpgradeWindowOpen;
            Util.PlaySound(isUpgradeWindowOpen ? "Play_UI_obj_casinoChest_open" : "Play_UI_menuClick", base.gameObject);
        }

        private void CheckPylonFocusAndInteraction()
        {
            // A time scale near zero is treated as paused: the window closes and focus is lost.
            if (Time.timeScale <= 0.01f)
            {
                isUpgradeWindowOpen = false;
                isPlayerLookingOrNearPylon = false;
                return;
            }

            if (ownerBody == null)
            {
                // Only runs while no owner body is known; the first player whose master has a body
                // becomes the owner.
                foreach (var pcmc in PlayerCharacterMasterController.instances)
                {
                    if (pcmc != null && pcmc.master != null && pcmc.master.GetBody() != null)
                    {
                        ownerBody = pcmc.master.GetBody();
                        // The inventory listener moves with the owner, so OnDestroy removes it.
                        if (subscribedToInventory && ownerMaster != null && ownerMaster.inventory != null) ownerMaster.inventory.onInventoryChanged -= OnOwnerInventoryChanged;
                        ownerMaster = pcmc.master;
                        if (subscribedToInventory && ownerMaster.inventory != null) ownerMaster.inventory.onInventoryChanged += OnOwnerInventoryChanged;
                        break;
                    }
                }
            }

            if (ownerBody == null)
            {
                isPlayerLookingOrNearPylon = false;
                return;
            }

            Vector3 pylonInteractCenter = transform.position + (Vector3.up * 0.85f);
            // Distances are measured from the owner's core to a point 0.85 m above the pylon's
            // origin.
            float distance = Vector3.Distance(ownerBody.corePosition, pylonInteractCenter);
            if (distance > 14.0f)
            {
                isPlayerLookingOrNearPylon = false;
                if (isUpgradeWindowOpen) isUpgradeWindowOpen = false;
                return;
            }

            // Prefers the main camera's view cone of 36°; without a camera it falls back to the
            // owner's aim direction with a wider 42° cone.
            bool inFocusCone = false;
            Camera playerCam = Camera.main;
            if (playerCam != null)
            {
                Vector3 dirToPylon = (pylonInteractCenter - playerCam.transform.position).normalized;
                inFocusCone = Vector3.Angle(playerCam.transform.forward, dirToPylon) <= 36.0f;
            }
            else if (ownerBody.inputBank != null)
            {
                Vector3 dirToPylon = (pylonInteractCenter - ownerBody.corePosition).normalized;
                inFocusCone = Vector3.Angle(ownerBody.inputBank.aimDirection, dirToPylon) <= 42.0f;
            }

            // Example: at 4 m the owner counts as near whatever the view; at 10 m they must be
            // looking within the cone. Between 13.5 and 14 m focus is lost but an open window is
            // not closed by distance.
            isPlayerLookingOrNearPylon = (distance <= 5.5f) || (distance <= 13.5f && inFocusCone);

            // With no points the window cannot stay open and interact does nothing, while the
            // focus flag still drives the Tab inspect panel.
            if (PendingUpgradePoints <= 0)
            {
                isUpgradeWindowOpen = false;
                return;
            }

            if (isPlayerLookingOrNearPylon && ownerBody.inputBank != null && ownerBody.inputBank.interact.justPressed)
            {
                ToggleUpgradeWindow();
            }
        }

        /// <summary>
        /// Per-frame driver. The delayed refresh, light pulse and focus check run on every peer;
        /// the rest runs only on the server while the pylon body is alive, in order: invincibility,
        /// pruning, ally upkeep, the 1 s scan, cloning, heal and cleanse pulses, turret upkeep and
        /// shield respawn.
        /// </summary>
        private void Update()
        {
            aliveTime += Time.deltaTime;
            if (!guardSkinSyncedOnce && aliveTime >= 0.35f)
            {
                guardSkinSyncedOnce = true;
                SetupLeglessTurretHeadWithThrusterRig();
                SyncSkinMaterialToGuardTurrets();
                UpdateHudDisplay();
            }

            if (pylonLight != null)
            {
                if (PendingUpgradePoints > 0)
                {
                    // PingPong over time times 4 runs a full gold to cyan and back cycle every 0.5
                    // s.
                    float pulse = Mathf.PingPong(Time.time * 4f, 1f);
                    pylonLight.color = Color.Lerp(new Color(1f, 0.85f, 0.1f), new Color(0f, 1f, 0.9f), pulse);
                    pylonLight.intensity = Mathf.Lerp(7f, 14f, pulse);
                    pylonLight.range = 18f;
                }
                else
                {
                    // Without points the light follows the thruster's path color, or the default
                    // green when there is no thruster light.
                    pylonLight.color = thrusterFlameLight != null ? thrusterFlameLight.color : new Color(0.15f, 1f, 0.55f);
                    pylonLight.intensity = 5f;
                    pylonLight.range = 13f; 
                }
            }

            CheckPylonFocusAndInteraction();

            if (!NetworkServer.active || pylonBody == null || pylonBody.healthComponent == null || !pylonBody.healthComponent.alive) return;

            if (isUpgradeWindowOpen)
            {
                // A 0.5 s buff re-added every frame keeps the pylon and owner invincible while the
                // window is open, and it runs out shortly after the window closes.
                pylonBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, 0.5f);
                if (ownerBody != null)
                {
                    ownerBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, 0.5f);
                }
            }

            // Pruning before the spawn checks below lets freed slots be refilled in the same
            // frame.
            PruneDeadMastersAndDestroyServer(ActiveClones);
            PruneDeadMastersAndDestroyServer(ActiveGuardTurrets);

            if (ActiveSurvivorAllyMaster != null)
            {
                CharacterBody allyBody = ActiveSurvivorAllyMaster.GetBody();
                if (allyBody == null || allyBody.healthComponent == null || !allyBody.healthComponent.alive)
                {
                    ActiveSurvivorAllyMaster = null;
                }
            }

            if (PathA_ApexRank >= 5)
            {
                // Example: reaching Apex 5 sets the timer to 2 s, so the first ally comes about 2
                // s later with a 40 s lifetime. The timer restarts at 100 s after each attempt,
                // successful or not, and the next ally needs both the timer at zero and the
                // previous one gone.
                if (SurvivorSummonCooldownTimer > 0f)
                {
                    SurvivorSummonCooldownTimer -= Time.deltaTime;
                }

                if (SurvivorSummonCooldownTimer <= 0f && ActiveSurvivorAllyMaster == null)
                {
                    SpawnRandomSurvivorAlly();
                    SurvivorSummonCooldownTimer = SurvivorAllyCooldownSeconds;
                }
            }

            scanTimer += Time.deltaTime;
            // Once a second the pylon rescans for targets, redirects clones and refreshes the HUD
            // name.
            if (scanTimer >= 1.0f)
            {
                scanTimer = 0f;
                FindTargetGlobalAndDirectClones();
                UpdateHudDisplay();
            }

            float cloneInterval = GetCloneInterval();
            int maxClones = GetMaxCloneCapacity();

            // The timer only counts while under the cap and with a live target or a remembered
            // master, and it keeps its value while capped, so a slot that frees up later is filled
            // once the rest of the interval passes.
            if (ActiveClones.Count < maxClones)
            {
                if (currentAttackTarget != null || LastValidMasterIndex != MasterCatalog.MasterIndex.none)
                {
                    cloneTimer += Time.deltaTime;
                    if (cloneTimer >= cloneInterval)
                    {
                        cloneTimer = 0f;
                        SpawnClone();
                    }
                }
            }

            healPulseTimer += Time.deltaTime;
            // Every 1.2 s Fortress rank 1 or more heals the pylon by 2.5% of its max health, and
            // Nexus rank 2 or more runs a ward pulse.
            if (healPulseTimer >= 1.2f)
            {
                healPulseTimer = 0f;
                if (PathB_FortressRank >= 1)
                {
                    pylonBody.healthComponent.HealFraction(0.025f, default(ProcChainMask));
                }
                if (PathC_NexusRank >= 2)
                {
                    PulseHealingZone();
                }
            }

            if (PathC_NexusRank >= 5)
            {
                // Cleansing starts at Nexus rank 5 and runs every 3 s.
                cleansePulseTimer += Time.deltaTime;
                if (cleansePulseTimer >= 3.0f)
                {
                    cleansePulseTimer = 0f;
                    PulseCleanseZone();
                }
            }

            if (GetTargetGuardTurretCount() > 0)
            {
                // Turret upkeep runs every 2.5 s while the Fortress rank calls for any turrets.
                turretCheckTimer += Time.deltaTime;
                if (turretCheckTimer >= 2.5f)
                {
                    turretCheckTimer = 0f;
                    MaintainGuardTurrets();
                }
            }

            if (PathB_FortressRank >= 3)
            {
                // From Fortress rank 3 a missing shield is replaced after 2 s; while one exists
                // the timer is held at zero.
                if (activeBubbleShieldObj == null)
                {
                    shieldRespawnCooldownTimer += Time.deltaTime;
                    if (shieldRespawnCooldownTimer >= 2.0f)
                    {
                        shieldRespawnCooldownTimer = 0f;
                        SpawnInfiniteBubbleShield();
                    }
                }
                else
                {
                    shieldRespawnCooldownTimer = 0f;
                }
            }
        }

        /// <summary>
        /// Spawns the bubble shield prefab as a child of the pylon. Its hurt boxes are pointed at
        /// the pylon's health component, so hits on the shield are counted against the pylon.
        /// Components whose type names contain DestroyOnTimer or
        /// BeginRapidlyActivatingAndDeactivating are disabled and destroyed, and inactive children
        /// are switched on before the network spawn.
        /// </summary>
        private void SpawnInfiniteBubbleShield()
        {
            if (BiomassConstructorPlugin.BubbleShieldPrefab == null || pylonBody == null) return;

            activeBubbleShieldObj = Instantiate(BiomassConstructorPlugin.BubbleShieldPrefab, transform.position, Quaternion.identity);
            // Parenting with world position kept leaves the shield where it was created while it
            // follows the pylon from then on.
            activeBubbleShieldObj.transform.SetParent(transform, true);

            RoR2.Projectile.ProjectileController pc = activeBubbleShieldObj.GetComponent<RoR2.Projectile.ProjectileController>();
            if (pc != null)
            {
                // Marking the pylon as owner and the projectile as undeletable ties the shield to
                // the pylon.
                pc.owner = pylonBody.gameObject;
                pc.cannotBeDeleted = true;
            }

            TeamFilter tf = activeBubbleShieldObj.GetComponent<TeamFilter>();
            if (tf != null) tf.teamIndex = TeamIndex.Player;

            HurtBox[] hurtBoxes = activeBubbleShieldObj.GetComponentsInChildren<HurtBox>(true);
            for (int i = 0; i < hurtBoxes.Length; i++)
            {
                if (hurtBoxes[i] != null)
                {
                    hurtBoxes[i].healthComponent = pylonBody.healthComponent;
                    hurtBoxes[i].teamIndex = TeamIndex.Player;
                }
            }

            MonoBehaviour[] allScripts = activeBubbleShieldObj.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < allScripts.Length; i++)
            {
                MonoBehaviour mb = allScripts[i];
                if (mb == null) continue;
                string typeName = mb.GetType().Name;
                if (typeName.IndexOf("DestroyOnTimer", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    typeName.IndexOf("BeginRapidlyActivatingAndDeactivating", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    mb.enabled = false;
                    Destroy(mb);
                }
            }

            Transform[] allChildren = activeBubbleShieldObj.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < allChildren.Length; i++)
            {
                if (allChildren[i] != null && allChildren[i].gameObject != null && !allChildren[i].gameObject.activeSelf)
                {
                    allChildren[i].gameObject.SetActive(true);
                }
            }

            NetworkServer.Spawn(activeBubbleShieldObj);
        }

        private void SpawnRandomSurvivorAlly()
        {
            // Only survivor masters present in the catalog go into the draw; with none found the
            // method does nothing.
            List<MasterCatalog.MasterIndex> validSurvivors = new List<MasterCatalog.MasterIndex>();
            for (int i = 0; i < SurvivorMonsterMasterNames.Length; i++)
            {
                MasterCatalog.MasterIndex idx = MasterCatalog.FindMasterIndex(SurvivorMonsterMasterNames[i]);
                if (idx != MasterCatalog.MasterIndex.none) validSurvivors.Add(idx);
            }
            if (validSurvivors.Count == 0) return;

            MasterCatalog.MasterIndex survivorIndex = validSurvivors[UnityEngine.Random.Range(0, validSurvivors.Count)];
            GameObject masterPrefab = MasterCatalog.GetMasterPrefab(survivorIndex);
            if (masterPrefab == null) return;

            // A normalized random direction times 3.5 puts the ally on a 3.5 m circle around the
            // pylon before the ground snap.
            Vector2 circlePos = UnityEngine.Random.insideUnitCircle.normalized * 3.5f;
            Vector3 spawnPos = BiomassConstructorPlugin.SnapPositionToGround(transform.position + new Vector3(circlePos.x, 0f, circlePos.y), 1.2f);

            GameObject allyObj = Instantiate(masterPrefab, spawnPos, Quaternion.identity);
            // The marker carries the ally flag and the 40 s lifetime that RemainingLifetime
            // reports in the inspect panel.
            BiomassSummonMarker marker = allyObj.AddComponent<BiomassSummonMarker>();
            marker.isSurvivorAlly = true;
            marker.maxLifetime = SurvivorAllyLifetimeSeconds;

            InjectFollowLeaderDrivers(allyObj);

            CharacterMaster allyMaster = allyObj.GetComponent<CharacterMaster>();
            if (allyMaster != null)
            {
                // Team and owner are set before the network spawn, and the owner's items and
                // equipment are copied after it but before the body is spawned.
                allyMaster.teamIndex = TeamIndex.Player;
                if (allyMaster.minionOwnership != null && pylonBody != null && pylonBody.master != null)
                    allyMaster.minionOwnership.SetOwner(pylonBody.master);

                NetworkServer.Spawn(allyObj);

                if (ownerMaster != null && ownerMaster.inventory != null && allyMaster.inventory != null)
                {
                    CopySafeCombatItems(allyMaster.inventory, ownerMaster.inventory, true);
                }

                allyMaster.SpawnBodyHere();
                CharacterBody allyBody = allyMaster.GetBody();
                if (allyBody != null && allyBody.healthComponent != null && allyBody.healthComponent.alive)
                {
                    // 3.5 s of invincibility covers the ally's arrival.
                    allyBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, 3.5f);
                    if (BiomassConstructorPlugin.SpawnVfxPrefab != null)
                        EffectManager.SpawnEffect(BiomassConstructorPlugin.SpawnVfxPrefab, new EffectData { origin = spawnPos, scale = 3.2f }, true);
                    Util.PlaySound("Play_item_use_gummyClone_spawn", base.gameObject);

                    BaseAI allyAI = allyObj.GetComponent<BaseAI>();
                    if (allyAI != null)
                    {
                        if (ownerBody != null) allyAI.leader.gameObject = ownerBody.gameObject;
                        if (currentAttackTarget != null) allyAI.currentEnemy.gameObject = currentAttackTarget.gameObject;
                    }
                    ActiveSurvivorAllyMaster = allyMaster;
                    UpdateHudDisplay();
                }
                else
                {
                    // If no living body appeared, the marker purges the master;
                    // ActiveSurvivorAllyMaster stays null, so only the cooldown set in Update
                    // delays the next try.
                    marker.PurgeSelfFromServer();
                }
            }
        }

        /// <summary>
        /// Adds a driver that makes the unit sprint toward its leader without using a skill
        /// whenever it is at least 12 m away, needing neither line of sight nor ground contact.
        /// Without it the clone would have no rule for staying near the owner.
        /// </summary>
        private void InjectFollowLeaderDrivers(GameObject cloneMasterObj)
        {
            if (cloneMasterObj == null) return;

            AISkillDriver escortDriver = cloneMasterObj.AddComponent<AISkillDriver>();
            escortDriver.customName = "BiomassCloneEscortPlayer";
            escortDriver.skillSlot = SkillSlot.None;
            escortDriver.requireSkillReady = false;
            escortDriver.minDistance = 12f;
            escortDriver.maxDistance = float.PositiveInfinity;
            escortDriver.selectionRequiresTargetLoS = false;
            escortDriver.selectionRequiresOnGround = false;
            escortDriver.moveTargetType = AISkillDriver.TargetType.CurrentLeader;
            escortDriver.movementType = AISkillDriver.MovementType.ChaseMoveTarget;
            escortDriver.moveInputScale = 1.0f;
            escortDriver.aimType = AISkillDriver.AimType.AtMoveTarget;
            escortDriver.shouldSprint = true;
        }

        /// <summary>
        /// Tab held, as tracked in OnGUI, counts as open; otherwise the scoreboard object is looked
        /// up by name once, cached, and checked for being active.
        /// </summary>
        private bool IsScoreboardTabOpen()
        {
            if (isTabKeyHeld) return true;
            if (cachedScoreboardPanel == null)
            {
                GameObject sbObj = GameObject.Find("ScoreboardPanel");
                if (sbObj != null) cachedScoreboardPanel = sbObj.transform;
            }
            return cachedScoreboardPanel != null && cachedScoreboardPanel.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Reads keys and draws the pylon's screen UI; nothing is drawn while paused or once the
        /// pylon body is gone.
        /// </summary>
        private void OnGUI()
        {
            if (Time.timeScale <= 0.01f) return;
            if (pylonBody == null || pylonBody.healthComponent == null || !pylonBody.healthComponent.alive) return;
            EnsureStaticUiTextures();

            Event e = Event.current;
            if (e != null)
            {
                // Tab is tracked from raw key events so the inspect panel follows the key even
                // when the scoreboard object cannot be found.
                if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Tab) isTabKeyHeld = true;
                else if (e.type == EventType.KeyUp && e.keyCode == KeyCode.Tab) isTabKeyHeld = false;

                // E toggles the window only while focused with points waiting; Use marks the event
                // as handled so later GUI code ignores it.
                if (e.type == EventType.KeyDown && e.keyCode == KeyCode.E)
                {
                    if (isPlayerLookingOrNearPylon && PendingUpgradePoints > 0)
                    {
                        ToggleUpgradeWindow();
                        e.Use();
                    }
                }

                if (isUpgradeWindowOpen && PendingUpgradePoints > 0 && e.type == EventType.KeyDown)
                {
                    // With the window open, 1 to 3 on the number row or keypad buy a tier on that
                    // path and Escape closes the window.
                    if (e.keyCode == KeyCode.Alpha1 || e.keyCode == KeyCode.Keypad1) { SelectUpgradePath(1); e.Use(); }
                    else if (e.keyCode == KeyCode.Alpha2 || e.keyCode == KeyCode.Keypad2) { SelectUpgradePath(2); e.Use(); }
                    else if (e.keyCode == KeyCode.Alpha3 || e.keyCode == KeyCode.Keypad3) { SelectUpgradePath(3); e.Use(); }
                    else if (e.keyCode == KeyCode.Escape) { isUpgradeWindowOpen = false; Util.PlaySound("Play_UI_menuClick", base.gameObject); e.Use(); }
                }
            }

            // When focused, the prompt shows unless the inspect panel is up; the modal is drawn
            // over both while points remain.
            if (isPlayerLookingOrNearPylon && !isUpgradeWindowOpen && !IsScoreboardTabOpen()) DrawNativeChestStyleInteractText();
            if (isPlayerLookingOrNearPylon && IsScoreboardTabOpen() && !isUpgradeWindowOpen) DrawNativeTabInspectBox();
            if (isUpgradeWindowOpen && PendingUpgradePoints > 0) DrawSlateInspectStyleEvolutionModal();
        }

        /// <summary>
        /// Builds a fresh style from the current skin's label each call, with rich text on so color
        /// tags work.
        /// </summary>
        private GUIStyle CreateRor2LabelStyle(int size, Color textColor, bool wordWrap = false)
        {
            GUIStyle s = new GUIStyle(GUI.skin.label);
            s.fontSize = size;
            s.richText = true;
            s.wordWrap = wordWrap;
            s.normal.textColor = textColor;
            return s;
        }

        /// <summary>
        /// The shadow is drawn from plain text because color tags in the rich text would override
        /// the black shadow color; it sits 1.5 px down and right beneath the white main label.
        /// </summary>
        private void DrawShadowedRor2Text(Rect rect, string richText, string plainShadowText, int fontSize)
        {
            GUIStyle shadowStyle = CreateRor2LabelStyle(fontSize, new Color(0f, 0f, 0f, 0.9f), false);
            GUIStyle mainStyle = CreateRor2LabelStyle(fontSize, Color.white, false);
            GUI.Label(new Rect(rect.x + 1.5f, rect.y + 1.5f, rect.width, rect.height), "<b>" + plainShadowText + "</b>", shadowStyle);
            GUI.Label(rect, "<b>" + richText + "</b>", mainStyle);
        }

        private void DrawNativeChestStyleInteractText()
        {
            // The prompt sits 125 px right of and 28 px below screen center; the Tab line moves
            // down 23 px and in 12 px when the evolve line is above it.
            float cX = (Screen.width * 0.5f) + 125f;
            float cY = (Screen.height * 0.5f) + 28f;

            if (PendingUpgradePoints > 0)
            {
                string pointsLabel = (PendingUpgradePoints == 1) ? "1 Point" : $"{PendingUpgradePoints} Points";
                string richMainLabel = "<color=#F2C94C>E</color> Evolve Pylon (" + pointsLabel + ")";
                string plainShadowLabel = "E Evolve Pylon (" + pointsLabel + ")";
                DrawShadowedRor2Text(new Rect(cX, cY, 420f, 26f), richMainLabel, plainShadowLabel, 16);
                cY += 23f;
            }

            string tabRichLabel = "<color=#F2C94C>Tab</color> Inspect";
            string tabPlainLabel = "Tab Inspect";
            DrawShadowedRor2Text(new Rect(cX + (PendingUpgradePoints > 0 ? 12f : 0f), cY, 300f, 26f), tabRichLabel, tabPlainLabel, 16);
        }

        private void DrawNativeTabInspectBox()
        {
            // Counts living clones by display name, naming empty ones Clone, and joins them as
            // counts with names, separated by commas, or None when there are no living clones.
            Dictionary<string, int> translatedCounts = new Dictionary<string, int>();
            for (int i = 0; i < ActiveClones.Count; i++)
            {
                CharacterBody b = ActiveClones[i]?.GetBody();
                if (b != null && b.healthComponent != null && b.healthComponent.alive)
                {
                    string tName = b.GetDisplayName();
                    if (string.IsNullOrEmpty(tName)) tName = "Clone";
                    if (translatedCounts.ContainsKey(tName)) translatedCounts[tName]++;
                    else translatedCounts[tName] = 1;
                }
            }

            List<string> squadLines = new List<string>();
            foreach (var kvp in translatedCounts) squadLines.Add($"{kvp.Value}x {kvp.Key}");
            string squadList = squadLines.Count > 0 ? string.Join(", ", squadLines) : "None";

            int reqNext = GetRequiredBiomassForNextLevel(SavedLevel);
            // Shows MAX at level 30; otherwise the rounded-down total against the next level's
            // threshold, for example 15/18 at level 2.
            string biomassLabel = (SavedLevel >= MaxPylonLevel) ? "MAX" : $"{Mathf.FloorToInt(SavedBiomass)}/{reqNext}";
            int maxClones = GetMaxCloneCapacity();
            int elitePercent = Mathf.RoundToInt(GetEliteSpawnChance() * 100f);
            int turretTarget = GetTargetGuardTurretCount();
            float healRadius = GetHealRadius();

            // The panel is at most 820 px wide and 64% of the screen, centered, with its top about
            // a third of the way down.
            float bw = Mathf.Min(820f, Screen.width * 0.64f);
            float bh = 128f;
            float bx = (Screen.width - bw) * 0.5f;
            float by = Screen.height * 0.355f;
            Rect borderRect = new Rect(bx, by, bw, bh);
            if (s_texInspectBorderLight != null) GUI.DrawTexture(borderRect, s_texInspectBorderLight);

            Rect slateRect = new Rect(borderRect.x + 2f, borderRect.y + 2f, borderRect.width - 4f, borderRect.height - 4f);
            if (s_texInspectSlateBg != null) GUI.DrawTexture(slateRect, s_texInspectSlateBg);

            float iconSz = 96f;
            Rect iconRect = new Rect(slateRect.x + 16f, slateRect.y + 14f, iconSz, iconSz);
            if (s_texInspectRecessDark != null) GUI.DrawTexture(iconRect, s_texInspectRecessDark);
            DrawCornerBrackets(iconRect, 8f, 2f, s_texMutedBorder);
            if (BiomassConstructorPlugin.CustomPylonIconTex != null) GUI.DrawTexture(new Rect(iconRect.x + 6f, iconRect.y + 6f, iconSz - 12f, iconSz - 12f), BiomassConstructorPlugin.CustomPylonIconTex);

            float rStartX = iconRect.xMax + 20f;
            float rMaxW = slateRect.width - (iconRect.width + 52f);

            string titleText = PendingUpgradePoints > 0 ? $"Constructor Pylon [Lv. {SavedLevel}/{MaxPylonLevel}]  [{PendingUpgradePoints} Evolution Ready]" : $"Constructor Pylon [Lv. {SavedLevel}/{MaxPylonLevel}]";
            string titleRichText = PendingUpgradePoints > 0 ? $"Constructor Pylon <color=#7CE882>[Lv. {SavedLevel}/{MaxPylonLevel}]</color>   <color=#F2C94C>[{PendingUpgradePoints} Evolution Ready]</color>" : $"Constructor Pylon <color=#7CE882>[Lv. {SavedLevel}/{MaxPylonLevel}]</color>";
            DrawShadowedRor2Text(new Rect(rStartX, slateRect.y + 12f, rMaxW, 26f), titleRichText, titleText, 19);

            GUIStyle lineStyle = CreateRor2LabelStyle(13, new Color(0.92f, 0.94f, 0.97f), false);

            string line1 = "Biomass: <color=#7CE882>" + biomassLabel + "</color>   •   " +
                           $"Cycle: <color=#F2C94C>{GetCloneInterval():0.0}s</color>   •   " +
                           $"Clones: <color=#5CE1E6>{ActiveClones.Count}/{maxClones}</color>   •   " +
                           $"Elite: <color=#FF766B>{elitePercent}%</color>   •   " +
                           $"Armor: <color=#F2C94C>{pylonBody.armor:0}</color>";

            string line2 = $"Paths: <color=#FF766B>Apex {PathA_ApexRank}/{MaxPathTier}</color>  |  " +
                           $"<color=#5CE1E6>Fortress {PathB_FortressRank}/{MaxPathTier}</color>  |  " +
                           $"<color=#7CE882>Nexus {PathC_NexusRank}/{MaxPathTier}</color>";
            if (turretTarget > 0) line2 += $"   •   Guards: <color=#5CE1E6>{ActiveGuardTurrets.Count}/{turretTarget}</color>";
            if (healRadius > 0f)
            {
                // Mirrors the ward rates in PulseHealingZone: 3.5% at Nexus rank 2 and 5.5% from
                // rank 3.
                float healPercent = PathC_NexusRank >= 3 ? 5.5f : 3.5f;
                line2 += $"   •   Ward: <color=#7CE882>{healRadius:0}m ({healPercent:0.#}%/s)</color>";
            }
            if (PathB_FortressRank >= 3)
            {
                string shieldText = (activeBubbleShieldObj != null) ? "<color=#5CE1E6>Shield: Active</color>" : "<color=#F2C94C>Shield: Recharging (2s)</color>";
                line2 += $"   •   {shieldText}";
            }
            if (PathB_FortressRank >= 5)
            {
                line2 += "   •   <color=#5CE1E6>Microbots: Active</color>";
            }
            if (PathA_ApexRank >= 5)
            {
                if (ActiveSurvivorAllyMaster != null && ActiveSurvivorAllyMaster.GetBody() != null)
                {
                    BiomassSummonMarker allyMarker = ActiveSurvivorAllyMaster.GetComponent<BiomassSummonMarker>();
                    // Shows 0 s when the ally has no marker to read its lifetime from.
                    float lifeLeft = (allyMarker != null) ? allyMarker.RemainingLifetime : 0f;
                    line2 += $"   •   Survivor: <color=#7CE882>{ActiveSurvivorAllyMaster.GetBody().GetDisplayName()} ({lifeLeft:0}s)</color>";
                }
                else
                {
                    line2 += $"   •   Survivor CD: <color=#F2C94C>{Mathf.CeilToInt(SurvivorSummonCooldownTimer)}s</color>";
                }
            }

            string line3 = $"Squad: <color=#F2C94C>{squadList}</color>";

            GUI.Label(new Rect(rStartX, slateRect.y + 44f, rMaxW, 22f), line1, lineStyle);
            GUI.Label(new Rect(rStartX, slateRect.y + 68f, rMaxW, 22f), line2, lineStyle);
            GUI.Label(new Rect(rStartX, slateRect.y + 92f, rMaxW, 22f), line3, lineStyle);
        }

        /// <summary>
        /// Draws two strips at each of the four corners, one horizontal and one vertical, each len
        /// long and thick wide.
        /// </summary>
        private void DrawCornerBrackets(Rect r, float len, float thick, Texture2D tex)
        {
            if (tex == null) return;
            GUI.DrawTexture(new Rect(r.x, r.y, len, thick), tex);
            GUI.DrawTexture(new Rect(r.x, r.y, thick, len), tex);
            GUI.DrawTexture(new Rect(r.x + r.width - len, r.y, len, thick), tex);
            GUI.DrawTexture(new Rect(r.x + r.width - thick, r.y, thick, len), tex);
            GUI.DrawTexture(new Rect(r.x, r.y + r.height - thick, len, thick), tex);
            GUI.DrawTexture(new Rect(r.x, r.y + r.height - len, thick, len), tex);
            GUI.DrawTexture(new Rect(r.x + r.width - len, r.y + r.height - thick, len, thick), tex);
            GUI.DrawTexture(new Rect(r.x + r.width - thick, r.y + r.height - len, thick, len), tex);
        }

        /// <summary>
        /// Draws a frame of four strips along the rectangle's edges.
        /// </summary>
        private void DrawWireframeBorder(Rect r, float thick, Texture2D tex)
        {
            if (tex == null) return;
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, thick), tex);
            GUI.DrawTexture(new Rect(r.x, r.y + r.height - thick, r.width, thick), tex);
            GUI.DrawTexture(new Rect(r.x, r.y, thick, r.height), tex);
            GUI.DrawTexture(new Rect(r.x + r.width - thick, r.y, thick, r.height), tex);
        }

        /// <summary>
        /// Marks tiers up to the current rank as done, the next one as the one to buy, and the rest
        /// as locked, separated by blank lines. Example: rank 2 gives T1 and T2 ticked, T3
        /// highlighted, T4 and T5 greyed; rank 5 ticks all five.
        /// </summary>
        private string FormatTierListDescription(int currentRank, string[] tierStats)
        {
            string res = "";
            for (int i = 0; i < tierStats.Length; i++)
            {
                int tier = i + 1;
                string tLine;
                if (tier <= currentRank)
                    tLine = $"<color=#7CE882>✓ T{tier}: {tierStats[i]}</color>";
                else if (tier == currentRank + 1)
                    tLine = $"<color=#F2C94C><b>► T{tier}: {tierStats[i]}</b></color>";
                else
                    tLine = $"<color=#8A94A0>• T{tier}: {tierStats[i]}</color>";
                res += (i == 0) ? tLine : "\n\n" + tLine;
            }
            return res;
        }

        private string GetPathAUpgradeDescription(int currentRank)
        {
            return FormatTierListDescription(currentRank, new[] {
                "+15% Clone Move & Attack Speed",
                "6% Elite Chance, +15% Clone Damage",
                "12% Elite Chance, +1 Max Clone",
                "18% Elite Chance, -0.8s Spawn Cycle",
                "25% Elite, Summons Survivor (40s / 100s CD)"
            });
        }

        private string GetPathBUpgradeDescription(int currentRank)
        {
            return FormatTierListDescription(currentRank, new[] {
                "+60 Pylon Armor, 2.5% HP/s Self-Repair",
                "2 Guard Turrets (Level-Scaled Stats)",
                "Infinite Bubble Shield, +90 Pylon Armor",
                "4 Guard Turrets, +35% Turret Attack Speed",
                "Pylon Defensive Microbots, +120 Armor"
            });
        }

        private string GetPathCUpgradeDescription(int currentRank)
        {
            return FormatTierListDescription(currentRank, new[] {
                "4.5s Spawn Invulnerability, +20% Clone HP",
                "18m Healing Ward (3.5% Max HP/s)",
                "24m Healing Ward (5.5% Max HP/s)",
                "28m Ward, +3% Max HP/s Barrier",
                "7.0s Invuln, +5%/s Barrier, Cleanse (3s)"
            });
        }

        /// <summary>
        /// Draws the centered 820 by 385 upgrade window with one card per path and a cancel button;
        /// a click on a card buys its next tier through SelectUpgradePath.
        /// </summary>
        private void DrawSlateInspectStyleEvolutionModal()
        {
            float bw = 820f;
            float bh = 385f;
            float bx = (Screen.width - bw) * 0.5f;
            float by = (Screen.height - bh) * 0.5f;

            Rect borderRect = new Rect(bx, by, bw, bh);
            if (s_texInspectBorderLight != null) GUI.DrawTexture(borderRect, s_texInspectBorderLight);

            Rect slateRect = new Rect(borderRect.x + 2f, borderRect.y + 2f, borderRect.width - 4f, borderRect.height - 4f);
            if (s_texInspectSlateBg != null) GUI.DrawTexture(slateRect, s_texInspectSlateBg);

            Rect iconRect = new Rect(slateRect.x + 18f, slateRect.y + 14f, 44f, 44f);
            if (s_texInspectRecessDark != null) GUI.DrawTexture(iconRect, s_texInspectRecessDark);
            DrawCornerBrackets(iconRect, 6f, 1.5f, s_texMutedBorder);
            if (BiomassConstructorPlugin.CustomPylonIconTex != null) GUI.DrawTexture(new Rect(iconRect.x + 4f, iconRect.y + 4f, 36f, 36f), BiomassConstructorPlugin.CustomPylonIconTex);

            string headLine = $"Constructor Pylon — Evolution Matrix [Lv. {SavedLevel}/{MaxPylonLevel}]";
            string headLineRich = $"Constructor Pylon — Evolution Matrix <color=#7CE882>[Lv. {SavedLevel}/{MaxPylonLevel}]</color>";
            DrawShadowedRor2Text(new Rect(iconRect.xMax + 14f, slateRect.y + 13f, bw - 95f, 26f), headLineRich, headLine, 18);

            GUIStyle infoStyle = CreateRor2LabelStyle(13, new Color(0.88f, 0.92f, 0.96f), false);
            GUI.Label(new Rect(iconRect.xMax + 14f, slateRect.y + 37f, bw - 95f, 20f), $"Available Points: <color=#F2C94C><b>{PendingUpgradePoints}</b></color>   •   +1 Point every 5 levels (Lv. 5, 10, 15, 20, 25, 30)", infoStyle);

            float cardW = 246f;
            float cardH = 252f;
            float cardY = slateRect.y + 68f;

            int hoveredIdx = -1;

            if (DrawSlateInspectCard(new Rect(slateRect.x + 18f, cardY, cardW, cardH), s_texRedRarity, "[1] APEX GENETICS", PathA_ApexRank, GetPathAUpgradeDescription(PathA_ApexRank), 1, ref hoveredIdx)) SelectUpgradePath(1);
            if (DrawSlateInspectCard(new Rect(slateRect.x + 285f, cardY, cardW, cardH), s_texBlueRarity, "[2] FORTRESS MATRIX", PathB_FortressRank, GetPathBUpgradeDescription(PathB_FortressRank), 2, ref hoveredIdx)) SelectUpgradePath(2);
            if (DrawSlateInspectCard(new Rect(slateRect.x + 552f, cardY, cardW, cardH), s_texGreenRarity, "[3] SYMBIOTIC NEXUS", PathC_NexusRank, GetPathCUpgradeDescription(PathC_NexusRank), 3, ref hoveredIdx)) SelectUpgradePath(3);

            // The hover sound plays once when the pointer enters a card, and leaving all cards
            // only resets the remembered index.
            if (hoveredIdx != lastHoveredCard)
            {
                if (hoveredIdx != -1)
                {
                    Util.PlaySound("Play_UI_menuHover", base.gameObject);
                }
                lastHoveredCard = hoveredIdx;
            }

            // The cancel button is 190 px wide, centered near the bottom; an invisible button over
            // it closes the window on click.
            Rect escRect = new Rect(bx + (bw - 190f) * 0.5f, by + bh - 46f, 190f, 30f);
            bool escHover = escRect.Contains(Event.current != null ? Event.current.mousePosition : Vector2.zero);
            if (s_texInspectRecessDark != null) GUI.DrawTexture(escRect, escHover ? s_texInspectCardHover : s_texInspectRecessDark);
            DrawCornerBrackets(escRect, 7f, 1.5f, escHover ? s_texGoldBorder : s_texInspectBorderLight);

            GUIStyle escStyle = CreateRor2LabelStyle(13, escHover ? new Color(1f, 0.92f, 0.45f) : Color.white, false);
            GUI.Label(new Rect(escRect.x + 42f, escRect.y + 6f, 120f, 20f), "<b>Cancel [ESC / E]</b>", escStyle);

            if (GUI.Button(escRect, GUIContent.none, GUIStyle.none)) { isUpgradeWindowOpen = false; Util.PlaySound("Play_UI_menuClick", base.gameObject); }
        }

        /// <summary>
        /// Draws one path card and returns true when it is clicked. A maxed card cannot be hovered,
        /// shows a MAXED pill and returns false before its button is created, so it cannot be
        /// bought from.
        /// </summary>
        private bool DrawSlateInspectCard(Rect rect, Texture2D accentTex, string title, int currentRank, string desc, int index, ref int hoveredIdx)
        {
            bool isMaxed = currentRank >= MaxPathTier;
            Vector2 mPos = Event.current != null ? Event.current.mousePosition : Vector2.zero;
            bool isHover = !isMaxed && rect.Contains(mPos);

            if (isHover) hoveredIdx = index;

            if (s_texInspectRecessDark != null) GUI.DrawTexture(rect, isHover ? s_texInspectCardHover : s_texInspectRecessDark);
            DrawCornerBrackets(rect, 9f, isHover ? 2f : 1.5f, isHover ? s_texGoldBorder : s_texMutedBorder);

            if (accentTex != null) GUI.DrawTexture(new Rect(rect.x + 2f, rect.y + 2f, rect.width - 4f, 4f), accentTex);

            GUIStyle titleStyle = CreateRor2LabelStyle(14, isHover ? new Color(1f, 0.92f, 0.45f) : Color.white, false);
            GUIStyle descStyle = CreateRor2LabelStyle(11, new Color(0.90f, 0.93f, 0.96f), true);

            GUI.Label(new Rect(rect.x + 12f, rect.y + 12f, rect.width - 24f, 20f), "<b>" + title + "</b>", titleStyle);

            // Five segments 40 px wide on a 45 px step, filled with the path color up to the
            // current rank.
            for (int r = 0; r < MaxPathTier; r++)
            {
                Rect segRect = new Rect(rect.x + 12f + (r * 45f), rect.y + 36f, 40f, 8f);
                Texture2D segTex = r < currentRank ? accentTex : s_texInspectSlateBg;
                if (segTex != null) GUI.DrawTexture(segRect, segTex);
                DrawWireframeBorder(segRect, 1f, s_texMutedBorder);
            }

            if (s_texMutedBorder != null) GUI.DrawTexture(new Rect(rect.x + 12f, rect.y + 52f, rect.width - 24f, 1f), s_texMutedBorder);
            GUI.Label(new Rect(rect.x + 12f, rect.y + 60f, rect.width - 24f, 148f), desc, descStyle);

            Rect pill = new Rect(rect.x + 12f, rect.y + rect.height - 34f, rect.width - 24f, 22f);
            if (isMaxed)
            {
                if (s_texInspectSlateBg != null) GUI.DrawTexture(pill, s_texInspectSlateBg);
                GUIStyle maxedStyle = CreateRor2LabelStyle(11, new Color(0.95f, 0.82f, 0.30f), false);
                GUI.Label(new Rect(pill.x + 52f, pill.y + 3f, pill.width - 56f, 18f), $"<b>MAXED ({MaxPathTier}/{MaxPathTier})</b>", maxedStyle);
                return false;
            }

            if (accentTex != null && isHover) GUI.DrawTexture(pill, accentTex);
            else if (s_texInspectSlateBg != null) GUI.DrawTexture(pill, s_texInspectSlateBg);
            DrawWireframeBorder(pill, 1f, isHover ? s_texWhiteLine : s_texMutedBorder);

            GUIStyle unlockStyle = CreateRor2LabelStyle(11, isHover ? Color.black : Color.white, false);
            GUI.Label(new Rect(pill.x + 42f, pill.y + 3f, pill.width - 46f, 18f), $"<b>UNLOCK TIER {currentRank + 1} [{index}]</b>", unlockStyle);
            // An invisible button covering the whole card turns a click anywhere on it into the
            // purchase.
            return GUI.Button(rect, GUIContent.none, GUIStyle.none);
        }

        /// <summary>
        /// Spends one point on a path unless no points remain or that path is already at tier 5.
        /// Index 1 is Apex, 2 is Fortress, and any other value goes to Nexus; the callers here pass
        /// 1 to 3. Reapplying stats afterwards makes new turrets, shields, wards and armor take
        /// effect at once.
        /// </summary>
        private void SelectUpgradePath(int pathIndex)
        {
            if (PendingUpgradePoints <= 0) return;
            if (pathIndex == 1 && PathA_ApexRank >= MaxPathTier) return;
            if (pathIndex == 2 && PathB_FortressRank >= MaxPathTier) return;
            if (pathIndex == 3 && PathC_NexusRank >= MaxPathTier) return;

            PendingUpgradePoints--;
            if (pathIndex == 1)
            {
                PathA_ApexRank++;
                // Survivor spawns 2 seconds after unlocking Tier 5 Apex Genetics
                if (PathA_ApexRank == 5)
                {
                    SurvivorSummonCooldownTimer = 2.0f;
                }
            }
            else if (pathIndex == 2) PathB_FortressRank++;
            else PathC_NexusRank++;

            Util.PlaySound("Play_item_proc_extraLife", base.gameObject);

            // Spending the last point closes the window.
            if (PendingUpgradePoints <= 0) isUpgradeWindowOpen = false;

            ApplyLevelAndPathStats();
            if (BiomassConstructorPlugin.SpawnVfxPrefab != null && pylonBody != null)
            {
                EffectManager.SpawnEffect(BiomassConstructorPlugin.SpawnVfxPrefab, new EffectData { origin = pylonBody.corePosition, scale = 3.5f }, true);
            }
            UpdateHudDisplay();
        }

        /// <summary>
        /// Recomputes pylon armor and brings rank-driven features in line. Armor is 10 per level
        /// plus 60 per Fortress rank, plus 120 at rank 5. Examples: level 5 with Fortress 3 gives
        /// 50 + 180 = 230; level 10 with Fortress 5 gives 100 + 300 + 120 = 520.
        /// </summary>
        private void ApplyLevelAndPathStats()
        {
            if (pylonBody == null) return;
            float bonusArmor = (PathB_FortressRank * 60f) + (PathB_FortressRank >= 5 ? 120f : 0f);
            pylonBody.baseArmor = (SavedLevel * 10f) + bonusArmor;
            pylonBody.MarkAllStatsDirty();

            if (pylonBody.master != null && pylonBody.master.inventory != null)
            {
                EnsurePylonExclusiveMicrobots(pylonBody.master.inventory);
            }

            if (PathB_FortressRank >= 3 && activeBubbleShieldObj == null)
            {
                SpawnInfiniteBubbleShield();
            }

            if (GetTargetGuardTurretCount() > 0) MaintainGuardTurrets();
            UpdateNativeHealingZoneVisual();
            RefreshThrusterDominantColor();
        }

        /// <summary>
        /// Heals each living player-team body inside the radius, the pylon included, by 3.5% of max
        /// health at Nexus rank 2 or 5.5% from rank 3, and from rank 4 also adds barrier of 3% of
        /// max health, 5% at rank 5. Distances are compared squared to avoid a square root.
        /// </summary>
        private void PulseHealingZone()
        {
            float radius = GetHealRadius();
            if (radius <= 0f) return;

            float percentTick = PathC_NexusRank >= 3 ? 0.055f : 0.035f;
            float barrierTickPercent = PathC_NexusRank >= 5 ? 0.05f : (PathC_NexusRank >= 4 ? 0.03f : 0.0f);
            float rSqr = radius * radius;

            var readOnlyBodies = CharacterBody.readOnlyInstancesList;
            for (int i = 0; i < readOnlyBodies.Count; i++)
            {
                CharacterBody b = readOnlyBodies[i];
                if (b == null || b.teamComponent == null || b.teamComponent.teamIndex != TeamIndex.Player) continue;
                if (b.healthComponent == null || !b.healthComponent.alive) continue;

                if ((b.corePosition - transform.position).sqrMagnitude <= rSqr)
                {
                    b.healthComponent.HealFraction(percentTick, default(ProcChainMask));
                    if (barrierTickPercent > 0f) b.healthComponent.AddBarrier(b.maxHealth * barrierTickPercent);
                    if (BiomassConstructorPlugin.HealVfxPrefab != null)
                    {
                        EffectManager.SpawnEffect(BiomassConstructorPlugin.HealVfxPrefab, new EffectData { origin = b.corePosition, scale = 1.2f }, true);
                    }
                }
            }
        }

        /// <summary>
        /// Calls CleanseBody on each living player-team body within the ward radius; it is only
        /// reached from Nexus rank 5, when the radius is 28 m.
        /// </summary>
        private void PulseCleanseZone()
        {
            float radius = GetHealRadius();
            if (radius <= 0f) return;

            float rSqr = radius * radius;
            var readOnlyBodies = CharacterBody.readOnlyInstancesList;
            for (int i = 0; i < readOnlyBodies.Count; i++)
            {
                CharacterBody b = readOnlyBodies[i];
                if (b == null || b.teamComponent == null || b.teamComponent.teamIndex != TeamIndex.Player) continue;
                if (b.healthComponent == null || !b.healthComponent.alive) continue;

                if ((b.corePosition - transform.position).sqrMagnitude <= rSqr)
                {
                    RoR2.Util.CleanseBody(b, true, false, false, true, true, false);
                }
            }
        }

        /// <summary>
        /// Tops the guard turret list up to the target count. The first master name is tried, then
        /// the second; each new turret takes the next of four diagonal spots 3.8 m out on both
        /// axes, chosen by the current list size modulo 4.
        /// </summary>
        private void MaintainGuardTurrets()
        {
            int desired = GetTargetGuardTurretCount();
            if (desired <= 0 || ActiveGuardTurrets.Count >= desired) return;

            MasterCatalog.MasterIndex turretIndex = MasterCatalog.FindMasterIndex("Turret1Master");
            if (turretIndex == MasterCatalog.MasterIndex.none) turretIndex = MasterCatalog.FindMasterIndex("EngiTurretMaster");

            GameObject turretPrefab = MasterCatalog.GetMasterPrefab(turretIndex);
            if (turretPrefab == null) return;

            Vector3[] offsets = new[] { 
                new Vector3(3.8f, 0f, 3.8f), 
                new Vector3(-3.8f, 0f, -3.8f), 
                new Vector3(-3.8f, 0f, 3.8f), 
                new Vector3(3.8f, 0f, -3.8f) 
            };
            while (ActiveGuardTurrets.Count < desired)
            {
                int idx = ActiveGuardTurrets.Count;
                Vector3 spawnPos = BiomassConstructorPlugin.SnapPositionToGround(transform.position + offsets[idx % 4], 0.05f);
                GameObject turretObj = Instantiate(turretPrefab, spawnPos, Quaternion.identity);
                BiomassSummonMarker marker = turretObj.AddComponent<BiomassSummonMarker>();
                marker.isGuardTurret = true;
                marker.linkedPylonBody = pylonBody;

                CharacterMaster turretMaster = turretObj.GetComponent<CharacterMaster>();
                // Stops when the prefab has no CharacterMaster, because the list would never grow
                // and the loop would not end.
                if (turretMaster == null) break;

                turretMaster.teamIndex = TeamIndex.Player;
                if (turretMaster.minionOwnership != null && pylonBody != null && pylonBody.master != null)
                    turretMaster.minionOwnership.SetOwner(pylonBody.master);

                NetworkServer.Spawn(turretObj);
                if (turretMaster.inventory != null)
                {
                    // Turrets scale with level: BoostHp equal to the level and BoostDamage equal
                    // to half of it, at least 1. Example: level 9 gives 9 and 4.
                    if (RoR2Content.Items.BoostHp != null) turretMaster.inventory.GiveItem(RoR2Content.Items.BoostHp, SavedLevel);
                    if (RoR2Content.Items.BoostDamage != null) turretMaster.inventory.GiveItem(RoR2Content.Items.BoostDamage, Mathf.Max(1, SavedLevel / 2));
                }

                turretMaster.SpawnBodyHere();
                CharacterBody turretBody = turretMaster.GetBody();
                if (turretBody != null)
                {
                    if (PathB_FortressRank >= 4)
                    {
                        // From Fortress rank 4 each new turret gets 1.35 times attack speed and 45
                        // more armor; turrets spawned before the rank rose keep their old stats.
                        turretBody.baseAttackSpeed *= 1.35f;
                        turretBody.baseArmor += 45f;
                    }

                    if (nativeTurretMaterial != null)
                    {
                        if (turretBody.modelLocator?.modelTransform != null)
                        {
                            SkinnedMeshRenderer[] smrs = turretBody.modelLocator.modelTransform.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                            for (int i = 0; i < smrs.Length; i++)
                            {
                                SkinnedMeshRenderer smr = smrs[i];
                                if (smr != null && smr.GetComponentInParent<ItemDisplay>() == null)
                                {
                                    smr.sharedMaterial = nativeTurretMaterial;
                                }
                            }
                        }
                    }

                    CharacterDeathBehavior deathBehavior = turretBody.GetComponent<CharacterDeathBehavior>();
                    // Replacing the death state gives turrets the generic death handling.
                    if (deathBehavior != null) deathBehavior.deathState = new SerializableEntityStateType(typeof(GenericCharacterDeath));
                }

                ActiveGuardTurrets.Add(turretMaster);
            }
        }

        /// <summary>
        /// Any living body not on the player team counts as an enemy, whatever its AI.
        /// </summary>
        private bool IsEnemyValidToAttack(CharacterBody body)
        {
            if (body == null || body.teamComponent == null || body.teamComponent.teamIndex == TeamIndex.Player) return false;
            if (body.healthComponent == null || !body.healthComponent.alive) return false;
            return true;
        }

        /// <summary>
        /// Excludes enemies without a master, champions, bosses, anything above 1800 base health,
        /// near-stationary bodies with neither a motor nor a rigidbody, and any name matching the
        /// ignore list.
        /// </summary>
        private bool IsEnemyValidForCloning(CharacterBody body)
        {
            if (!IsEnemyValidToAttack(body) || body.master == null) return false;
            if (body.isChampion || body.isBoss || body.baseMaxHealth > 1800f) return false;
            if (body.baseMoveSpeed <= 0.5f && body.characterMotor == null && body.rigidbody == null) return false;

            string bName = body.name ?? "";
            string mName = body.master.name ?? "";
            string dispName = body.GetDisplayName() ?? "";

            for (int i = 0; i < IgnoredCloneKeywords.Length; i++)
            {
                string kw = IgnoredCloneKeywords[i];
                if (bName.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    mName.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    dispName.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// One pass over all bodies finds three things: the nearest enemy to the pylon, which
        /// becomes the attack target; the nearest clonable enemy to the pylon; and the nearest
        /// clonable enemy to the owner. The clone choice updates LastValidMasterIndex and the
        /// hologram, and clones are then pointed at the attack target.
        /// </summary>
        private void FindTargetGlobalAndDirectClones()
        {
            CharacterBody nearestClonable = null;
            float nearestSqrDist = float.MaxValue;
            CharacterBody nearestToOwner = null;
            float nearestToOwnerSqrDist = float.MaxValue;
            CharacterBody closestAnyEnemy = null;
            float closestAnySqrDist = float.MaxValue;

            var readOnlyBodies = CharacterBody.readOnlyInstancesList;
            for (int i = 0; i < readOnlyBodies.Count; i++)
            {
                CharacterBody b = readOnlyBodies[i];
                if (!IsEnemyValidToAttack(b)) continue;

                float sqrDist = (b.corePosition - transform.position).sqrMagnitude;
                if (sqrDist < closestAnySqrDist)
                {
                    closestAnySqrDist = sqrDist;
                    closestAnyEnemy = b;
                }

                if (IsEnemyValidForCloning(b))
                {
                    if (sqrDist < nearestSqrDist)
                    {
                        nearestSqrDist = sqrDist;
                        nearestClonable = b;
                    }

                    if (ownerBody != null)
                    {
                        float ownerSqrDist = (b.corePosition - ownerBody.corePosition).sqrMagnitude;
                        if (ownerSqrDist < nearestToOwnerSqrDist)
                        {
                            nearestToOwnerSqrDist = ownerSqrDist;
                            nearestToOwner = b;
                        }
                    }
                }
            }

            currentAttackTarget = closestAnyEnemy;
            CharacterBody chosenTargetForClone = nearestClonable;
            // 3600 is 60 m squared. When the nearest clonable enemy is more than 60 m from the
            // pylon, the one nearest the owner is preferred if there is one.
            if (nearestClonable == null || nearestSqrDist > 3600f) 
            {
                chosenTargetForClone = nearestToOwner ?? nearestClonable;
            }
            
            if (chosenTargetForClone != null && chosenTargetForClone.master != null)
            {
                LastValidMasterIndex = chosenTargetForClone.master.masterIndex;
                UpdateTargetHologram(chosenTargetForClone);
            }

            DirectClonesToTarget(currentAttackTarget); 
        }

        /// <summary>
        /// Keeps clones and the ally on the owner as leader and hands them the target only when
        /// their current enemy is missing or dead, so a unit already fighting keeps its own foe.
        /// </summary>
        private void DirectClonesToTarget(CharacterBody target)
        {
            for (int i = 0; i < ActiveClones.Count; i++)
            {
                CharacterMaster m = ActiveClones[i];
                if (m == null) continue;
                BaseAI ai = m.GetComponent<BaseAI>();
                if (ai != null)
                {
                    if (ownerBody != null) ai.leader.gameObject = ownerBody.gameObject;
                    
                    if (target != null)
                    {
                        if (ai.currentEnemy.gameObject == null || !ai.currentEnemy.characterBody || !ai.currentEnemy.characterBody.healthComponent.alive)
                        {
                            ai.currentEnemy.gameObject = target.gameObject;
                        }
                    }
                }
            }

            if (ActiveSurvivorAllyMaster != null)
            {
                BaseAI ai = ActiveSurvivorAllyMaster.GetComponent<BaseAI>();
                if (ai != null)
                {
                    if (ownerBody != null) ai.leader.gameObject = ownerBody.gameObject;
                    
                    if (target != null)
                    {
                        if (ai.currentEnemy.gameObject == null || !ai.currentEnemy.characterBody || !ai.currentEnemy.characterBody.healthComponent.alive)
                        {
                            ai.currentEnemy.gameObject = target.gameObject;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses the remembered master when there is one; otherwise the first catalog name is tried,
        /// then the second, and none is returned if both are missing.
        /// </summary>
        private MasterCatalog.MasterIndex GetSafeCloneMasterIndex()
        {
            if (LastValidMasterIndex != MasterCatalog.MasterIndex.none) return LastValidMasterIndex;

            MasterCatalog.MasterIndex fallbackIndex = MasterCatalog.FindMasterIndex("GolemMaster");
            if (fallbackIndex == MasterCatalog.MasterIndex.none) fallbackIndex = MasterCatalog.FindMasterIndex("LemurianMaster");
            return fallbackIndex;
        }

        /// <summary>
        /// Spawns one clone of the remembered enemy type near the pylon, makes it a player-team
        /// minion of the pylon master, copies the owner's items and equipment, may turn it elite,
        /// then scales its stats by level and path ranks before adding it to ActiveClones.
        /// </summary>
        private void SpawnClone()
        {
            MasterCatalog.MasterIndex cloneIndex = GetSafeCloneMasterIndex();
            if (cloneIndex == MasterCatalog.MasterIndex.none) return;

            GameObject masterPrefab = MasterCatalog.GetMasterPrefab(cloneIndex);
            if (masterPrefab == null) return;

            // A random direction at 2.5 to 4.5 m from the pylon, before the ground snap.
            Vector2 circlePos = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(2.5f, 4.5f);
            Vector3 spawnPos = BiomassConstructorPlugin.SnapPositionToGround(transform.position + new Vector3(circlePos.x, 0f, circlePos.y), 1.2f);

            GameObject cloneObj = Instantiate(masterPrefab, spawnPos, Quaternion.identity);
            BiomassSummonMarker marker = cloneObj.AddComponent<BiomassSummonMarker>();
            marker.isCloneUnit = true;

            InjectFollowLeaderDrivers(cloneObj);

            CharacterMaster cloneMaster = cloneObj.GetComponent<CharacterMaster>();
            if (cloneMaster != null)
            {
                cloneMaster.teamIndex = TeamIndex.Player;
                if (cloneMaster.minionOwnership != null && pylonBody != null && pylonBody.master != null)
                    cloneMaster.minionOwnership.SetOwner(pylonBody.master);

                NetworkServer.Spawn(cloneObj);
                if (ownerMaster != null && ownerMaster.inventory != null && cloneMaster.inventory != null)
                {
                    CopySafeCombatItems(cloneMaster.inventory, ownerMaster.inventory, true);
                }

                // The elite roll happens before the body spawns so the affix equipment is in the
                // inventory when it does; the matching buff is added once the body exists.
                bool spawnElite = UnityEngine.Random.value <= GetEliteSpawnChance();
                BuffDef activeEliteBuff = null;
                if (spawnElite && cloneMaster.inventory != null)
                {
                    activeEliteBuff = AssignTrueEliteEquipment(cloneMaster.inventory);
                }

                cloneMaster.SpawnBodyHere();
                CharacterBody cloneBody = cloneMaster.GetBody();
                if (cloneBody != null && cloneBody.healthComponent != null && cloneBody.healthComponent.alive)
                {
                    if (BiomassConstructorPlugin.SpawnVfxPrefab != null)
                        EffectManager.SpawnEffect(BiomassConstructorPlugin.SpawnVfxPrefab, new EffectData { origin = spawnPos, scale = 2.6f }, true);

                    // Spawn invincibility is 3 s, 4.5 s from Nexus rank 1 and 7 s at rank 5.
                    float invulDur = 3.0f + (PathC_NexusRank >= 1 ? 1.5f : 0f) + (PathC_NexusRank >= 5 ? 2.5f : 0f);
                    cloneBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, invulDur);

                    if (activeEliteBuff != null)
                    {
                        cloneBody.AddBuff(activeEliteBuff);
                    }

                    DisableFriendlySacrificeSkills(cloneBody);

                    // The level factor is 0.70 + 0.02 per level: 0.72 at level 1, 1.0 at level 15,
                    // 1.3 at level 30. Example: level 10 with Apex 2 gives damage 0.90 * 1.15 =
                    // 1.035 times base.
                    float balance = 0.70f + (SavedLevel * 0.02f);
                    cloneBody.baseDamage *= balance; 
                    cloneBody.baseMaxHealth *= balance;

                    if (PathA_ApexRank >= 1)
                    {
                        cloneBody.baseAttackSpeed *= 1.15f;
                        cloneBody.baseMoveSpeed *= 1.15f;
                    }
                    if (PathA_ApexRank >= 2) cloneBody.baseDamage *= 1.15f;
                    if (PathC_NexusRank >= 1) cloneBody.baseMaxHealth *= 1.20f;

                    BaseAI ai = cloneObj.GetComponent<BaseAI>();
                    if (ai != null)
                    {
                        if (ownerBody != null) ai.leader.gameObject = ownerBody.gameObject;
                        if (currentAttackTarget != null) ai.currentEnemy.gameObject = currentAttackTarget.gameObject;
                    }

                    ActiveClones.Add(cloneMaster);
                    UpdateHudDisplay();
                }
                else
                {
                    // Forgetting the remembered master makes the next attempt use the fallback
                    // master types instead of repeating one that failed.
                    LastValidMasterIndex = MasterCatalog.MasterIndex.none;
                    marker.PurgeSelfFromServer();
                }
            }
        }

        /// <summary>
        /// Picks a random affix from the three base elite types, adding the haunted one at Apex
        /// rank 5, sets it as the equipment and adds 8 BoostHp and 4 BoostDamage. It returns the
        /// affix's passive buff for the caller to apply, or null when no affix is defined.
        /// </summary>
        private BuffDef AssignTrueEliteEquipment(Inventory inv)
        {
            List<EquipmentDef> classicEliteEquipments = new List<EquipmentDef>();
            if (RoR2Content.Equipment.AffixRed != null) classicEliteEquipments.Add(RoR2Content.Equipment.AffixRed);
            if (RoR2Content.Equipment.AffixWhite != null) classicEliteEquipments.Add(RoR2Content.Equipment.AffixWhite);
            if (RoR2Content.Equipment.AffixBlue != null) classicEliteEquipments.Add(RoR2Content.Equipment.AffixBlue);
            if (PathA_ApexRank >= 5)
            {
                if (RoR2Content.Equipment.AffixHaunted != null) classicEliteEquipments.Add(RoR2Content.Equipment.AffixHaunted);
            }

            if (classicEliteEquipments.Count == 0) return null;

            EquipmentDef chosenEquipment = classicEliteEquipments[UnityEngine.Random.Range(0, classicEliteEquipments.Count)];
            inv.SetEquipmentIndex(chosenEquipment.equipmentIndex);
            
            if (RoR2Content.Items.BoostHp != null) inv.GiveItem(RoR2Content.Items.BoostHp, 8);
            if (RoR2Content.Items.BoostDamage != null) inv.GiveItem(RoR2Content.Items.BoostDamage, 4);

            return chosenEquipment.passiveBuffDef;
        }

        /// <summary>
        /// Disables any of the four main skills whose name mentions Sacrifice or Suicide, or whose
        /// name token mentions SACRIFICE, and the secondary of any body named like LynxTotem.
        /// </summary>
        private void DisableFriendlySacrificeSkills(CharacterBody cloneBody)
        {
            SkillLocator sloc = cloneBody.GetComponent<SkillLocator>();
            if (sloc == null) return;

            GenericSkill[] allSkills = new[] { sloc.primary, sloc.secondary, sloc.utility, sloc.special };
            for (int i = 0; i < allSkills.Length; i++)
            {
                GenericSkill gs = allSkills[i];
                if (gs == null || gs.skillDef == null) continue;

                string sName = gs.skillDef.skillName ?? "";
                string sToken = gs.skillDef.skillNameToken ?? "";

                if (sName.IndexOf("Sacrifice", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    sToken.IndexOf("SACRIFICE", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    sName.IndexOf("Suicide", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    (cloneBody.name.IndexOf("LynxTotem", StringComparison.OrdinalIgnoreCase) >= 0 && gs == sloc.secondary))
                {
                    gs.enabled = false;
                }
            }
        }

        /// <summary>
        /// Writes the level, plus [E] when points are waiting, into the body's name token and also
        /// replaces that token's text in the current language, so anything showing it reads the
        /// pylon label.
        /// </summary>
        private void UpdateHudDisplay()
        {
            if (pylonBody == null) return;
            if (BiomassConstructorPlugin.CustomPylonIconTex != null)
            {
                pylonBody.portraitIcon = BiomassConstructorPlugin.CustomPylonIconTex;
            }

            string hudName = PendingUpgradePoints > 0 ? $"Constructor Pylon [Lv.{SavedLevel}] [E]" : $"Constructor Pylon [Lv.{SavedLevel}]";
            pylonBody.baseNameToken = hudName;
            Language.currentLanguage?.SetStringByToken("ENGI_TURRET_BODY_NAME", hudName);
        }

        /// <summary>
        /// Listens to every death in the run and grants biomass when the killer is the owner, the
        /// pylon, the survivor ally, a clone or a guard turret, whatever the victim was.
        /// </summary>
        private void OnCharacterDeathGlobal(DamageReport damageReport)
        {
            if (damageReport?.damageInfo?.attacker == null) return;
            CharacterBody attackerBody = damageReport.damageInfo.attacker.GetComponent<CharacterBody>();
            if (attackerBody == null) return;

            bool isControlledUnit = (attackerBody == ownerBody || attackerBody == pylonBody);
            if (!isControlledUnit && ActiveSurvivorAllyMaster != null && ActiveSurvivorAllyMaster.GetBody() == attackerBody)
                isControlledUnit = true;

            if (!isControlledUnit)
            {
                for (int i = 0; i < ActiveClones.Count; i++)
                {
                    if (ActiveClones[i] != null && ActiveClones[i].GetBody() == attackerBody)
                    {
                        isControlledUnit = true;
                        break;
                    }
                }
            }
            if (!isControlledUnit)
            {
                for (int i = 0; i < ActiveGuardTurrets.Count; i++)
                {
                    if (ActiveGuardTurrets[i] != null && ActiveGuardTurrets[i].GetBody() == attackerBody)
                    {
                        isControlledUnit = true;
                        break;
                    }
                }
            }

            if (isControlledUnit)
            {
                // The configured multiplier is floored at 0.1; without the config entry each kill
                // gives 1.
                float mult = BiomassConstructorPlugin.CfgBiomassGainMultiplier != null ? Mathf.Max(0.1f, BiomassConstructorPlugin.CfgBiomassGainMultiplier.Value) : 1f;
                AddBiomass(1.0f * mult);
            }
        }

        /// <summary>
        /// Adds biomass and levels up as many times as the new total allows, so one large amount
        /// can cross several thresholds. Example: from level 1 with 10 biomass, adding 10 gives 20,
        /// which passes 11 for level 2 and stops short of 26 for level 3. Levels 5, 10, 15, 20, 25
        /// and 30 each add an upgrade point, six in all for fifteen possible tiers.
        /// </summary>
        public void AddBiomass(float amount)
        {
            SavedBiomass += amount;
            while (SavedLevel < MaxPylonLevel && SavedBiomass >= GetRequiredBiomassForNextLevel(SavedLevel))
            {
                SavedLevel++;
                if (SavedLevel % 5 == 0) PendingUpgradePoints++;
                Util.PlaySound("Play_UI_levelUp", base.gameObject);
                ApplyLevelAndPathStats();
                if (BiomassConstructorPlugin.SpawnVfxPrefab != null && pylonBody != null)
                {
                    EffectManager.SpawnEffect(BiomassConstructorPlugin.SpawnVfxPrefab, new EffectData { origin = pylonBody.corePosition, scale = 3.5f }, true);
                }
            }
            UpdateHudDisplay();
        }

        /// <summary>
        /// Bones scaled to zero each LateUpdate; filled by SetupLeglessTurretHeadWithThrusterRig.
        /// </summary>
        private readonly List<Transform> legBonesToCollapse = new List<Transform>();
        /// <summary>
        /// Card index hovered in the last GUI pass, or -1, so the hover sound plays only on change.
        /// </summary>
        private int lastHoveredCard = -1;
    }
}
