using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using R2API;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace BiomassConstructor
{
    /// <summary>
    /// Signal tower state machine: idle, then mini-game open, then completed; once completed it
    /// never reopens.
    /// </summary>
    public class BiomassSignalTowerController : MonoBehaviour
    {
        /// <summary>
        /// Shown in the GUI header and the completion chat message only.
        /// </summary>
        public int towerIndex = 1;
        public bool isMiniGameOpen = false;
        public bool isCompleted = false;
        /// <summary>
        /// Counts finished five-key sequences and is never reset, so closing and reopening the
        /// mini-game keeps earlier rounds.
        /// </summary>
        public int completedRounds = 0;
        public const int RequiredRounds = 3;

        /// <summary>
        /// Index of the next expected key in comboSequence; a wrong key sets it back to 0.
        /// </summary>
        private int currentComboStep = 0;
        private KeyCode[] comboSequence = new KeyCode[5];
        /// <summary>
        /// Physical key last accepted, so OS auto-repeat KeyDown events for a held key are ignored
        /// until its KeyUp arrives.
        /// </summary>
        private KeyCode heldComboKey = KeyCode.None;

        private Light towerLight;
        private GameObject completedCheckmarkObj;
        private PurchaseInteraction purchaseInteraction;

        /// <summary>
        /// The visual must be built first: SetupRaycastAndInteraction picks the Highlight target
        /// with GetComponentInChildren, which needs the copied or primitive renderers to exist
        /// already.
        /// </summary>
        void Start()
        {
            BuildPureRadioScannerVisualOnly();
            SetupRaycastAndInteraction();
            GenerateNewInputCombo();
        }

        private void SetupRaycastAndInteraction()
        {
            // A solid box spanning local y 0 to 8.5 (centre 4.0, height 8.5) covers the tower so
            // it can be targeted and blocks movement.
            BoxCollider col = base.gameObject.AddComponent<BoxCollider>();
            col.size = new Vector3(3.8f, 8.5f, 3.8f);
            col.center = new Vector3(0f, 4.0f, 0f);
            col.isTrigger = false;

            base.gameObject.layer = 0;

            EntityLocator locator = base.gameObject.AddComponent<EntityLocator>();
            locator.entity = base.gameObject;

            ModelLocator modelLocator = base.gameObject.AddComponent<ModelLocator>();
            modelLocator.modelTransform = base.transform;
            modelLocator.modelBaseTransform = base.transform;

            Highlight highlight = base.gameObject.AddComponent<Highlight>();
            highlight.targetRenderer = base.GetComponentInChildren<Renderer>();
            highlight.strength = 1f;

            // Free and never auto-scaled; kept in a field so completion can mark it unavailable.
            // In this file the mini-game opens from the interact check in Update.
            purchaseInteraction = base.gameObject.AddComponent<PurchaseInteraction>();
            purchaseInteraction.displayNameToken = "BIOMASS_SIGNALTOWER_NAME";
            purchaseInteraction.contextToken = "BIOMASS_SIGNALTOWER_CONTEXT";
            purchaseInteraction.costType = CostTypeIndex.None;
            purchaseInteraction.cost = 0;
            purchaseInteraction.automaticallyScaleCostWithDifficulty = false;
            purchaseInteraction.available = true;
        }

        public void StartMiniGame()
        {
            // Opening does nothing once completed or while already open, so repeated interact
            // presses cannot reroll an active combo.
            if (!isMiniGameOpen && !isCompleted)
            {
                isMiniGameOpen = true;
                GenerateNewInputCombo();
                Util.PlaySound("Play_UI_menuClick", base.gameObject);
            }
        }

        /// <summary>
        /// Each combo slot is drawn uniformly from these four keys, and repeats are allowed.
        /// </summary>
        private static readonly KeyCode[] PossibleKeys = new KeyCode[] { KeyCode.W, KeyCode.A, KeyCode.S, KeyCode.D };

        /// <summary>
        /// Walks from t up through its parents, stopping before stopRoot, and skips the part if any
        /// name in that chain contains one of the marker words, ignoring case. stopRoot's own name
        /// is never tested. If stopRoot is not an ancestor, the walk continues to the scene root.
        /// </summary>
        private static bool ShouldSkipPurchaseSymbolRenderer(Transform t, Transform stopRoot)
        {
            for (Transform cur = t; cur != null && cur != stopRoot; cur = cur.parent)
            {
                string n = cur.name ?? "";
                if (n.IndexOf("Symbol", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("Hologram", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("Available", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("Indicator", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("Cost", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("Icon", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("Purchase", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("Question", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Copies every usable static and skinned mesh under the cached prefab's model root into a
        /// new holder and counts the copies. If none are copied, or the prefab is missing, three
        /// primitives are built instead. The checkmark and light are added in both cases.
        /// </summary>
        private void BuildPureRadioScannerVisualOnly()
        {
            int addedParts = 0;

            if (BiomassExpansionManager.CachedRadarTowerPrefab != null)
            {
                try
                {
                    GameObject srcRoot = BiomassExpansionManager.CachedRadarTowerPrefab;
                    var modelLoc = srcRoot.GetComponent<ModelLocator>();
                    // Drive the visual root, not nested GameObject names.
                    Transform modelTf = (modelLoc != null && modelLoc.modelTransform != null)
                        ? modelLoc.modelTransform
                        : srcRoot.transform;

                    // The 1.35 scale on the holder enlarges every copied part's offset and size
                    // together, so parts stay aligned relative to each other.
                    GameObject meshHolder = new GameObject("ScannerPureMeshHolder");
                    meshHolder.transform.SetParent(base.transform, false);
                    meshHolder.transform.localPosition = Vector3.zero;
                    meshHolder.transform.localRotation = Quaternion.identity;
                    meshHolder.transform.localScale = Vector3.one * 1.35f;

                    // Inactive children are included here; parts whose MeshRenderer is disabled
                    // are dropped just below.
                    var mfs = modelTf.GetComponentsInChildren<MeshFilter>(true);
                    foreach (var mf in mfs)
                    {
                        if (mf == null || mf.sharedMesh == null) continue;
                        if (ShouldSkipPurchaseSymbolRenderer(mf.transform, modelTf)) continue;
                        var mr = mf.GetComponent<MeshRenderer>();
                        if (mr == null || !mr.enabled) continue;

                        GameObject visualPart = new GameObject(mf.gameObject.name + "_Visual");
                        visualPart.transform.SetParent(meshHolder.transform, false);

                        // Local to model root, scaled by holder.
                        visualPart.transform.localPosition = modelTf.InverseTransformPoint(mf.transform.position);
                        // The rotation is expressed relative to the model root, so the copy keeps
                        // its pose even if the prefab root is rotated.
                        visualPart.transform.localRotation = Quaternion.Inverse(modelTf.rotation) * mf.transform.rotation;

                        // Divides the part's world scale by the root's world scale per axis, e.g.
                        // part 2 over root 0.5 gives a local 4. A zero root axis falls back to 1
                        // so the division never runs.
                        Vector3 ls = mf.transform.lossyScale;
                        Vector3 ms = modelTf.lossyScale;
                        visualPart.transform.localScale = new Vector3(
                            ms.x != 0f ? ls.x / ms.x : 1f,
                            ms.y != 0f ? ls.y / ms.y : 1f,
                            ms.z != 0f ? ls.z / ms.z : 1f);

                        var copyFilter = visualPart.AddComponent<MeshFilter>();
                        copyFilter.sharedMesh = mf.sharedMesh;
                        var copyRenderer = visualPart.AddComponent<MeshRenderer>();
                        copyRenderer.sharedMaterials = mr.sharedMaterials;
                        addedParts++;
                    }

                    // Some meshes can be SkinnedMeshRenderer with no MeshFilter.
                    var srs = modelTf.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                    foreach (var sr in srs)
                    {
                        if (sr == null || sr.sharedMesh == null) continue;
                        if (ShouldSkipPurchaseSymbolRenderer(sr.transform, modelTf)) continue;
                        // Skinned meshes are copied as static MeshFilter meshes in their stored
                        // pose, with unit scale and no scale compensation.
                        GameObject directPart = new GameObject(sr.gameObject.name + "_DirectMesh");
                        directPart.transform.SetParent(meshHolder.transform, false);
                        directPart.transform.localPosition = modelTf.InverseTransformPoint(sr.transform.position);
                        directPart.transform.localRotation = Quaternion.Inverse(modelTf.rotation) * sr.transform.rotation;
                        directPart.transform.localScale = Vector3.one;
                        var copyFilter = directPart.AddComponent<MeshFilter>();
                        copyFilter.sharedMesh = sr.sharedMesh;
                        var copyRenderer = directPart.AddComponent<MeshRenderer>();
                        copyRenderer.sharedMaterials = sr.sharedMaterials;
                        addedParts++;
                    }
                }
                catch { }
            }

            // Fallback: a cube base, a cylinder pole and a flattened sphere dish, given the cached
            // metal material only when it exists.
            if (addedParts == 0)
            {
                Material solidMetalMat = BiomassExpansionManager.CachedSolidMetalMaterial;

                GameObject baseCube = GameObject.CreatePrimitive(PrimitiveType.Cube);
                baseCube.transform.SetParent(base.transform, false);
                baseCube.transform.localPosition = new Vector3(0f, 1.0f, 0f);
                baseCube.transform.localScale = new Vector3(1.8f, 2.0f, 1.8f);
                if (solidMetalMat != null) baseCube.GetComponent<Renderer>().sharedMaterial = solidMetalMat;

                GameObject pole = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                pole.transform.SetParent(base.transform, false);
                pole.transform.localPosition = new Vector3(0f, 4.2f, 0f);
                pole.transform.localScale = new Vector3(0.35f, 3.2f, 0.35f);
                if (solidMetalMat != null) pole.GetComponent<Renderer>().sharedMaterial = solidMetalMat;

                GameObject dishPanel = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                dishPanel.transform.SetParent(base.transform, false);
                dishPanel.transform.localPosition = new Vector3(0f, 6.2f, 0.4f);
                dishPanel.transform.localScale = new Vector3(1.8f, 1.8f, 0.45f);
                if (solidMetalMat != null) dishPanel.GetComponent<Renderer>().sharedMaterial = solidMetalMat;
            }

            // Created at local height 4.3, the base height Update bobs it around after completion.
            completedCheckmarkObj = BiomassDataCenterController.CreateSeamless3DCheckmarkBadge(base.transform, new Vector3(0f, 4.3f, 0f), 0.95f);

            // The orange point light marks a tower that is still pending; completion switches it
            // off.
            GameObject lightObj = new GameObject("SignalTowerLight");
            lightObj.transform.SetParent(base.transform, false);
            lightObj.transform.localPosition = new Vector3(0f, 4.5f, 0f);
            towerLight = lightObj.AddComponent<Light>();
            towerLight.type = LightType.Point;
            towerLight.color = new Color(1f, 0.55f, 0.15f); 
            towerLight.range = 18f;
            towerLight.intensity = 7.0f; 
        }

        /// <summary>
        /// Refills all five slots and restarts at step 0. It runs at Start, on each opening, and
        /// after each non-final round.
        /// </summary>
        private void GenerateNewInputCombo()
        {
            for (int i = 0; i < comboSequence.Length; i++)
                comboSequence[i] = PossibleKeys[UnityEngine.Random.Range(0, PossibleKeys.Length)];
            currentComboStep = 0;
        }

        /// <summary>
        /// Returns the first living player body, in PlayerCharacterMasterController.instances
        /// order, that is within radius; this is not the nearest one. With players at 6 and 2 units
        /// listed in that order and radius 7, the one at 6 is returned. dist stays float.MaxValue
        /// when none qualify.
        /// </summary>
        private CharacterBody GetFirstPlayerInRadius(float radius, out float dist)
        {
            dist = float.MaxValue;
            foreach (var pc in PlayerCharacterMasterController.instances)
            {
                var b = pc?.master?.GetBody();
                if (b != null && b.healthComponent != null && b.healthComponent.alive)
                {
                    float d = Vector3.Distance(b.corePosition, base.transform.position);
                    if (d <= radius)
                    {
                        dist = d;
                        return b;
                    }
                }
            }
            return null;
        }

        void Update()
        {
            // After completion only the badge animates: it spins 40° per second and bobs ±0.06
            // around 4.3 on a 2.5 rad/s sine. All player checks are skipped.
            if (isCompleted)
            {
                if (completedCheckmarkObj != null)
                {
                    completedCheckmarkObj.transform.Rotate(Vector3.up * 40f * Time.deltaTime);
                    float bobOffset = Mathf.Sin(Time.time * 2.5f) * 0.06f;
                    completedCheckmarkObj.transform.localPosition = new Vector3(0f, 4.3f + bobOffset, 0f);
                }
                return; 
            }

            CharacterBody body = GetFirstPlayerInRadius(7.0f, out float distToPlayer);

            // Nobody within 7 units closes the mini-game; the combo is rerolled the next time it
            // opens.
            if (body == null)
            {
                if (isMiniGameOpen) isMiniGameOpen = false;
                return;
            }

            // Opening needs 5.5 units, but the game stays open out to 7, so small drifts near the
            // edge do not close it.
            if (!isMiniGameOpen && distToPlayer <= 5.5f)
            {
                if (body.inputBank != null && body.inputBank.interact.justPressed)
                {
                    StartMiniGame();
                }
            }

            // Applied every frame while open: horizontal and upward velocity are zeroed, but
            // Mathf.Min keeps any downward speed so the player still falls. Clearing moveVector
            // stops WASD from walking the character during input.
            if (isMiniGameOpen)
            {
                if (body.characterMotor != null)
                {
                    body.characterMotor.velocity = new Vector3(0f, Mathf.Min(0f, body.characterMotor.velocity.y), 0f);
                    body.characterMotor.moveDirection = Vector3.zero;
                }
                if (body.inputBank != null)
                {
                    body.inputBank.moveVector = Vector3.zero;
                }
            }
        }

        /// <summary>
        /// Handles combo keys from the GUI event stream while the mini-game is open.
        /// </summary>
        private void ProcessMiniGameKeyEvent(Event e)
        {
            if (e == null) return;
            // A KeyUp of the held key releases the repeat block, so pressing the same key again
            // counts as a new step.
            if (e.type == EventType.KeyUp && e.keyCode == heldComboKey)
                heldComboKey = KeyCode.None;

            // Only fresh KeyDown events pass; auto-repeats of the held physical key stop here.
            if (e.type != EventType.KeyDown || e.keyCode == KeyCode.None || e.keyCode == heldComboKey)
                return;

            KeyCode normalized = KeyCode.None;
            // Arrow keys map onto WASD, so either layout matches the combo. Any other key returns
            // without being consumed.
            if (e.keyCode == KeyCode.W || e.keyCode == KeyCode.UpArrow) normalized = KeyCode.W;
            else if (e.keyCode == KeyCode.S || e.keyCode == KeyCode.DownArrow) normalized = KeyCode.S;
            else if (e.keyCode == KeyCode.A || e.keyCode == KeyCode.LeftArrow) normalized = KeyCode.A;
            else if (e.keyCode == KeyCode.D || e.keyCode == KeyCode.RightArrow) normalized = KeyCode.D;
            if (normalized == KeyCode.None) return;

            // The raw key is stored, so holding W does not block a separate UpArrow press.
            heldComboKey = e.keyCode; // track the physical key so held auto-repeat doesn't fire extra steps
            KeyCode expected = comboSequence[currentComboStep];
            if (normalized == expected)
            {
                currentComboStep++;
                Util.PlaySound("Play_UI_menuHover", base.gameObject);

                // Five correct keys finish a round; the third round completes the tower, otherwise
                // a fresh combo starts.
                if (currentComboStep >= comboSequence.Length)
                {
                    completedRounds++;
                    Util.PlaySound("Play_UI_obj_casinoChest_open", base.gameObject);

                    if (completedRounds >= RequiredRounds)
                        CompleteSignalTowerActivation();
                    else
                        GenerateNewInputCombo();
                }
            }
            else
            {
                // A wrong key restarts the same combo from its first key rather than rerolling it.
                currentComboStep = 0;
                Util.PlaySound("Play_UI_insufficientFunds", base.gameObject);
            }
            // Marks the event used so later OnGUI handlers in this frame do not see it;
            // unrecognised keys returned earlier and stay unconsumed.
            e.Use();
        }

        private void CompleteSignalTowerActivation()
        {
            // Flags are set first, so Update and OnGUI stop the mini-game and input freeze from
            // the next call.
            isCompleted = true;
            isMiniGameOpen = false;

            if (purchaseInteraction != null) purchaseInteraction.SetAvailable(false);

            if (towerLight != null) towerLight.enabled = false; 
            if (completedCheckmarkObj != null) completedCheckmarkObj.SetActive(true);

            if (BiomassConstructorPlugin.SpawnVfxPrefab != null)
                EffectManager.SpawnEffect(BiomassConstructorPlugin.SpawnVfxPrefab, new EffectData { origin = base.transform.position + Vector3.up * 2.5f, scale = 4.0f }, true);

            Util.PlaySound("Play_UI_levelUp", base.gameObject);

            // Adds 15 and clamps at 100; for example, 92 becomes 100.
            BiomassExpansionManager.SingularityProgress = Mathf.Min(100f, BiomassExpansionManager.SingularityProgress + 15f);

            // Biomass goes to the active pylon master's controller when that body exists; without
            // a body it is banked in the static SavedBiomass. A body without the controller
            // receives nothing.
            CharacterBody masterBody = PlaceConstructorPylonState.ActivePylonMaster?.GetBody();
            if (masterBody != null)
            {
                var masterCore = masterBody.GetComponent<ConstructorPylonController>();
                if (masterCore != null) masterCore.AddBiomass(30f);
            }
            else ConstructorPylonController.SavedBiomass += 30f;

            // Runs after the Biomass grant and may be passed a null body.
            BiomassExpansionManager.ConsumeExcessEvolutionPointsIfMaxed(masterBody);

            // Broadcast only when the config entry exists and is enabled.
            if (BiomassExpansionBootstrap.CfgEnableTelemetryBroadcasts != null && BiomassExpansionBootstrap.CfgEnableTelemetryBroadcasts.Value)
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = $"<color=#F2C94C>[Signal Tower #{towerIndex} Online]</color> Deep-space telemetry synced! <color=#7CE882>+30 Biomass & +15% AI Singularity!</color>" });
        }

        /// <summary>
        /// Maps the four combo keys to arrow glyphs; any other key falls back to its enum name.
        /// </summary>
        private string KeyToArrowLabel(KeyCode k)
        {
            switch (k)
            {
                case KeyCode.W: return "▲ [W]";
                case KeyCode.S: return "▼ [S]";
                case KeyCode.A: return "◄ [A]";
                case KeyCode.D: return "► [D]";
                default: return k.ToString();
            }
        }

        /// <summary>
        /// Shows the combo prompt and consumes combo keys from the current GUI event.
        /// </summary>
        void OnGUI()
        {
            // Draws nothing while completed, closed, or while the game is effectively paused at a
            // time scale of 0.01 or less.
            if (isCompleted || !isMiniGameOpen || Time.timeScale <= 0.01f) return;

            // Uses the same 7-unit radius as Update, so the prompt disappears exactly when Update
            // would close it.
            if (GetFirstPlayerInRadius(7.0f, out _) == null) return;

            GUIStyle promptStyle = new GUIStyle(GUI.skin.label) { fontSize = 15, richText = true };
            promptStyle.normal.textColor = Color.white;

            // OnGUI runs once per GUI event, and each call handles that event before drawing, so
            // the display already reflects the key just handled.
            ProcessMiniGameKeyEvent(Event.current);

            float panelW = 480f;
            float panelH = 84f;
            // The panel is 480×84, centred horizontally and placed 22% down the screen.
            float panelX = (Screen.width - panelW) / 2f;
            float panelY = Screen.height * 0.22f;
            Rect bgRect = new Rect(panelX, panelY, panelW, panelH);

            GUI.Box(bgRect, GUIContent.none);

            string comboDisplay = "";
            // Keys already matched show green, the expected key shows yellow in brackets, and
            // later keys show grey.
            for (int i = 0; i < comboSequence.Length; i++)
            {
                string label = KeyToArrowLabel(comboSequence[i]);
                if (i < currentComboStep) comboDisplay += $"<color=#7CE882><b>{label}</b></color>   ";
                else if (i == currentComboStep) comboDisplay += $"<color=#F2C94C><b>[{label}]</b></color>   ";
                else comboDisplay += $"<color=#8A94A0>{label}</color>   ";
            }

            // Shows the round in progress: with one round done the header reads 2/3.
            GUI.Label(new Rect(bgRect.x + 22, bgRect.y + 12, bgRect.width - 40, 26), $"<b><color=#F2C94C>SIGNAL TOWER #{towerIndex}</color> — Sequence: <color=#7CE882>{completedRounds + 1}/{RequiredRounds}</color></b>", promptStyle);
            GUI.Label(new Rect(bgRect.x + 22, bgRect.y + 44, bgRect.width - 40, 26), $"<b>Meditate Input:</b>   {comboDisplay}", promptStyle);
        }
    }

    /// <summary>
    /// Server-side summoner attached to a rogue boss body. While the boss lives it keeps up to five
    /// clone minions, each spawned 7 seconds after the previous one.
    /// </summary>
    public class RogueBiomassBossController : MonoBehaviour
    {
        public CharacterBody targetPlayer;
        public CharacterMaster bossMaster;

        private CharacterBody bossBody;
        private float summonTimer = 0f;
        /// <summary>
        /// Local list of this boss's clones; each entry is also held in the shared
        /// ActiveRogueMinions and removed from both together.
        /// </summary>
        private readonly List<CharacterMaster> rogueMinions = new List<CharacterMaster>();

        void Start()
        {
            // The controller must sit on the boss's own body object, since a missing CharacterBody
            // makes Update return immediately.
            bossBody = base.GetComponent<CharacterBody>();
            Light auraLight = base.gameObject.AddComponent<Light>();
            auraLight.type = LightType.Point;
            auraLight.color = new Color(1f, 0.15f, 0.15f);
            auraLight.range = 28f;
            auraLight.intensity = 12f;
        }

        void Update()
        {
            // Clients and dead or unset bosses skip everything, so only the server spawns and
            // prunes.
            if (!NetworkServer.active || bossBody == null || bossBody.healthComponent == null || !bossBody.healthComponent.alive) return;

            // Iterates backwards so RemoveAt does not shift entries still to be checked. Dead,
            // bodiless or destroyed clones are removed from both lists.
            for (int i = rogueMinions.Count - 1; i >= 0; i--)
            {
                if (rogueMinions[i] == null || rogueMinions[i].GetBody() == null || !rogueMinions[i].GetBody().healthComponent.alive)
                {
                    BiomassExpansionManager.ActiveRogueMinions.Remove(rogueMinions[i]);
                    rogueMinions.RemoveAt(i);
                }
            }

            // The timer keeps growing while the five-clone cap is reached, so a new clone appears
            // as soon as a slot frees after 7 seconds have passed.
            summonTimer += Time.deltaTime;
            if (summonTimer >= 7.0f && rogueMinions.Count < 5)
            {
                summonTimer = 0f;
                SpawnRogueCloneAgainstPlayer();
            }
        }

        private void SpawnRogueCloneAgainstPlayer()
        {
            // Uses the last valid master index if one is set, otherwise GolemMaster. A null prefab
            // or a forbidden clone name also falls back to GolemMaster, and if that is missing
            // nothing spawns.
            GameObject masterPrefab = RoR2.MasterCatalog.GetMasterPrefab(ConstructorPylonController.LastValidMasterIndex != RoR2.MasterCatalog.MasterIndex.none ? ConstructorPylonController.LastValidMasterIndex : RoR2.MasterCatalog.FindMasterIndex("GolemMaster"));
            if (masterPrefab == null || BiomassExpansionManager.IsForbiddenCloneName(masterPrefab.name)) masterPrefab = RoR2.MasterCatalog.GetMasterPrefab(RoR2.MasterCatalog.FindMasterIndex("GolemMaster"));
            if (masterPrefab == null) return;

            // Places the clone 5 units from the boss in a random horizontal direction, snapped to
            // the ground.
            Vector2 offsetCircle = UnityEngine.Random.insideUnitCircle.normalized * 5f;
            Vector3 spawnPos = BiomassConstructorPlugin.SnapPositionToGround(base.transform.position + new Vector3(offsetCircle.x, 0f, offsetCircle.y), 1.2f);
            GameObject cloneObj = UnityEngine.Object.Instantiate(masterPrefab, spawnPos, Quaternion.identity);
            CharacterMaster cloneMaster = cloneObj.GetComponent<CharacterMaster>();
            if (cloneMaster != null)
            {
                // The team is set before NetworkServer.Spawn so clients receive the clone already
                // on the monster team.
                cloneMaster.teamIndex = TeamIndex.Monster;
                NetworkServer.Spawn(cloneObj);
                if (bossMaster?.inventory != null && cloneMaster.inventory != null)
                {
                    // The clone copies the boss's items before its body spawns, then forbidden
                    // items are stripped from that copy.
                    cloneMaster.inventory.CopyItemsFrom(bossMaster.inventory);
                    ConstructorPylonController.StripForbiddenItemsFromInventory(cloneMaster.inventory);
                }
                cloneMaster.SpawnBodyHere();
                CharacterBody cloneBody = cloneMaster.GetBody();
                if (cloneBody != null) { Light glowLight = cloneBody.gameObject.AddComponent<Light>(); glowLight.type = LightType.Point; glowLight.color = new Color(1f, 0.15f, 0.15f); glowLight.range = 8f; glowLight.intensity = 4f; }
                // The clone counts toward the cap of five from now on, even before its body has
                // had a frame.
                rogueMinions.Add(cloneMaster);
                BiomassExpansionManager.ActiveRogueMinions.Add(cloneMaster);
            }
        }
    }
}
