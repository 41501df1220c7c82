/*
 * Builds a holdout objective at runtime and runs it from inactive, through charging, to completed.
 * Start builds the structure from primitives, then adds the floating hologram parts, badge, light
 * and zone ring, then the collider and interaction components. Update animates the hologram,
 * starts the holdout when a nearby living player presses interact, fills chargeProgress while a
 * player stands in the zone, and on the server spawns a defender every 8 seconds and finishes at
 * 100. Completion hides the hologram, shows the checkmark badge and hands out biomass, an upgrade
 * point and singularity progress through shared static fields. OnGUI shows the charge percentage
 * while a player is in the zone.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using RoR2;

namespace BiomassConstructor
{
    /// <summary>
    /// Holdout data center built as a single combined solid mesh with floating hologram rings.
    /// Once activated, players charge it by staying inside the zone while defenders spawn.
    /// On completion a floating 3D checkmark badge is shown and rewards are granted.
    /// </summary>
    public class BiomassDataCenterController : MonoBehaviour
    {
        public int towerIndex = 1;
        /// <summary>
        /// Set once by ActivateDataCenter and never cleared; while true, Update charges instead of
        /// watching for interact presses.
        /// </summary>
        public bool isActivated = false;
        /// <summary>
        /// Set by CompleteDataCenterDownload; after that Update only animates the badge and OnGUI
        /// draws nothing.
        /// </summary>
        public bool isCompleted = false;
        /// <summary>
        /// Percent-like value that grows by 5.5 per second with a player in the zone; completion is
        /// checked against 100.
        /// </summary>
        public float chargeProgress = 0f;
        /// <summary>
        /// Radius used for zone presence, the zone ring's uniform scale and the GUI check alike.
        /// </summary>
        public const float HoldoutRadius = 18f;
        /// <summary>
        /// Counts seconds since the last defender spawn; it advances only where
        /// NetworkServer.active is true.
        /// </summary>
        private float guardSpawnTimer = 0f;

        /// <summary>
        /// Point light over the hologram; turned amber on activation and disabled on completion.
        /// </summary>
        Light beaconLight;
        /// <summary>
        /// Copy of the MushroomWard indicator; stays null if the prefab or its child is missing, so
        /// every use is null-checked.
        /// </summary>
        GameObject visualRingObj;
        Transform gyroRingOuter;
        Transform gyroRingMiddle;
        Transform gyroRingInner;
        Transform coreFloatingCrystal;

        // Floating completion badge indicator components & custom materials
        private GameObject completedCheckmarkObj;
        /// <summary>
        /// Kept so SetupRaycastAndInteraction can hand it to Highlight; it must be assigned before
        /// that method runs.
        /// </summary>
        private MeshRenderer monolithRenderer;

        /// <summary>
        /// Made unavailable on activation so it no longer reads as usable.
        /// </summary>
        private PurchaseInteraction purchaseInteraction;

        /// <summary>
        /// BuildCombinedSolidArchitecture must run before SetupRaycastAndInteraction, because the
        /// Highlight set up there takes monolithRenderer, which stays null until the structure is
        /// built.
        /// </summary>
        void Start()
        {
            BuildCombinedSolidArchitecture();
            BuildHologramCore();
            SetupRaycastAndInteraction();
        }

        private void BuildCombinedSolidArchitecture()
        {
            // Generate base cylinder and cube unit meshes
            GameObject cylTemp = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            // Instantiate copies the primitive's shared mesh, so the temporary object can be
            // destroyed at once without losing the mesh data used below.
            Mesh cylinderMesh = UnityEngine.Object.Instantiate(cylTemp.GetComponent<MeshFilter>().sharedMesh);
            // DestroyImmediate removes the temporary primitive, with its collider and renderer, in
            // the same frame.
            UnityEngine.Object.DestroyImmediate(cylTemp);

            GameObject cubeTemp = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Mesh cubeMesh = UnityEngine.Object.Instantiate(cubeTemp.GetComponent<MeshFilter>().sharedMesh);
            UnityEngine.Object.DestroyImmediate(cubeTemp);

            // Combine instances into one solid monolithic mesh structure
            List<CombineInstance> combineInstances = new List<CombineInstance>();

            // 1. Wide Flat Base Platform (Scale: 5.6x0.45x5.6, Center Y: 0.45)
            combineInstances.Add(new CombineInstance
            {
                mesh = cylinderMesh,
                transform = Matrix4x4.TRS(new Vector3(0f, 0.45f, 0f), Quaternion.identity, new Vector3(5.6f, 0.45f, 5.6f))
            });

            // 2. Central Server Array Pillar (Scale: 2.4x6.8x2.4, Center Y: 3.8)
            combineInstances.Add(new CombineInstance
            {
                mesh = cubeMesh,
                transform = Matrix4x4.TRS(new Vector3(0f, 3.8f, 0f), Quaternion.identity, new Vector3(2.4f, 6.8f, 2.4f))
            });

            // 3. Corner Pillars (4 pillars at positions: (1.85, 2.8, 1.85), (-1.85, 2.8, 1.85), (1.85, 2.8, -1.85), (-1.85, 2.8, -1.85))
            Vector3[] cornerOffsets = new[]
            {
                new Vector3(1.85f, 2.8f, 1.85f),
                new Vector3(-1.85f, 2.8f, 1.85f),
                new Vector3(1.85f, 2.8f, -1.85f),
                new Vector3(-1.85f, 2.8f, -1.85f)
            };
            // Each corner pillar is 4.8 tall centred at 2.8, so it spans y 0.4 to 5.2, sitting on
            // the base platform, which spans y 0 to 0.9.
            for (int i = 0; i < cornerOffsets.Length; i++)
            {
                combineInstances.Add(new CombineInstance
                {
                    mesh = cubeMesh,
                    transform = Matrix4x4.TRS(cornerOffsets[i], Quaternion.identity, new Vector3(0.85f, 4.8f, 0.85f))
                });
            }

            // 4. Overhead Roof Canopy (Scale: 3.2x0.35x3.2, Center Y: 7.3)
            combineInstances.Add(new CombineInstance
            {
                mesh = cylinderMesh,
                transform = Matrix4x4.TRS(new Vector3(0f, 7.3f, 0f), Quaternion.identity, new Vector3(3.2f, 0.35f, 3.2f))
            });

            // Construct combined solid mesh
            Mesh combinedMesh = new Mesh();
            combinedMesh.name = "DataCenterCombinedMesh";
            // mergeSubMeshes=true gives one submesh, so the single material below covers all
            // parts; useMatrices=true bakes each TRS into the vertices, e.g. the central cube
            // scaled 6.8 tall at y 3.8 spans y 0.4 to 7.2 and ends inside the roof disc (y 6.95 to
            // 7.65).
            combinedMesh.CombineMeshes(combineInstances.ToArray(), true, true);
            // The unit meshes are no longer needed because CombineMeshes has copied their vertices
            // into combinedMesh.
            UnityEngine.Object.Destroy(cylinderMesh);
            UnityEngine.Object.Destroy(cubeMesh);
            // Normals and bounds are recomputed from the merged triangles so lighting and culling
            // match the combined shape.
            combinedMesh.RecalculateNormals();
            combinedMesh.RecalculateBounds();

            // Spawn single child model
            GameObject solidModel = new GameObject("SolidMonolithStructure");
            // worldPositionStays=false keeps the model in local space, so the offsets baked into
            // the mesh are relative to this object.
            solidModel.transform.SetParent(transform, false);
            solidModel.transform.localPosition = Vector3.zero;
            solidModel.transform.localRotation = Quaternion.identity;

            MeshFilter mf = solidModel.AddComponent<MeshFilter>();
            mf.sharedMesh = combinedMesh;

            monolithRenderer = solidModel.AddComponent<MeshRenderer>();
            // Uses a material cached on another class; if that is null the renderer keeps no
            // material.
            monolithRenderer.sharedMaterial = BiomassExpansionManager.CachedSolidMetalMaterial;
        }

        private void SetupRaycastAndInteraction()
        {
            // Attach BoxCollider covering the whole structure as the raycast target
            BoxCollider boxCol = gameObject.AddComponent<BoxCollider>();
            // Height 10.5 centred at 5 spans y -0.25 to 10.25, enough to take in the roof, the
            // hologram at 8.6 and the badge at 9.2; the 6.8 width covers the 5.6-wide base.
            boxCol.size = new Vector3(6.8f, 10.5f, 6.8f);
            boxCol.center = new Vector3(0f, 5.0f, 0f);
            boxCol.isTrigger = false;
            // Layer 0 is Unity's Default layer, so the box is hit by raycasts that include
            // Default.
            gameObject.layer = 0;

            // Attach locator to act as interaction focus target
            EntityLocator locator = gameObject.AddComponent<EntityLocator>();
            locator.entity = gameObject;

            // Attach ModelLocator so Highlight and renderers work
            ModelLocator mLoc = gameObject.AddComponent<ModelLocator>();
            // The model and its base both point at this object's own transform, since the solid
            // mesh is a direct child of it.
            mLoc.modelTransform = transform;
            mLoc.modelBaseTransform = transform;

            // Attach Highlight component to outline the structure under the cursor
            Highlight highlight = gameObject.AddComponent<Highlight>();
            highlight.targetRenderer = monolithRenderer;
            highlight.strength = 1.2f;

            // Attach free PurchaseInteraction component
            purchaseInteraction = gameObject.AddComponent<PurchaseInteraction>();
            purchaseInteraction.displayNameToken = "BIOMASS_DATACENTER_NAME";
            purchaseInteraction.contextToken = "BIOMASS_DATACENTER_CONTEXT";
            // No cost type and a cost of 0, with no difficulty scaling, make the interaction free.
            purchaseInteraction.costType = CostTypeIndex.None;
            purchaseInteraction.cost = 0;
            purchaseInteraction.automaticallyScaleCostWithDifficulty = false;
            purchaseInteraction.available = true;
        }

        /// <summary>
        /// Gives obj the shared material when there is one; otherwise it tints the renderer's own
        /// material, which Unity copies per renderer on first access, so the fallback colour
        /// affects only obj.
        /// </summary>
        private void ApplyMaterial(GameObject obj, Material mat, Color fallbackColor)
        {
            Renderer rend = obj.GetComponent<Renderer>();
            if (rend == null) return;
            if (mat != null)
            {
                rend.sharedMaterial = mat;
            }
            else
            {
                rend.material.color = fallbackColor;
            }
        }

        /// <summary>
        /// All hologram parts are centred at local y 8.6, above the roof. Each primitive loses its
        /// collider so only the BoxCollider takes hits.
        /// </summary>
        private void BuildHologramCore()
        {
            Material holoMat = BiomassConstructorPlugin.HologramBlueprintMaterial;

            // Layer 1: Outer rim disc
            GameObject ring1 = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            ring1.transform.SetParent(transform, false);
            ring1.transform.localPosition = new Vector3(0f, 8.6f, 0f);
            // A cylinder primitive is 2 units tall, so y scale 0.04 makes a disc 0.08 thick and
            // 2.8 across.
            ring1.transform.localScale = new Vector3(2.8f, 0.04f, 2.8f);
            Collider c1 = ring1.GetComponent<Collider>();
            if (c1 != null) UnityEngine.Object.Destroy(c1);
            ApplyMaterial(ring1, holoMat, new Color(0.2f, 0.95f, 0.8f)); // Cyan-Green
            this.gyroRingOuter = ring1.transform;

            // Layer 2: Middle rotated rim disc
            GameObject ring2 = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            ring2.transform.SetParent(transform, false);
            ring2.transform.localPosition = new Vector3(0f, 8.6f, 0f);
            ring2.transform.localScale = new Vector3(2.1f, 0.04f, 2.1f);
            Collider c2 = ring2.GetComponent<Collider>();
            if (c2 != null) UnityEngine.Object.Destroy(c2);
            ApplyMaterial(ring2, holoMat, new Color(0.3f, 1f, 0.5f)); // Green
            this.gyroRingMiddle = ring2.transform;

            // Layer 3: Inner bounding disc
            GameObject ring3 = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            ring3.transform.SetParent(transform, false);
            ring3.transform.localPosition = new Vector3(0f, 8.6f, 0f);
            ring3.transform.localScale = new Vector3(1.4f, 0.04f, 1.4f);
            Collider c3 = ring3.GetComponent<Collider>();
            if (c3 != null) UnityEngine.Object.Destroy(c3);
            ApplyMaterial(ring3, holoMat, new Color(0.2f, 0.85f, 1f)); // Blue-Cyan
            this.gyroRingInner = ring3.transform;

            // Pulsing Core Server Crystal
            GameObject coreOrb = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            coreOrb.transform.SetParent(transform, false);
            coreOrb.transform.localPosition = new Vector3(0f, 8.6f, 0f);
            coreOrb.transform.localScale = new Vector3(0.85f, 1.25f, 0.85f);
            Collider c4 = coreOrb.GetComponent<Collider>();
            if (c4 != null) UnityEngine.Object.Destroy(c4);
            ApplyMaterial(coreOrb, holoMat, new Color(0.35f, 1f, 0.75f));
            this.coreFloatingCrystal = coreOrb.transform;

            // Spawn floating 3D checkmark badge (hidden by default)
            this.completedCheckmarkObj = CreateSeamless3DCheckmarkBadge(transform, new Vector3(0f, 9.2f, 0f), 1.35f);

            // Beacon light element
            GameObject lightObj = new GameObject("DataCenterLight");
            lightObj.transform.SetParent(transform, false);
            lightObj.transform.localPosition = new Vector3(0f, 8.6f, 0f);
            this.beaconLight = lightObj.AddComponent<Light>();
            this.beaconLight.type = LightType.Point;
            this.beaconLight.color = new Color(0.2f, 0.85f, 1f);
            this.beaconLight.range = 28f;
            this.beaconLight.intensity = 8f;

            // Visual zone ring cloned from the MushroomWard indicator, scaled to the holdout radius
            if (BiomassConstructorPlugin.MushroomWardPrefab != null)
            {
                Transform mainIndicator = BiomassConstructorPlugin.MushroomWardPrefab.transform.Find("Indicator");
                if (mainIndicator != null)
                {
                    visualRingObj = UnityEngine.Object.Instantiate(mainIndicator.gameObject, transform);
                    visualRingObj.transform.localPosition = Vector3.zero;
                    // Scaled uniformly by HoldoutRadius (18) and hidden until ActivateDataCenter
                    // turns it on.
                    visualRingObj.transform.localScale = Vector3.one * HoldoutRadius;
                    visualRingObj.SetActive(false);
                }
            }
        }

        // ==============================================================================================
        // SOLID HOLOGRAPHIC BADGE MATERIALS
        // ==============================================================================================
        private static Material s_solidHoloGreenMat = null;
        /// <summary>
        /// Both materials are static and created lazily, so every badge in the scene shares the
        /// same two instances.
        /// </summary>
        private static Material s_solidHoloWhiteMat = null;

        /// <summary>
        /// Returns the cached material if there is one. Otherwise it tries three shaders in order;
        /// if none is found it returns null, caches nothing and retries on the next call.
        /// </summary>
        public static Material GetSolidHoloGreenMaterial()
        {
            if (s_solidHoloGreenMat != null) return s_solidHoloGreenMat;
            Shader stdShader = Shader.Find("Hopoo Games/Deferred/Standard") ?? Shader.Find("Standard") ?? Shader.Find("Unlit/Color");
            if (stdShader != null)
            {
                s_solidHoloGreenMat = new Material(stdShader);
                s_solidHoloGreenMat.name = "matHoloCheckmarkSolidGreenFinal";
                Color holoGreen = new Color(0.2f, 0.95f, 0.45f, 1.0f);
                s_solidHoloGreenMat.color = holoGreen;
                // Shader property names differ between the candidate shaders, so each colour is
                // set only where the shader declares that property.
                if (s_solidHoloGreenMat.HasProperty("_Color")) s_solidHoloGreenMat.SetColor("_Color", holoGreen);
                if (s_solidHoloGreenMat.HasProperty("_EmColor")) s_solidHoloGreenMat.SetColor("_EmColor", new Color(0.15f, 0.75f, 0.35f, 1.0f));
                if (s_solidHoloGreenMat.HasProperty("_EmissionColor")) s_solidHoloGreenMat.SetColor("_EmissionColor", new Color(0.15f, 0.75f, 0.35f, 1.0f));
                s_solidHoloGreenMat.EnableKeyword("_EMISSION");
            }
            return s_solidHoloGreenMat;
        }

        /// <summary>
        /// Built the same way as the green material. Its emission components above 1 (1.2, 1.35,
        /// 1.5) make a glow brighter than plain white.
        /// </summary>
        public static Material GetSolidHoloWhiteMaterial()
        {
            if (s_solidHoloWhiteMat != null) return s_solidHoloWhiteMat;
            Shader stdShader = Shader.Find("Hopoo Games/Deferred/Standard") ?? Shader.Find("Standard") ?? Shader.Find("Unlit/Color");
            if (stdShader != null)
            {
                s_solidHoloWhiteMat = new Material(stdShader);
                s_solidHoloWhiteMat.name = "matHoloCheckmarkSolidWhiteFinal";
                Color whiteBase = new Color(0.92f, 0.97f, 1.0f, 1.0f);
                s_solidHoloWhiteMat.color = whiteBase;
                if (s_solidHoloWhiteMat.HasProperty("_Color")) s_solidHoloWhiteMat.SetColor("_Color", whiteBase);
                Color holoGlow = new Color(1.2f, 1.35f, 1.5f, 1.0f);
                if (s_solidHoloWhiteMat.HasProperty("_EmColor")) s_solidHoloWhiteMat.SetColor("_EmColor", holoGlow);
                if (s_solidHoloWhiteMat.HasProperty("_EmissionColor")) s_solidHoloWhiteMat.SetColor("_EmissionColor", holoGlow);
                s_solidHoloWhiteMat.EnableKeyword("_EMISSION");
            }
            return s_solidHoloWhiteMat;
        }

        // ==============================================================================================
        // 3D CHECKMARK BADGE CONSTRUCTOR (Hidden until completed)
        // ==============================================================================================
        public static GameObject CreateSeamless3DCheckmarkBadge(Transform parent, Vector3 localPos, float scale)
        {
            GameObject badge = new GameObject("SeamlessHoloCheckmark_Root");
            badge.transform.SetParent(parent, false);
            badge.transform.localPosition = localPos;
            badge.transform.localRotation = Quaternion.identity;
            // Child offsets below are in badge units, so with scale 1.35 the long leg's 0.7 y
            // scale, on a 2-unit capsule, is about 1.89 units long in the parent's space.
            badge.transform.localScale = Vector3.one * scale;

            Material badgeMat = GetSolidHoloGreenMaterial();
            Material elbowMat = GetSolidHoloWhiteMaterial();

            // SUB-COMPONENT 1: Central Joint Vertex
            GameObject vertex = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            vertex.name = "ApexJoint";
            vertex.transform.SetParent(badge.transform, false);
            vertex.transform.localPosition = Vector3.zero;
            vertex.transform.localScale = new Vector3(0.18f, 0.18f, 0.18f);
            Collider vCol = vertex.GetComponent<Collider>();
            if (vCol != null) UnityEngine.Object.Destroy(vCol);
            if (elbowMat != null) vertex.GetComponent<Renderer>().sharedMaterial = elbowMat;

            // SUB-COMPONENT 2: Short Downward Leg
            GameObject shortLeg = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            shortLeg.name = "ShortLeg";
            shortLeg.transform.SetParent(badge.transform, false);
            shortLeg.transform.localPosition = new Vector3(-0.18f, 0.18f, 0f);
            // A 45° tilt about Z plus the offset up and to the left makes the short stroke meet
            // the joint at the origin.
            shortLeg.transform.localRotation = Quaternion.Euler(0f, 0f, 45f);
            shortLeg.transform.localScale = new Vector3(0.16f, 0.32f, 0.16f);
            Collider sCol = shortLeg.GetComponent<Collider>();
            if (sCol != null) UnityEngine.Object.Destroy(sCol);
            if (elbowMat != null) shortLeg.GetComponent<Renderer>().sharedMaterial = elbowMat;

            // SUB-COMPONENT 3: Longer Upward Leg
            GameObject longLeg = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            longLeg.name = "LongLeg";
            longLeg.transform.SetParent(badge.transform, false);
            longLeg.transform.localPosition = new Vector3(0.36f, 0.48f, 0f);
            // The -38° tilt leans the long stroke up and to the right, giving the checkmark its
            // uneven V.
            longLeg.transform.localRotation = Quaternion.Euler(0f, 0f, -38f);
            longLeg.transform.localScale = new Vector3(0.16f, 0.7f, 0.16f);
            Collider lCol = longLeg.GetComponent<Collider>();
            if (lCol != null) UnityEngine.Object.Destroy(lCol);
            if (elbowMat != null) longLeg.GetComponent<Renderer>().sharedMaterial = elbowMat;

            // SUB-COMPONENT 4: Halo ring behind the checkmark
            GameObject ringBase = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            ringBase.name = "BadgeHaloRing";
            ringBase.transform.SetParent(badge.transform, false);
            ringBase.transform.localPosition = new Vector3(0.08f, 0.32f, 0f);
            // Rotating 90° about X turns the flat cylinder to face along Z, so the halo stands
            // upright behind the strokes.
            ringBase.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            ringBase.transform.localScale = new Vector3(1.4f, 0.02f, 1.4f);
            Collider rCol = ringBase.GetComponent<Collider>();
            if (rCol != null) UnityEngine.Object.Destroy(rCol);
            if (badgeMat != null) ringBase.GetComponent<Renderer>().sharedMaterial = badgeMat;

            // Local point light
            Light badgeLight = badge.AddComponent<Light>();
            badgeLight.type = LightType.Point;
            badgeLight.color = new Color(0.7f, 1f, 0.85f);
            badgeLight.range = 7f;
            badgeLight.intensity = 2f;

            badge.SetActive(false); // Master toggle hidden until charge completion
            return badge;
        }

        /// <summary>
        /// Scans players in instance order and returns the first living body whose core lies within
        /// radius; dist stays float.MaxValue when it returns null.
        /// </summary>
        private CharacterBody GetFirstPlayerInRadius(float radius, out float dist)
        {
            dist = float.MaxValue;
            foreach (var instance in PlayerCharacterMasterController.instances)
            {
                // Null-conditionals skip entries with no master or no spawned body.
                var body = instance?.master?.GetBody();
                if (body != null && body.healthComponent != null && body.healthComponent.alive)
                {
                    float d = Vector3.Distance(body.corePosition, transform.position);
                    if (d <= radius)
                    {
                        dist = d;
                        return body;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Runs in three branches: completed, only the badge animates; inactive, watch for an
        /// interact press; activated, charge, spawn and check for completion.
        /// </summary>
        void Update()
        {
            // ==============================================================================================
            // VISUAL COMPLETED REWARD BADGE (Floating & Rotating once completed)
            // ==============================================================================================
            if (isCompleted)
            {
                if (completedCheckmarkObj != null)
                {
                    completedCheckmarkObj.transform.Rotate(Vector3.up, 40f * Time.deltaTime);
                    // Sine hover of ±0.08 units around y 9.2, at 2.5 radians per second.
                    float hover = Mathf.Sin(Time.time * 2.5f) * 0.08f;
                    completedCheckmarkObj.transform.localPosition = new Vector3(0f, 9.2f + hover, 0f);
                }
                // The early return stops charging, spawning and hologram animation once completed;
                // it also keeps CompleteDataCenterDownload from running a second time.
                return;
            }

            // ==============================================================================================
            // HOLOGRAM ROTATION (Faster while activated)
            // ==============================================================================================
            float speedMult = isActivated ? 3.0f : 1.0f;
            if (gyroRingOuter != null)
            {
                gyroRingOuter.Rotate(Vector3.up, 35f * speedMult * Time.deltaTime);
            }
            if (gyroRingMiddle != null)
            {
                // This overload treats the vector as world-space Euler angles, not an axis: about
                // 38.9° per second on both X and Z at normal speed.
                gyroRingMiddle.Rotate(new Vector3(1f, 0f, 1f).normalized * 55f * speedMult * Time.deltaTime, Space.World);
            }
            if (gyroRingInner != null)
            {
                gyroRingInner.Rotate(new Vector3(0.5f, 1f, 0f).normalized * -80f * speedMult * Time.deltaTime, Space.World);
            }
            if (coreFloatingCrystal != null)
            {
                coreFloatingCrystal.Rotate(Vector3.up, 45f * speedMult * Time.deltaTime);
                // Crystal bobs ±0.18 units around y 8.6.
                float hoverY = 8.6f + Mathf.Sin(Time.time * 2.2f) * 0.18f;
                coreFloatingCrystal.localPosition = new Vector3(0f, hoverY, 0f);
            }

            // Returns the first living player found within the zone, not the closest. The interact
            // check below tests every living player, not only this one.
            CharacterBody playerInZone = GetFirstPlayerInRadius(HoldoutRadius, out _);

            // Starting the holdout goes through the input bank's interact press rather than the
            // PurchaseInteraction. Any living player within 8.5 units counts, and break stops
            // after the first trigger.
            if (!isActivated)
            {
                // Interact distance: 8.5 units
                foreach (var instance in PlayerCharacterMasterController.instances)
                {
                    var body = instance?.master?.GetBody();
                    if (body != null && body.healthComponent != null && body.healthComponent.alive && Vector3.Distance(body.corePosition, transform.position) <= 8.5f && body.inputBank != null && body.inputBank.interact.justPressed)
                    {
                        ActivateDataCenter();
                        break;
                    }
                }
            }
            else
            {
                if (playerInZone != null)
                {
                    // At 5.5 per second, reaching 100 takes about 18.2 seconds of someone standing
                    // in the zone; time with the zone empty adds nothing but does not reset
                    // progress.
                    chargeProgress += 5.5f * Time.deltaTime;
                }

                // Charge builds on every instance running Update, but spawning and completion
                // happen only where NetworkServer.active is true.
                if (NetworkServer.active)
                {
                    guardSpawnTimer += Time.deltaTime;
                    // The timer runs whether or not a player is in the zone, so an 18.2-second
                    // uninterrupted charge gets spawns at about 8 and 16 seconds.
                    if (guardSpawnTimer >= 8f)
                    {
                        guardSpawnTimer = 0f;
                        SpawnDataCenterDefenseMonster();
                    }

                    if (chargeProgress >= 100f)
                    {
                        CompleteDataCenterDownload();
                    }
                }
            }
        }

        /// <summary>
        /// The guard on both flags makes repeated calls, including after completion, do nothing.
        /// </summary>
        public void ActivateDataCenter()
        {
            if (isActivated || isCompleted) return;
            isActivated = true;

            if (purchaseInteraction != null)
            {
                purchaseInteraction.SetAvailable(false);
            }

            if (visualRingObj != null) visualRingObj.SetActive(true);
            if (beaconLight != null) beaconLight.color = new Color(1f, 0.78f, 0.2f);

            Util.PlaySound("Play_UI_obj_nullWard_activate", gameObject);

            // The config entry is null-checked before reading Value, so a missing entry sends no
            // chat message.
            if (BiomassExpansionBootstrap.CfgEnableTelemetryBroadcasts != null && BiomassExpansionBootstrap.CfgEnableTelemetryBroadcasts.Value)
            {
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage
                {
                    baseToken = "<color=#5CE1E6>[Biomass Data Center]</color> Holdout sequence initiated! Remain inside the perimeter to extract regional combat archives!"
                });
            }
        }

        /// <summary>
        /// Spawns one Lemurian on the monster team a fixed 12 units from the centre, inside the
        /// 18-unit zone. It returns quietly when the master prefab cannot be found.
        /// </summary>
        private void SpawnDataCenterDefenseMonster()
        {
            GameObject lemurPrefab = MasterCatalog.GetMasterPrefab(MasterCatalog.FindMasterIndex("LemurianMaster"));
            if (lemurPrefab == null) return;

            // Normalizing a random point in the unit circle keeps only its direction, so the
            // distance is always 12. A zero sample normalizes to zero and puts the spawn at the
            // centre.
            Vector2 offset = UnityEngine.Random.insideUnitCircle.normalized * 12.0f;
            Vector3 desiredPos = transform.position + new Vector3(offset.x, 0f, offset.y);
            // Sends the flat-plane point to the ground-snapping helper with an argument of 1.
            Vector3 snapped = BiomassConstructorPlugin.SnapPositionToGround(desiredPos, 1f);

            new MasterSummon
            {
                masterPrefab = lemurPrefab,
                position = snapped,
                rotation = Quaternion.identity,
                teamIndexOverride = TeamIndex.Monster,
                useAmbientLevel = true
            }.Perform();
        }

        /// <summary>
        /// Hides the hologram and zone ring, shows the badge, plays effects, then grants rewards.
        /// Update calls it only on the server once chargeProgress reaches 100.
        /// </summary>
        private void CompleteDataCenterDownload()
        {
            // Set first so that the next Update returns at the top and the rewards are granted
            // only once.
            isCompleted = true;

            if (visualRingObj != null) visualRingObj.SetActive(false);
            if (gyroRingOuter != null) gyroRingOuter.gameObject.SetActive(false);
            if (gyroRingMiddle != null) gyroRingMiddle.gameObject.SetActive(false);
            if (gyroRingInner != null) gyroRingInner.gameObject.SetActive(false);
            if (coreFloatingCrystal != null) coreFloatingCrystal.gameObject.SetActive(false);
            if (beaconLight != null) beaconLight.enabled = false;

            // Show the floating checkmark badge (visible only when completed)
            if (completedCheckmarkObj != null) completedCheckmarkObj.SetActive(true);

            if (BiomassConstructorPlugin.SpawnVfxPrefab != null)
            {
                EffectManager.SpawnEffect(BiomassConstructorPlugin.SpawnVfxPrefab, new EffectData
                {
                    origin = transform.position + new Vector3(0f, 8.6f, 0f),
                    scale = 6.0f
                }, true);
            }

            Util.PlaySound("Play_UI_levelUp", gameObject);

            ConstructorPylonController.PendingUpgradePoints++;
            // Capped at 100: for example, 90 + 25 gives 100, not 115.
            BiomassExpansionManager.SingularityProgress = Mathf.Min(100f, BiomassExpansionManager.SingularityProgress + 25f);

            // The 45 biomass goes to the active pylon's controller when its body exists. Without a
            // body it goes to the static SavedBiomass. If the body exists but has no controller,
            // no biomass is added.
            CharacterBody pylonBody = PlaceConstructorPylonState.ActivePylonMaster?.GetBody();
            if (pylonBody != null)
            {
                ConstructorPylonController pylonCtrl = pylonBody.GetComponent<ConstructorPylonController>();
                if (pylonCtrl != null) pylonCtrl.AddBiomass(45f);
            }
            else
            {
                ConstructorPylonController.SavedBiomass += 45f;
            }

            // Called after the upgrade point and biomass have been added, and pylonBody may be
            // null here.
            BiomassExpansionManager.ConsumeExcessEvolutionPointsIfMaxed(pylonBody);

            if (BiomassExpansionBootstrap.CfgEnableTelemetryBroadcasts != null && BiomassExpansionBootstrap.CfgEnableTelemetryBroadcasts.Value)
            {
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage
                {
                    baseToken = "<color=#7CE882>[Data Center Upload Complete]</color> +45 Biomass, <color=#F2C94C>+1 Evolution Point</color> & +25% AI Singularity!"
                });
            }
        }

        /// <summary>
        /// Draws the panel only while charging is under way, the game is not effectively paused
        /// (time scale above 0.01), and a living player is inside the zone.
        /// </summary>
        private void OnGUI()
        {
            if (isCompleted || !isActivated || Time.timeScale <= 0.01f) return;

            CharacterBody playerInZone = GetFirstPlayerInRadius(HoldoutRadius, out _);
            if (playerInZone == null) return;

            // OnGUI can run several times per frame, and each call builds a new style and repeats
            // the player scan.
            GUIStyle statusStyle = new GUIStyle(GUI.skin.label);
            statusStyle.fontSize = 15;
            statusStyle.richText = true;
            statusStyle.normal.textColor = Color.white;

            float panelW = 420f;
            float panelH = 54f;
            // Centred horizontally: on a 1920×1080 screen the panel's x is (1920 − 420) / 2 = 750
            // and its y is 0.14 × 1080 = 151.2.
            Rect panelRect = new Rect((Screen.width - panelW) * 0.5f, (Screen.height * 0.14f), panelW, panelH);
            GUI.Box(panelRect, GUIContent.none);

            // The "0" format rounds to a whole number, so 37.6 shows as 38%.
            string barText = $"<b><color=#5CE1E6>BIOMASS DATA CENTER</color> — Charging Zone: <color=#7CE882>{chargeProgress:0}%</color></b>";
            GUI.Label(new Rect(panelRect.x + 28f, panelRect.y + 14f, panelRect.width - 40f, 26f), barText, statusStyle);
        }
    }
}
