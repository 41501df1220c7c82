/*
 * Runs a timed "materialization" scan on one spawned creature. In Awake it measures the creature
 * from its renderers, stops its motion and deactivates its hurtboxes. In Start it picks a ground
 * point ahead of the pylon owner's body, or ahead of the creature when rogue or no pylon body
 * exists, lifts the creature above that point, disables its AI and can build a cosmetic chamber
 * there. Update sweeps the chamber ring down over scanDuration, then CompleteMaterialization
 * undoes each change, lands walkers, and destroys the component. OnDestroy undoes the hurtbox
 * change and frees the chamber if the scan ended early.
 */
using System;
using UnityEngine;
using RoR2;
using RoR2.UI;
using RoR2.CharacterAI;
using UnityEngine.AddressableAssets;

namespace BiomassConstructor
{
    /// <summary>
    /// Lives for a single scan. Awake freezes the creature, Start moves it into the air in front
    /// of its builder, disables the AI and builds the chamber, Update animates it for
    /// scanDuration seconds, and then the component removes itself. isRogue and scanDuration must
    /// be set before Start runs to affect the focal point, the chamber colour and the timing.
    /// </summary>
    public class BiomassMaterializationController : MonoBehaviour
    {
        public bool isRogue = false;
        /// <summary>
        /// Seconds since the first Update; divided by scanDuration to get the 0–1 scan progress.
        /// </summary>
        private float timer = 0f;
        public float scanDuration = 2.0f;
        /// <summary>
        /// Set once the scan finishes so later Update calls do nothing while the deferred
        /// Destroy(this) takes effect.
        /// </summary>
        private bool isCompleted = false;
        private CharacterBody body;
        private CharacterMotor motor;
        private RigidbodyMotor rigidbodyMotor;
        private Rigidbody rigidBody;
        /// <summary>
        /// Filled in Start from the master's BaseAI components; stays null if the body has no
        /// master, so nothing is re-enabled later.
        /// </summary>
        private BaseAI[] aiControllers;

        // 3D Bounding Box metrics
        private float creatureHeight = 2.0f;
        /// <summary>
        /// Largest horizontal half-extent of the model, clamped to 0.7–4.5 by CalculateModelBounds;
        /// sets the projection distance, chamber width and landing effect size.
        /// </summary>
        private float creatureRadius = 1.0f;
        /// <summary>
        /// Height above the snapped ground point where the creature is held during the scan;
        /// computed in DetermineDedicatedFocalPoint.
        /// </summary>
        private float suspensionHeight = 2.0f;

        // Disable hitboxes while materializing so it can't be hit
        private HurtBoxGroup hurtBoxGroup;
        /// <summary>
        /// Records that this component raised the hurtbox counter, so exactly one of
        /// CompleteMaterialization or OnDestroy lowers it again.
        /// </summary>
        private bool hurtBoxDeactivated = false;

        // State Tracking
        private bool isFlying = false;
        /// <summary>
        /// Ground point under the chamber, from SnapPositionToGround; walkers are moved here when
        /// the scan completes.
        /// </summary>
        private Vector3 targetGroundPos;

        // Procedural Sci-Fi Visuals
        private GameObject vfxRoot;
        private GameObject scannerRing;
        private GameObject groundGridPad;
        private GameObject[] pillarBeams;
        private Light scanLight;
        /// <summary>
        /// Per-instance copy made only for rogue scans; it belongs to this component and is
        /// destroyed in OnDestroy, while the shared green material is left alone.
        /// </summary>
        private Material rogueChamberMaterial;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            motor = GetComponent<CharacterMotor>();
            rigidbodyMotor = GetComponent<RigidbodyMotor>();
            rigidBody = GetComponent<Rigidbody>();

            // Smart flying determination: default assumes ground-bound unless mobility flags are set
            string bodyName = body != null ? body.name : "";
            // A body with no CharacterMotor counts as flying, as does one whose isFlying flag is
            // set; otherwise the body name is searched case-insensitively for the listed
            // substrings.
            if (motor == null || (body != null && body.isFlying))
            {
                isFlying = true;
            }
            else if (bodyName.IndexOf("Wisp", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     bodyName.IndexOf("Vermin", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     bodyName.IndexOf("Vagrant", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     bodyName.IndexOf("RoboBall", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     bodyName.IndexOf("Jellyfish", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     bodyName.IndexOf("Wayfarer", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     bodyName.IndexOf("Vulture", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     bodyName.IndexOf("Probe", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                isFlying = true;
            }
            else if (bodyName.IndexOf("Flyer", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                isFlying = true;
            }

            // Bounds are measured before anything moves, so Start can use creatureHeight and
            // creatureRadius to place and size the chamber.
            CalculateModelBounds();

            // Lock spatial physics during scan
            if (motor != null)
            {
                motor.velocity = Vector3.zero;
                // Disabling the motor and zeroing its velocity holds the creature in place, so it
                // stays at the suspended position set in Start.
                motor.enabled = false;
            }
            if (rigidbodyMotor != null)
            {
                rigidbodyMotor.enabled = false;
            }
            if (rigidBody != null)
            {
                rigidBody.velocity = Vector3.zero;
            }

            // Deactivate hitboxes
            hurtBoxGroup = GetComponentInChildren<HurtBoxGroup>();
            if (hurtBoxGroup != null)
            {
                // The counter is incremented rather than set, so other sources of deactivation
                // keep their own counts; the matching decrement happens once, guarded by
                // hurtBoxDeactivated.
                hurtBoxGroup.hurtBoxesDeactivatorCounter++;
                hurtBoxDeactivated = true;
            }
        }

        private void CalculateModelBounds()
        {
            ModelLocator modelLocator = GetComponent<ModelLocator>();
            // Falls back to the creature's own transform when there is no ModelLocator or model
            // transform.
            Transform modelTransform = (modelLocator != null && modelLocator.modelTransform != null) ? modelLocator.modelTransform : transform;
            
            // The zero-size box at the creature position is only a placeholder; the first accepted
            // renderer replaces it outright, so the creature's origin is not forced into the
            // bounds.
            Bounds combinedBounds = new Bounds(transform.position, Vector3.zero);
            bool hasRenderer = false;

            // Passing true includes renderers on inactive children; disabled renderers are still
            // skipped just below.
            Renderer[] renderers = modelTransform.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer r in renderers)
            {
                if (r == null || !r.enabled) continue;
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;

                // Exclude aura/ward sphere effect renderers
                string rName = r.name.ToLowerInvariant();
                // Renderers whose lowercase names contain any of these substrings are left out of
                // the bounds, along with particle, trail and line renderers.
                if (rName.Contains("ward") || rName.Contains("aura") || rName.Contains("affix") ||
                    rName.Contains("effect") || rName.Contains("radius") || rName.Contains("sphere") ||
                    rName.Contains("ring") || rName.Contains("bubble") || rName.Contains("hulk"))
                {
                    continue;
                }

                if (r is MeshRenderer || r is SkinnedMeshRenderer)
                {
                    Bounds b = r.bounds;
                    if (float.IsNaN(b.size.x) || float.IsInfinity(b.size.x)) continue;
                    // A single mesh wider than 14 units on x or z is ignored rather than allowed
                    // to inflate the radius.
                    if (b.size.x > 14f || b.size.z > 14f) continue;

                    if (!hasRenderer)
                    {
                        combinedBounds = b;
                        hasRenderer = true;
                    }
                    else
                    {
                        combinedBounds.Encapsulate(b);
                    }
                }
            }

            // With no accepted renderer the defaults are a height of 1.5 and a radius of 1.0.
            float computedHeight = hasRenderer ? combinedBounds.size.y : 1.5f;
            float computedRadius = hasRenderer ? Mathf.Max(combinedBounds.extents.x, combinedBounds.extents.z) : 1.0f;

            if (float.IsNaN(computedHeight) || float.IsInfinity(computedHeight)) computedHeight = 1.5f;
            if (float.IsNaN(computedRadius) || float.IsInfinity(computedRadius)) computedRadius = 1.0f;

            // Example: combined bounds 10 tall and 6 wide give a height of 10 and a radius of 3,
            // which clamp to 7.5 and 3.
            creatureHeight = Mathf.Clamp(computedHeight, 0.8f, 7.5f);
            creatureRadius = Mathf.Clamp(computedRadius, 0.7f, 4.5f);
        }

        private void DetermineDedicatedFocalPoint()
        {
            Vector3 spawnCenter = transform.position;
            Vector3 forward = transform.forward;

            // The null-conditional returns null when there is no active pylon master, and the
            // creature's own position and facing are used instead; rogue scans always use them.
            CharacterBody pylonBody = PlaceConstructorPylonState.ActivePylonMaster?.GetBody();
            if (pylonBody != null && !isRogue)
            {
                spawnCenter = pylonBody.transform.position;
                forward = pylonBody.transform.forward;
            }

            // Target a clean open area 3.8m clear of creature bounding radius
            float projDistance = Mathf.Max(3.8f, creatureRadius + 2.4f);
            Vector3 openPos = spawnCenter + forward * projDistance;

            // Snap physically to ground floor
            targetGroundPos = BiomassConstructorPlugin.SnapPositionToGround(openPos, 0.05f);

            // Calculate suspension height scaled to model size. Flyers suspend mid-body, walkers remain closer to floor
            if (isFlying)
            {
                // Example: a flyer 3 tall gives 3 × 0.7 + 2.2 = 4.3, which lies inside 2.8–5.5.
                suspensionHeight = Mathf.Clamp((creatureHeight * 0.7f) + 2.2f, 2.8f, 5.5f);
            }
            else
            {
                // Example: a walker 1.5 tall gives 0.75 + 1.4 = 2.15, which lies inside 2.0–4.8; a
                // walker 7.5 tall gives 5.15, which clamps to 4.8.
                suspensionHeight = Mathf.Clamp((creatureHeight * 0.5f) + 1.4f, 2.0f, 4.8f);
            }

            // Offset initial spawning position high above ground
            transform.position = targetGroundPos + (Vector3.up * suspensionHeight);
        }

        private void Start()
        {
            // Chosen here, not in Awake, because isRogue is set only after AddComponent returns.
            DetermineDedicatedFocalPoint();

            // Disable the master's AI so the creature cannot think or hunt during scan
            if (body?.master != null)
            {
                // Every BaseAI on the master is stored, so CompleteMaterialization re-enables the
                // same components.
                aiControllers = body.master.GetComponents<BaseAI>();
                for (int i = 0; i < aiControllers.Length; i++)
                {
                    if (aiControllers[i] != null)
                    {
                        aiControllers[i].enabled = false;
                    }
                }
            }

            // Spawn the custom procedural sci-fi VFX pillars
            if (BiomassExpansionBootstrap.CfgEnableCyberChamberVfx == null || BiomassExpansionBootstrap.CfgEnableCyberChamberVfx.Value)
            {
                BuildSciFiLaserChamber();
            }

            // Play sci-fi teleportation materialization sound
            Util.PlaySound("Play_item_proc_laserTurbine", base.gameObject);
        }

        private void BuildSciFiLaserChamber()
        {
            // Create an isolated root GameObject to cleanly manage and rotate contents without affecting the creature's transform
            vfxRoot = new GameObject("BiomassVirtualChamber_Root");
            // The root sits at the ground point, so the children's local Y values are heights
            // above the floor.
            vfxRoot.transform.position = targetGroundPos;

            // Use centralized material getters from BiomassDataCenterController
            Material solidHoloMat = BiomassDataCenterController.GetSolidHoloGreenMaterial();
            Color chamberColor = isRogue ? new Color(1.0f, 0.15f, 0.15f) : new Color(0.25f, 1.0f, 0.45f);
            if (isRogue)
            {
                // Rogue scans tint a copy of the material so the shared green material used by
                // other chambers keeps its colour.
                solidHoloMat = new Material(solidHoloMat);
                rogueChamberMaterial = solidHoloMat;
                solidHoloMat.color = chamberColor;
                if (solidHoloMat.HasProperty("_Color")) solidHoloMat.SetColor("_Color", chamberColor);
                if (solidHoloMat.HasProperty("_EmColor")) solidHoloMat.SetColor("_EmColor", new Color(1.8f, 0.15f, 0.15f, 1f));
                if (solidHoloMat.HasProperty("_EmissionColor")) solidHoloMat.SetColor("_EmissionColor", new Color(1.8f, 0.15f, 0.15f, 1f));
            }

            // Example: radius 0.7 gives max(2.5, 1.75) = 2.5, and radius 2 gives 5.
            float gridWidth = Mathf.Max(2.5f, creatureRadius * 2.5f);
            // Pillars reach 1.5 units above the top of the suspended creature.
            float pillarTotalHeight = creatureHeight + suspensionHeight + 1.5f;

            // 1. Solid Ground Grid Pad
            groundGridPad = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            groundGridPad.name = "GroundGridPad";
            groundGridPad.transform.SetParent(vfxRoot.transform, false);
            groundGridPad.transform.localPosition = new Vector3(0f, 0.1f, 0f);
            groundGridPad.transform.localScale = new Vector3(gridWidth, 0.08f, gridWidth);
            
            Collider padCol = groundGridPad.GetComponent<Collider>();
            // Each primitive's collider is removed so the chamber cannot block or collide with
            // anything.
            if (padCol != null) UnityEngine.Object.Destroy(padCol); // Cosmetic only

            if (solidHoloMat != null)
                groundGridPad.GetComponent<Renderer>().sharedMaterial = solidHoloMat;

            // 2. Solid 4 Laser Pillars (cylinders) at the four margins
            pillarBeams = new GameObject[4];
            // Example: a grid width of 5 places the four pillars 2.4 units from the centre on the
            // ±x and ±z axes.
            float offset = gridWidth * 0.48f;
            Vector3[] pillarPositions = new Vector3[] {
                new Vector3(offset, pillarTotalHeight * 0.5f, 0f),
                new Vector3(-offset, pillarTotalHeight * 0.5f, 0f),
                new Vector3(0f, pillarTotalHeight * 0.5f, offset),
                new Vector3(0f, pillarTotalHeight * 0.5f, -offset)
            };

            for (int i = 0; i < 4; i++)
            {
                GameObject pillar = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                pillar.name = $"LaserPillar_{i}";
                pillar.transform.SetParent(vfxRoot.transform, false);
                pillar.transform.localPosition = pillarPositions[i];
                // Unity's cylinder primitive is 2 units tall, so a Y scale of half the total
                // height, centred at half the height, spans from the floor to pillarTotalHeight.
                pillar.transform.localScale = new Vector3(0.18f, pillarTotalHeight * 0.5f, 0.18f);

                Collider pillarCol = pillar.GetComponent<Collider>();
                if (pillarCol != null) UnityEngine.Object.Destroy(pillarCol);

                if (solidHoloMat != null)
                    pillar.GetComponent<Renderer>().sharedMaterial = solidHoloMat;

                pillarBeams[i] = pillar;
            }

            // 3. Solid Scanner Ring Ascension Frame
            scannerRing = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            scannerRing.name = "ScannerRing";
            scannerRing.transform.SetParent(vfxRoot.transform, false);
            scannerRing.transform.localScale = new Vector3(gridWidth * 1.08f, 0.24f, gridWidth * 1.08f);
            
            Collider scannerCol = scannerRing.GetComponent<Collider>();
            if (scannerCol != null) UnityEngine.Object.Destroy(scannerCol);

            if (solidHoloMat != null)
                scannerRing.GetComponent<Renderer>().sharedMaterial = solidHoloMat;

            // Scanner Point Light illuminating ground based on faction theme
            scanLight = scannerRing.AddComponent<Light>();
            scanLight.type = LightType.Point;
            scanLight.color = chamberColor;
            scanLight.range = gridWidth * 2.2f;
            scanLight.intensity = 5f;
        }

        private void Update()
        {
            if (isCompleted) return;

            timer += Time.deltaTime;
            // With scanDuration 0, a positive timer divided by zero gives infinity, which clamps
            // to 1 and completes on the first Update.
            float tNorm = Mathf.Clamp01(timer / scanDuration);

            // Spin laser grid pad quickly
            if (groundGridPad != null)
            {
                groundGridPad.transform.Rotate(Vector3.up * 45f * Time.deltaTime, Space.Self);
            }

            // Animate scanner ring descending from torso height to ground level
            // Calculate relative height in local space of vfxRoot
            float ringStartY = transform.position.y + (creatureHeight * 0.65f) - targetGroundPos.y;
            float ringEndY = 0.2f;
            // Example: a start of 4.0 with a 2-second scan puts the ring at 2.1 after 1 second.
            float currentRingY = Mathf.Lerp(ringStartY, ringEndY, tNorm);

            if (scannerRing != null)
            {
                scannerRing.transform.localPosition = new Vector3(0f, currentRingY, 0f);
                scannerRing.transform.Rotate(Vector3.up * 80f * Time.deltaTime, Space.Self);
            }

            if (tNorm >= 1.0f)
            {
                CompleteMaterialization();
            }
        }

        private void CompleteMaterialization()
        {
            isCompleted = true;

            // Clean up VFX root and all children
            if (vfxRoot != null) UnityEngine.Object.Destroy(vfxRoot);

            if (hurtBoxDeactivated && hurtBoxGroup != null)
            {
                // The flag is cleared here, so the OnDestroy triggered by Destroy(this) does not
                // decrement the counter a second time.
                hurtBoxGroup.hurtBoxesDeactivatorCounter--;
                hurtBoxDeactivated = false;
            }

            if (aiControllers != null)
            {
                for (int i = 0; i < aiControllers.Length; i++)
                {
                    if (aiControllers[i] != null)
                    {
                        aiControllers[i].enabled = true;
                        // Clearing currentEnemy makes each re-enabled AI start without the target
                        // it held before the scan.
                        aiControllers[i].currentEnemy.Reset();
                    }
                }
            }

            var inputBank = GetComponent<InputBankTest>();
            // Zeroing the stored move input stops the creature from acting on movement queued
            // before the scan.
            if (inputBank != null) inputBank.moveVector = Vector3.zero;

            if (isFlying)
            {
                // Flyers are released where they hang, with their motors turned back on.
                if (motor != null) motor.enabled = true;
                if (rigidbodyMotor != null) rigidbodyMotor.enabled = true;
                Util.PlaySound("Play_UI_obj_casinoChest_open", base.gameObject);
            }
            else
            {
                // Walkers are moved from the suspended point straight down to the snapped ground
                // point before the motor is re-enabled.
                transform.position = targetGroundPos;
                if (motor != null)
                {
                    motor.enabled = true;
                    motor.velocity = new Vector3(0f, -12f, 0f); // powerful downward gravity lock
                }
                Util.PlaySound("Play_engi_turret_place", base.gameObject);
                
                // Trigger sweeping area shockwave on ground landing
                if (BiomassConstructorPlugin.SpawnVfxPrefab != null)
                {
                    EffectManager.SpawnEffect(BiomassConstructorPlugin.SpawnVfxPrefab, new EffectData
                    {
                        origin = targetGroundPos,
                        scale = Mathf.Clamp(creatureRadius * 2.4f, 2.2f, 7.0f)
                    }, true);
                }
            }

            // Detach and destroy this controller
            UnityEngine.Object.Destroy(this);
        }

        private void OnDestroy()
        {
            // This branch runs only when the component is destroyed before
            // CompleteMaterialization, and restores the hurtbox counter.
            if (hurtBoxDeactivated && hurtBoxGroup != null)
            {
                hurtBoxGroup.hurtBoxesDeactivatorCounter--;
                hurtBoxDeactivated = false;
            }

            // Remove dynamic chamber
            if (vfxRoot != null) UnityEngine.Object.Destroy(vfxRoot);
            if (rogueChamberMaterial != null) UnityEngine.Object.Destroy(rogueChamberMaterial);
        }
    }
}
