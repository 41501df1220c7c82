/*
 * Places a turret summon a few units ahead of the caster when the special skill is used. Entry
 * first empties the special skill's stock, then, on the server only, summons an EngiTurretMaster
 * minion on the ground. Non-player casters get an ordinary turret with its inventory stripped.
 * Player casters first remove the pylon recorded in the static ActivePylonMaster, then summon a
 * new one that is made passive and recorded in its place. Every entry ends by returning the state
 * machine to main.
 */
using EntityStates;
using RoR2;
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace BiomassConstructor
{
    public class PlaceConstructorPylonState : BaseSkillState
    {
        // ПЕРЕДАЕМ ДАННЫЕ ЧЕРЕЗ СТАТИЧЕСКОЕ ПОЛЕ
        public static CharacterMaster ActivePylonMaster = null;

        public override void OnEnter()
        {
            base.OnEnter();

            // 1. Снимаем стаки
            if (this.skillLocator != null && this.skillLocator.special != null)
            {
                // Bonus stock is removed before stock is zeroed, so the special skill has no
                // charges left after this cast.
                this.skillLocator.special.SetBonusStockFromBody(0);
                if (this.skillLocator.special.stock > 0)
                {
                    this.skillLocator.special.stock = 0;
                }
            }

            if (NetworkServer.active && this.characterBody != null)
            {
                // 2. Вычисляем позицию
                Vector3 rawAimDir = this.characterBody.inputBank != null
                    ? this.characterBody.inputBank.aimDirection
                    : this.characterBody.transform.forward;

                // Dropping the vertical component keeps placement level. Aiming straight down,
                // (0,-1,0), flattens to (0,0,0); its sqrMagnitude of 0 is below 0.01, so the
                // body's forward vector is used instead.
                Vector3 flatAimDir = new Vector3(rawAimDir.x, 0f, rawAimDir.z);
                if (flatAimDir.sqrMagnitude < 0.01f)
                {
                    flatAimDir = this.characterBody.transform.forward;
                }

                flatAimDir.Normalize();
                // With feet at (0,0,0) and a flat direction of (1,0,0), the raw target is
                // (3.8,0,0), which is then passed to ground snapping.
                Vector3 rawTargetPosition = this.characterBody.footPosition + flatAimDir * 3.8f;
                Vector3 safeGroundPosition = BiomassConstructorPlugin.SnapPositionToGround(rawTargetPosition, 0.05f);

                // 3. ЛОГИКА СПАВНА (Ally Engineer -> Standard Turret)
                bool isPlayerOwner = this.characterBody.isPlayerControlled &&
                                        this.characterBody.master != null &&
                                        this.characterBody.master.GetComponent<PlayerCharacterMasterController>() != null;

                // Callers fail this test if they are not player-controlled or their master lacks a
                // PlayerCharacterMasterController. Their turrets are never written to
                // ActivePylonMaster, so several can exist at once.
                if (!isPlayerOwner)
                {
                    this.SpawnStandardTurretForAllyEngineer(safeGroundPosition);
                }
                else
                {
                    // Если уже был пилон, очищаем его
                    if (ActivePylonMaster != null)
                    {
                        // If the old pylon carries a marker, removal is left to it. Otherwise it
                        // is detached from its owner and team, and its body is destroyed before
                        // the master.
                        BiomassSummonMarker marker = ActivePylonMaster.GetComponent<BiomassSummonMarker>();
                        if (marker != null)
                        {
                            marker.PurgeSelfFromServer();
                        }
                        else
                        {
                            if (ActivePylonMaster.minionOwnership != null) ActivePylonMaster.minionOwnership.SetOwner(null);
                            ActivePylonMaster.teamIndex = TeamIndex.None;
                            CharacterBody body = ActivePylonMaster.GetBody();
                            if (body != null) NetworkServer.Destroy(body.gameObject);
                            NetworkServer.Destroy(ActivePylonMaster.gameObject);
                        }
                        // Cleared on both removal paths, so a failed new spawn leaves no stale
                        // reference.
                        ActivePylonMaster = null;
                    }

                    // Спавним кастомный пилон
                    this.SpawnPylonViaMasterSummon(safeGroundPosition, this.characterBody.footPosition);
                }
            }

            this.outer.SetNextStateToMain();
        }

        /// <summary>
        /// Marks the minion with a marker that keeps its default isMainPylon value, and strips
        /// forbidden items instead of copying the owner's.
        /// </summary>
        private void SpawnStandardTurretForAllyEngineer(Vector3 position)
        {
            int index = MasterCatalog.FindMasterIndex("EngiTurretMaster");
            GameObject turretMasterPrefab = MasterCatalog.GetMasterPrefab(index);

            if (turretMasterPrefab == null) return;

            MasterSummon summon = new MasterSummon
            {
                masterPrefab = turretMasterPrefab,
                position = position,
                rotation = Quaternion.identity,
                summonerBodyObject = this.characterBody.gameObject,
                ignoreTeamMemberLimit = true,
                useAmbientLevel = true
            };

            CharacterMaster minion = summon.Perform();
            if (minion != null)
            {
                minion.gameObject.AddComponent<BiomassSummonMarker>();
                if (minion.inventory != null)
                {
                    ConstructorPylonController.StripForbiddenItemsFromInventory(minion.inventory);
                }
            }
        }

        /// <summary>
        /// Unlike the ally path, the marker is flagged as main and the caster's items are copied
        /// in.
        /// </summary>
        private void SpawnPylonViaMasterSummon(Vector3 position, Vector3 fallbackFootPosition)
        {
            int index = MasterCatalog.FindMasterIndex("EngiTurretMaster");
            GameObject turretMasterPrefab = MasterCatalog.GetMasterPrefab(index);

            if (turretMasterPrefab == null) return;

            MasterSummon summon = new MasterSummon
            {
                masterPrefab = turretMasterPrefab,
                position = position,
                rotation = Quaternion.identity,
                summonerBodyObject = this.characterBody.gameObject,
                ignoreTeamMemberLimit = true,
                useAmbientLevel = true
            };

            CharacterMaster minion = summon.Perform();
            if (minion == null) return;

            BiomassSummonMarker marker = minion.gameObject.AddComponent<BiomassSummonMarker>();
            marker.isMainPylon = true;

            if (this.characterBody.master?.inventory != null && minion.inventory != null)
            {
                ConstructorPylonController.CopySafeCombatItems(minion.inventory, this.characterBody.master.inventory, true);
            }

            CharacterBody turretBody = minion.GetBody();
            if (turretBody == null)
            {
                // If no body came with the summon, the body is spawned 0.25 up from the caster's
                // feet rather than at the snapped target point.
                minion.transform.position = fallbackFootPosition + Vector3.up * 0.25f;
                turretBody = minion.SpawnBody(minion.transform.position, Quaternion.identity);
            }

            if (turretBody != null)
            {
                // Recorded only when a body exists. With no body, the marker purges the master and
                // ActivePylonMaster stays null.
                ActivePylonMaster = minion;
                ConfigurePylonBody(turretBody, minion.gameObject, this.characterBody.master, this.characterBody);
            }
            else
            {
                marker.PurgeSelfFromServer();
            }
        }

        /// <summary>
        /// Makes the turret inert: the Body machine idles, three skills are switched off, and AI
        /// plus skill drivers are disabled, so the attached controller is what acts on it.
        /// </summary>
        private static void ConfigurePylonBody(CharacterBody turretBody, GameObject turretMasterObj, CharacterMaster ownerMasterRef, CharacterBody ownerBodyRef)
        {
            if (turretBody == null) return;

            if (BiomassConstructorPlugin.CustomPylonIconTex != null)
            {
                turretBody.portraitIcon = BiomassConstructorPlugin.CustomPylonIconTex;
            }

            EntityStateMachine bodyStateMachine = EntityStateMachine.FindByCustomName(turretBody.gameObject, "Body");
            if (bodyStateMachine != null)
            {
                // Replacing the initial state type as well as queuing Idle also makes Idle the
                // machine's configured starting state.
                bodyStateMachine.initialStateType = new SerializableEntityStateType(typeof(EntityStates.Idle));
                bodyStateMachine.SetNextState(new EntityStates.Idle());
            }

            SkillLocator skillLocator = turretBody.GetComponent<SkillLocator>();
            if (skillLocator != null)
            {
                // The utility slot is left as it was; only primary, secondary and special are
                // disabled.
                if (skillLocator.primary) skillLocator.primary.enabled = false;
                if (skillLocator.secondary) skillLocator.secondary.enabled = false;
                if (skillLocator.special) skillLocator.special.enabled = false;
            }

            if (turretMasterObj != null)
            {
                var brain = turretMasterObj.GetComponent<RoR2.CharacterAI.BaseAI>();
                if (brain != null) brain.enabled = false;

                var drivers = turretMasterObj.GetComponents<RoR2.CharacterAI.AISkillDriver>();
                foreach (var drv in drivers)
                {
                    if (drv != null) drv.enabled = false;
                }
            }

            // Прикрепляем контроллер СТРОГО на основной объект тела
            ConstructorPylonController controller = turretBody.GetComponent<ConstructorPylonController>();
            // Reusing an existing controller avoids stacking a second one on the same body.
            if (controller == null)
            {
                controller = turretBody.gameObject.AddComponent<ConstructorPylonController>();
            }

            // Owner references are assigned after the component exists, on both the new and the
            // reused controller.
            controller.ownerMaster = ownerMasterRef;
            controller.ownerBody = ownerBodyRef;
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Skill;
        }
    }
}
