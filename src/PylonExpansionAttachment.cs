/*
 * Extends a pylon object that carries a ConstructorPylonController and a CharacterBody. On the
 * server it runs every frame: it prunes dead clones from the controller's shared static list,
 * strips hologram-like objects and clears a remembered clone source that names a forbidden
 * character. It also speeds up or adds to the controller's cloning through reflection on
 * non-public members, which Awake caches once in static fields. When the owner's body is within
 * 7.5 units, OnGUI handles G and V key presses and draws a two-line status panel. G salvages the
 * nearest owned drone into biomass, progress and stat items, while V arms an overclock flag.
 * Counters live in static fields of BiomassExpansionManager and ConstructorPylonController, so
 * every instance of this component shares them.
 */
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using RoR2.Networking;

namespace BiomassConstructor
{
    /// <summary>
    /// Must sit on the same GameObject as the pylon controller and body, because Awake resolves
    /// both with GetComponent. If either is missing, LateUpdate returns at once.
    /// </summary>
    public class PylonExpansionAttachment : MonoBehaviour
    {
        private ConstructorPylonController pylonCtrl;
        private CharacterBody pylonBody;

        /// <summary>
        /// Unscaled time of the last accepted key press, used for a 0.35 second debounce in OnGUI.
        /// </summary>
        private float lastActionTime = 0f;
        /// <summary>
        /// Counts scaled seconds only while the clone count is in the bonus band between the role
        /// cap and the total cap. It resets to zero only when a bonus clone is spawned, so time
        /// left over from an earlier stay in the band carries into the next one.
        /// </summary>
        private float bonusCloneTimer = 0f;
        /// <summary>
        /// Throttles the bubble-shield scan in LateUpdate to about once per second of scaled time.
        /// </summary>
        private float shieldSanitizeTimer = 0f;

        // Cached Reflection Fields
        private static FieldInfo s_cloneTimerField;
        /// <summary>
        /// Invoked with no arguments, so it binds only to a parameterless SpawnClone. Being static,
        /// the handle is shared by every pylon instance.
        /// </summary>
        private static MethodInfo s_spawnCloneMethod;
        private static FieldInfo s_bubbleShieldField;

        /// <summary>
        /// Matched as case-insensitive substrings against both the body and master names. This
        /// check runs before the drone test, so "DroneCommander" is rejected even though it
        /// contains "Drone".
        /// </summary>
        private static readonly string[] ForbiddenDroneSacrificeKeywords = new string[]
        {
            "EngiTurret", "EngiWalkerTurret", "SquidTurret", "DroneCommander", "RoboBallGreenBuddy",
            "RoboBallRedBuddy", "RoboBallMini", "MinorConstruct", "BeetleGuardAlly", "GummyClone",
            "Shopkeeper", "UrchinTurret"
        };

        /// <summary>
        /// Each reflection lookup runs only while its static handle is still null, so in practice
        /// the first instance pays for it. A member that is not found stays null, and every later
        /// use checks for that before touching it.
        /// </summary>
        void Awake()
        {
            pylonCtrl = GetComponent<ConstructorPylonController>();
            pylonBody = GetComponent<CharacterBody>();

            if (s_cloneTimerField == null)
            {
                s_cloneTimerField = typeof(ConstructorPylonController).GetField("cloneTimer", BindingFlags.NonPublic | BindingFlags.Instance);
            }
            if (s_spawnCloneMethod == null)
            {
                s_spawnCloneMethod = typeof(ConstructorPylonController).GetMethod("SpawnClone", BindingFlags.NonPublic | BindingFlags.Instance);
            }
            if (s_bubbleShieldField == null)
            {
                s_bubbleShieldField = typeof(ConstructorPylonController).GetField("activeBubbleShieldObj", BindingFlags.NonPublic | BindingFlags.Instance);
            }

            // The purge runs here once and then again on every server frame in LateUpdate, so
            // objects that reappear later are removed again.
            PurgePylonTopHologramComplete();
        }

        /// <summary>
        /// Works in two passes. The first nulls out controller fields, public or non-public, whose
        /// lowercased name contains holo, preview, pedestal or emitter, destroying their objects.
        /// The second removes matching direct children of this transform. Any exception from the
        /// reflection pass is swallowed per field, so one bad field does not stop the rest.
        /// </summary>
        private void PurgePylonTopHologramComplete()
        {
            if (pylonCtrl != null)
            {
                FieldInfo[] instanceFields = typeof(ConstructorPylonController).GetFields(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                foreach (FieldInfo f in instanceFields)
                {
                    string lower = f.Name.ToLowerInvariant();
                    if (lower.Contains("holo") || lower.Contains("preview") || lower.Contains("pedestal") || lower.Contains("emitter"))
                    {
                        try
                        {
                            if (f.FieldType == typeof(GameObject))
                            {
                                UnityEngine.GameObject val = f.GetValue(pylonCtrl) as GameObject;
                                if (val != null)
                                {
                                    // Object.Destroy is deferred to the end of the frame, so the
                                    // object is deactivated first to hide it right away.
                                    val.SetActive(false);
                                    UnityEngine.Object.Destroy(val);
                                }
                                // The field is set to null in both branches, whether or not it
                                // held an object.
                                f.SetValue(pylonCtrl, null);
                            }
                            else if (f.FieldType == typeof(Transform))
                            {
                                UnityEngine.Transform val = f.GetValue(pylonCtrl) as Transform;
                                if (val != null)
                                {
                                    val.gameObject.SetActive(false);
                                    UnityEngine.Object.Destroy(val.gameObject);
                                }
                                f.SetValue(pylonCtrl, null);
                            }
                        }
                        catch { }
                    }
                }
            }

            // Fallback: Scan and wipe floating children located above the pylon model
            for (int i = base.transform.childCount - 1; i >= 0; i--)
            {
                // Only direct children are inspected, and grandchildren go only when their matched
                // parent is destroyed.
                Transform child = base.transform.GetChild(i);
                string name = child.name;
                // A child is removed if its name has any of the six keywords in any case. It is
                // also removed if it sits above local y 0.85 with a Renderer somewhere under it
                // and its name lacks "ModelBase" or "Turret", and those two checks are
                // case-sensitive. For example, "GlowCap" at y 1.2 with a MeshRenderer is removed,
                // while "TurretHead" at the same height is kept.
                if (name.IndexOf("Holo", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("Preview", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("Pedestal", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("Emitter", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("Fauna", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("Instance", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    (child.localPosition.y > 0.85f && child.GetComponentInChildren<Renderer>() != null && !name.Contains("ModelBase") && !name.Contains("Turret")))
                {
                    child.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(child.gameObject);
                }
            }
        }

        /// <summary>
        /// Runs only on the server and only while the pylon is alive. Its order is: prune dead
        /// clones, purge holograms, sanitize the clone source, spend excess points, clean the
        /// shield, then pick one of two cloning cases from the current clone count.
        /// </summary>
        private void LateUpdate()
        {
            // Server-Authoritative Expansion Systems
            if (!NetworkServer.active || pylonCtrl == null || pylonBody == null || pylonBody.healthComponent == null || !pylonBody.healthComponent.alive)
            {
                return;
            }

            // Purge dead/destroyed clones from ActiveClones every frame
            for (int i = ConstructorPylonController.ActiveClones.Count - 1; i >= 0; i--)
            {
                // Iterating from the end means RemoveAt never shifts an entry that has not been
                // visited yet.
                CharacterMaster m = ConstructorPylonController.ActiveClones[i];
                // A clone counts as gone if its master is null or it has no body, no health
                // component or no life. The health component test uses Unity's implicit bool, so a
                // destroyed component also counts.
                if (m == null || m.GetBody() == null || !m.GetBody().healthComponent || !m.GetBody().healthComponent.alive)
                {
                    if (m != null)
                    {
                        // Deployables are killed only while the master object still exists to look
                        // them up.
                        BiomassExpansionManager.KillDeployablesOfMaster(m);
                    }
                    ConstructorPylonController.ActiveClones.RemoveAt(i);
                }
            }

            PurgePylonTopHologramComplete();
            // Runs before the bonus-clone gate below, so a forbidden source index is cleared in
            // the same frame before it could be used to spawn.
            SanitizeLastValidMasterIndexAgainstMimics();

            // Consume any excess evolution points if max clone capacity is reached
            if (ConstructorPylonController.PendingUpgradePoints > 0)
            {
                BiomassExpansionManager.ConsumeExcessEvolutionPointsIfMaxed(pylonBody);
            }

            // Periodically remove BetterBlocking components from the bubble shield
            shieldSanitizeTimer += Time.deltaTime;
            // The timer resets only when the shield field handle exists. Without it, the scan
            // never runs.
            if (shieldSanitizeTimer >= 1f && s_bubbleShieldField != null)
            {
                shieldSanitizeTimer = 0f;
                GameObject shieldObj = s_bubbleShieldField.GetValue(pylonCtrl) as GameObject;
                if (shieldObj != null)
                {
                    // The true argument includes components on inactive children as well.
                    MonoBehaviour[] mbs = shieldObj.GetComponentsInChildren<MonoBehaviour>(true);
                    foreach (MonoBehaviour mb in mbs)
                    {
                        // Matching on the type name, case-insensitively, means this code needs no
                        // reference to that type.
                        if (mb != null && mb.GetType().Name.IndexOf("BetterBlockingEnabler", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            // Disabling the component stops its callbacks for the rest of the
                            // frame, before the deferred destroy takes effect.
                            mb.enabled = false;
                            UnityEngine.Object.Destroy(mb);
                        }
                    }
                }
            }

            int maxRoleCap = ConstructorPylonController.GetMaxCloneCapacity();
            int bonusCap = BiomassExpansionManager.GetBonusCloneCapacity();
            int totalMaxCap = maxRoleCap + bonusCap;

            float baseInterval = ConstructorPylonController.GetCloneInterval();
            // The reduction is subtracted first, then the multiplier applies, with a floor of 2
            // seconds. For example, a base of 10, a reduction of 3 and a multiplier of 0.5 give
            // (10-3)*0.5 = 3.5. A result of 1.5 would be raised to 2.
            float customInterval = Mathf.Max(2f, (baseInterval - BiomassExpansionManager.GetCloneIntervalReduction()) * BiomassExpansionManager.GetAscendedIntervalMultiplier());

            // Case 1: Clone timer speedup up to role maximum
            if (ConstructorPylonController.ActiveClones.Count < maxRoleCap)
            {
                // Only shortens intervals. If the custom value is not below the base, the
                // controller's own timer is left untouched. For example, with a role cap of 3 and
                // a bonus of 2, counts 0 to 2 use this speedup, counts 3 and 4 use bonus spawns,
                // and counts of 5 or more use neither.
                if (customInterval < baseInterval && s_cloneTimerField != null)
                {
                    // The unboxing cast requires the reflected field to be a float.
                    float currentTimer = (float)s_cloneTimerField.GetValue(pylonCtrl);
                    // The amount added per frame is (base/custom - 1) times deltaTime. With a base
                    // of 10 and a custom value of 4, that is an extra 1.5 times deltaTime each
                    // frame.
                    float speedupRatio = (baseInterval / customInterval) - 1f;
                    if (speedupRatio > 0f)
                    {
                        s_cloneTimerField.SetValue(pylonCtrl, currentTimer + Time.deltaTime * speedupRatio);
                    }
                }
            }
            // Case 2: Capacity expanded cloning AFTER maxRoleCap reached
            else if (ConstructorPylonController.ActiveClones.Count >= maxRoleCap && ConstructorPylonController.ActiveClones.Count < totalMaxCap)
            {
                // Bonus spawning needs a remembered clone source and the reflected spawn method.
                // Without either, the bonus timer does not advance.
                if (ConstructorPylonController.LastValidMasterIndex != MasterCatalog.MasterIndex.none && s_spawnCloneMethod != null)
                {
                    bonusCloneTimer += Time.deltaTime;
                    if (bonusCloneTimer >= customInterval)
                    {
                        bonusCloneTimer = 0f;
                        // At most one bonus clone is spawned per interval, and the timer resets to
                        // zero rather than carrying the overshoot.
                        s_spawnCloneMethod.Invoke(pylonCtrl, null);
                    }
                }
            }
        }
        /// <summary>
        /// Clears the shared remembered master index when the master prefab's name, or its body
        /// prefab's name, is forbidden. An index with no prefab is left as it is.
        /// </summary>
        private void SanitizeLastValidMasterIndexAgainstMimics()
        {
            MasterCatalog.MasterIndex idx = ConstructorPylonController.LastValidMasterIndex;
            if (idx == MasterCatalog.MasterIndex.none)
            {
                return;
            }
            GameObject prefab = MasterCatalog.GetMasterPrefab(idx);
            if (prefab == null)
            {
                return;
            }
            // Never permit forbidden characters to be mimicked by the pylon
            if (BiomassExpansionManager.IsForbiddenCloneName(prefab.name))
            {
                ConstructorPylonController.LastValidMasterIndex = MasterCatalog.MasterIndex.none;
                return;
            }
            CharacterMaster master = prefab.GetComponent<CharacterMaster>();
            if (master != null && master.bodyPrefab != null && BiomassExpansionManager.IsForbiddenCloneName(master.bodyPrefab.name))
            {
                ConstructorPylonController.LastValidMasterIndex = MasterCatalog.MasterIndex.none;
            }
        }


        /// <summary>
        /// Start runs after Awake, so pylonBody is already resolved. Stacks are read only once per
        /// component, so stacks gained later do not reach this pylon. For example, 2 stacks give
        /// +50 base armor plus 4 BoostDamage and 4 BoostHp.
        /// </summary>
        void Start()
        {
            if (BiomassExpansionManager.OverclockMasteryStacks > 0 && pylonBody != null)
            {
                pylonBody.baseArmor += BiomassExpansionManager.OverclockMasteryStacks * 25f;
                if (pylonBody.master?.inventory != null)
                {
                    pylonBody.master.inventory.GiveItem(RoR2.RoR2Content.Items.BoostDamage, BiomassExpansionManager.OverclockMasteryStacks * 2);
                    pylonBody.master.inventory.GiveItem(RoR2.RoR2Content.Items.BoostHp, BiomassExpansionManager.OverclockMasteryStacks * 2);
                }
            }
        }

        /// <summary>
        /// Picks the closest living, non-player-controlled Player-team minion owned by the pylon's
        /// owner whose name marks it as a drone or Turret1. Distance runs from the body's core to
        /// this transform. The strict less-than keeps the first one found on ties, and the method
        /// returns null if no owner exists or nothing qualifies.
        /// </summary>
        private CharacterMaster FindAssimilatableDrone()
        {
            if (pylonCtrl?.ownerMaster == null)
            {
                return null;
            }

            CharacterMaster result = null;
            float minDist = float.MaxValue;

            foreach (CharacterMaster master in CharacterMaster.readOnlyInstancesList)
            {
                if (master == null || master.teamIndex != TeamIndex.Player)
                {
                    continue;
                }

                // Summons carrying a BiomassSummonMarker are the mod's own and are never consumed.
                if (master.GetComponent<BiomassSummonMarker>() != null)
                {
                    continue;
                }

                // Owned by the pylon's owner
                if (master.minionOwnership == null || master.minionOwnership.ownerMaster != pylonCtrl.ownerMaster)
                {
                    continue;
                }

                CharacterBody body = master.GetBody();
                // Minions that are player-controlled are skipped, along with dead or bodiless
                // ones.
                if (body == null || body.healthComponent == null || !body.healthComponent.alive || body.isPlayerControlled)
                {
                    continue;
                }

                string bodyName = body.name ?? "";
                string masterName = master.name ?? "";

                // Exclude player-owned summoned turrets like EngiTurret
                bool forbidden = false;
                for (int i = 0; i < ForbiddenDroneSacrificeKeywords.Length; i++)
                {
                    string kw = ForbiddenDroneSacrificeKeywords[i];
                    if (bodyName.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0 || masterName.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        forbidden = true;
                        break;
                    }
                }
                if (forbidden)
                {
                    continue;
                }

                // Any body name containing "Drone" already passes the first test. Turret1 is
                // accepted from either the body or the master name.
                bool isDrone = bodyName.IndexOf("Drone", StringComparison.OrdinalIgnoreCase) >= 0 ||
                               bodyName.IndexOf("Turret1", StringComparison.OrdinalIgnoreCase) >= 0 ||
                               masterName.IndexOf("Turret1", StringComparison.OrdinalIgnoreCase) >= 0 ||
                               bodyName.IndexOf("EmergencyDrone", StringComparison.OrdinalIgnoreCase) >= 0 ||
                               bodyName.IndexOf("FlameDrone", StringComparison.OrdinalIgnoreCase) >= 0 ||
                               bodyName.IndexOf("MegaDrone", StringComparison.OrdinalIgnoreCase) >= 0 ||
                               bodyName.IndexOf("MissileDrone", StringComparison.OrdinalIgnoreCase) >= 0 ||
                               bodyName.IndexOf("EquipmentDrone", StringComparison.OrdinalIgnoreCase) >= 0;

                if (!isDrone)
                {
                    continue;
                }

                float dist = Vector3.Distance(body.corePosition, transform.position);
                if (dist < minDist)
                {
                    minDist = dist;
                    result = master;
                }
            }

            return result;
        }

        /// <summary>
        /// Does nothing off the server. After ascension it only sends a chat notice. Otherwise it
        /// finds a target, classifies it, plays effects, destroys it and pays out rewards.
        /// </summary>
        private void TryAssimilateNearestOwnedDrone()
        {
            if (!NetworkServer.active)
            {
                return;
            }

            if (BiomassExpansionManager.IsAscendedPylon)
            {
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage
                {
                    baseToken = "<color=#F2C94C>[Biomass Assimilator]</color> Pylon has already achieved Ascended Singularity. Drone assimilation is no longer required."
                });
                return;
            }

            CharacterMaster target = FindAssimilatableDrone();
            if (target == null)
            {
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage
                {
                    baseToken = "<color=#F2C94C>[Biomass Assimilator]</color> No valid purchased drones or gunner turrets nearby (Player turrets & Item summons cannot be salvaged)."
                });
                return;
            }

            CharacterBody targetBody = target.GetBody();
            string bodyName = targetBody != null ? targetBody.name : "";
            string dispName = targetBody != null ? targetBody.GetDisplayName() : "Drone";

            // Names containing "Backup" or "StrikeDrone" take the small back-up reward path.
            bool isBackUp = bodyName.IndexOf("Backup", StringComparison.OrdinalIgnoreCase) >= 0 || bodyName.IndexOf("StrikeDrone", StringComparison.OrdinalIgnoreCase) >= 0;
            // Any other target with a base max health of at least 800 counts as high tier.
            bool isHighTierPurchase = !isBackUp && targetBody != null && targetBody.baseMaxHealth >= 800f;

            // SPAWN VFX
            if (targetBody != null && BiomassConstructorPlugin.SpawnVfxPrefab != null)
            {
                EffectData fx = new EffectData
                {
                    origin = targetBody.corePosition,
                    scale = 3.5f
                };
                // The final argument asks EffectManager to transmit the effect to clients.
                EffectManager.SpawnEffect(BiomassConstructorPlugin.SpawnVfxPrefab, fx, true);
            }

            Util.PlaySound("Play_item_proc_scrap", base.gameObject);

            // CONSUME PHYSICAL BODY + MASTER
            if (targetBody != null)
            {
                // The body is destroyed before its master. Both calls are network destroys, which
                // the server check at the top allows.
                NetworkServer.Destroy(targetBody.gameObject);
            }
            NetworkServer.Destroy(target.gameObject);

            if (isBackUp)
            {
                // Back-up drones add 2 progress, capped at 100, plus 4 biomass. They do not raise
                // the assimilated count.
                BiomassExpansionManager.SingularityProgress = Mathf.Min(100f, BiomassExpansionManager.SingularityProgress + 2f);

                pylonCtrl.AddBiomass(4f);
                BiomassExpansionManager.ConsumeExcessEvolutionPointsIfMaxed(pylonBody);

                Chat.SendBroadcastChat(new Chat.SimpleChatMessage
                {
                    baseToken = $"<color=#7CE882>[Back-Up Drone Salvaged]</color> +4 Biomass & +2% Singularity (Current: <color=#FF766B>{BiomassExpansionManager.SingularityProgress:0}%</color>)"
                });
            }
            else
            {
                // A high-tier target counts as 3 drones, gives 45 biomass and 25 progress, and
                // grants 6 each of BoostAttackSpeed and BoostDamage. A normal target counts as 1
                // and gives 18 biomass, 10 progress and 2 of each item. For example, progress of
                // 90 plus 25 becomes min(100, 115) = 100.
                int droneCountAssimilated = isHighTierPurchase ? 3 : 1;
                float biomassReward = isHighTierPurchase ? 45f : 18f;

                BiomassExpansionManager.AssimilatedDroneCount += droneCountAssimilated;
                BiomassExpansionManager.SingularityProgress = Mathf.Min(100f, BiomassExpansionManager.SingularityProgress + (isHighTierPurchase ? 25f : 10f));

                pylonCtrl.AddBiomass(biomassReward);
                if (isHighTierPurchase)
                {
                    // The point is added before the consume call below, so that call already sees
                    // it.
                    ConstructorPylonController.PendingUpgradePoints += 1;
                }

                BiomassExpansionManager.ConsumeExcessEvolutionPointsIfMaxed(pylonBody);

                if (pylonBody?.master?.inventory != null)
                {
                    pylonBody.master.inventory.GiveItem(RoR2.RoR2Content.Items.BoostAttackSpeed, droneCountAssimilated * 2);
                    pylonBody.master.inventory.GiveItem(RoR2.RoR2Content.Items.BoostDamage, droneCountAssimilated * 2);
                }

                Chat.SendBroadcastChat(new Chat.SimpleChatMessage
                {
                    baseToken = $"<color=#7CE882>[Mechanical Unit Assimilated]</color> Salvaged <b>{dispName}</b> -> <color=#F2C94C>+{biomassReward:0} Biomass</color>, " +
                                $"Total Assimilated: <color=#5CE1E6>{BiomassExpansionManager.AssimilatedDroneCount}</color> " +
                                $"(Singularity: <color=#FF766B>{BiomassExpansionManager.SingularityProgress:0}%</color>)"
                });
            }
        }

        /// <summary>
        /// Unity may call this several times per frame. Keys are acted on only during KeyDown
        /// events, with a 0.35 second debounce on unscaled time, and e.Use marks a handled event as
        /// consumed. Nothing is drawn or handled while the time scale is 0.01 or below.
        /// </summary>
        void OnGUI()
        {
            if (Time.timeScale <= 0.01f || pylonBody == null || pylonCtrl?.ownerBody == null)
            {
                return;
            }

            // The distance is measured from the pylon owner's body, not from any viewer's camera.
            if (Vector3.Distance(pylonCtrl.ownerBody.corePosition, transform.position) > 7.5f)
            {
                return;
            }

            Event e = Event.current;
            if (e != null && e.type == EventType.KeyDown && Time.unscaledTime - lastActionTime >= 0.35f)
            {
                // G is ignored after ascension. Off the server, the debounce is still stamped, but
                // the assimilate call returns immediately.
                if (e.keyCode == KeyCode.G && !BiomassExpansionManager.IsAscendedPylon)
                {
                    lastActionTime = Time.unscaledTime;
                    TryAssimilateNearestOwnedDrone();
                    e.Use();
                }
                else if (e.keyCode == KeyCode.V && BiomassExpansionManager.SingularityProgress >= 100f && !BiomassExpansionManager.IsAscendedPylon && !BiomassExpansionManager.SingularityOverclockArmed)
                {
                    lastActionTime = Time.unscaledTime;
                    // V arms the flag only once: it needs 100 progress, no ascension and the flag
                    // not already armed.
                    BiomassExpansionManager.SingularityOverclockArmed = true;
                    Util.PlaySound("Play_UI_obj_nullWard_activate", base.gameObject);
                    Chat.SendBroadcastChat(new Chat.SimpleChatMessage
                    {
                        baseToken = "<color=#FF4D4D><b>[WARNING: SAFETY PROTOCOLS OVERRIDDEN]</b></color> Pylon AI neural limiters disabled. Prepare for Singularity breach on the next stage!"
                    });
                    e.Use();
                }
            }

            // A fresh style is built on every call, with rich text enabled so the color and bold
            // tags render.
            GUIStyle textStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 14,
                richText = true
            };
            textStyle.normal.textColor = Color.white;

            // The panel is anchored right of and below the screen centre. For example, a 1920×1080
            // screen places it at (1085, 616).
            float x = Screen.width * 0.5f + 125f;
            float y = Screen.height * 0.5f + 76f;

            // After ascension, only a single banner line is drawn, with the mastery stack count
            // added when there is at least one.
            if (BiomassExpansionManager.IsAscendedPylon)
            {
                string ascendLabel = BiomassExpansionManager.OverclockMasteryStacks > 0 ? $" (+{BiomassExpansionManager.OverclockMasteryStacks} Overclock Mastery)" : "";
                GUI.Label(new Rect(x, y, 540f, 24f), $"<b><color=#F2C94C>★ ASCENDED SINGULARITY ACTIVE{ascendLabel} ★</color></b>", textStyle);
                return;
            }

            // Top Line: Assimilator / Quota Status
            string quotaStatus = BiomassExpansionManager.StageQuotaCompleted ? "<color=#7CE882>COMPLETE</color>" : $"{BiomassExpansionManager.StageKillProgress}/{BiomassExpansionManager.StageKillQuota}";
            // The top line shows the salvage count and either the stage kill progress or COMPLETE.
            string assimilateLabel = $"<b><color=#5CE1E6>[G]</color> Assimilate Drone/Turret (Salvaged: {BiomassExpansionManager.AssimilatedDroneCount})   |   Quota: {quotaStatus}</b>";
            GUI.Label(new Rect(x, y, 540f, 24f), assimilateLabel, textStyle);

            // The second line sits 22 pixels below the first.
            y += 22f;

            // Bottom Line: Singularity Progress / Overclock Hook
            if (BiomassExpansionManager.SingularityProgress >= 100f && !BiomassExpansionManager.SingularityOverclockArmed)
            {
                // The V prompt appears only while progress is at 100 and the breach is not yet
                // armed.
                GUI.Label(new Rect(x, y, 540f, 24f), "<b><color=#FF4D4D>[V] OVERCLOCK AI SINGULARITY (100% - Triggers Boss Next Stage)</color></b>", textStyle);
            }
            else
            {
                // Otherwise, the line shows the percentage and a tag once the breach is armed.
                string breachLabel = BiomassExpansionManager.SingularityOverclockArmed ? " <color=#FF4D4D>[BREACH ARMED]</color>" : "";
                GUI.Label(new Rect(x, y, 540f, 24f), $"<b>AI Singularity: <color=#FF766B>{BiomassExpansionManager.SingularityProgress:0}%</color>{breachLabel}</b>", textStyle);
            }
        }
    }
}
