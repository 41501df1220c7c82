// Stand-in for the game (RoR2): AI brains, skill drivers and target searches. Written from the plug-ins' calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    /// <summary>Finds enabled hurt boxes of living characters by team, distance and view angle.</summary>
    public class BullseyeSearch
    {
        public enum SortMode { None, Distance }

        public Vector3 searchOrigin;
        public Vector3 searchDirection;
        public float maxDistanceFilter = float.PositiveInfinity;
        public float maxAngleFilter = 180f;
        public TeamMask teamMaskFilter = TeamMask.all;
        public SortMode sortMode = SortMode.Distance;
        public bool filterByLoS = true;

        private List<HurtBox> candidates = new List<HurtBox>();

        /// <summary>
        /// Collects one hurt box per living health component. The stages here are open flat ground, so every
        /// candidate is in line of sight.
        /// </summary>
        public void RefreshCandidates()
        {
            candidates = new List<HurtBox>();
            var seen = new HashSet<HealthComponent>();
            foreach (HurtBox hurtBox in HurtBox.readOnlyEnabledHurtBoxes.ToArray())
            {
                if (hurtBox == null || !hurtBox.isActiveAndEnabled || hurtBox.healthComponent == null) continue;
                if (!hurtBox.healthComponent.alive || !teamMaskFilter.HasTeam(hurtBox.teamIndex)) continue;
                Vector3 offset = hurtBox.transform.position - searchOrigin;
                if (offset.magnitude > maxDistanceFilter) continue;
                if (maxAngleFilter < 180f && searchDirection.sqrMagnitude > 0f && offset.sqrMagnitude > 0f && Vector3.Angle(searchDirection, offset) > maxAngleFilter) continue;
                if (!seen.Add(hurtBox.healthComponent)) continue;
                candidates.Add(hurtBox);
            }
            if (sortMode == SortMode.Distance)
            {
                candidates.Sort((a, b) => (a.transform.position - searchOrigin).sqrMagnitude.CompareTo((b.transform.position - searchOrigin).sqrMagnitude));
            }
        }

        public IEnumerable<HurtBox> GetResults() => candidates.ToArray();
    }
}

namespace RoR2.CharacterAI
{
    /// <summary>
    /// The brain on a master: a leader and a current enemy. Every half second it updates its targets; a
    /// missing or dead enemy is replaced by the nearest enemy hurt box in range.
    /// </summary>
    public class BaseAI : MonoBehaviour
    {
        public class Target
        {
            internal readonly BaseAI owner;
            private GameObject targetObject;

            public Target(BaseAI owner)
            {
                this.owner = owner;
            }

            public GameObject gameObject
            {
                get => targetObject;
                set => targetObject = value;
            }

            public CharacterBody characterBody => targetObject != null ? targetObject.GetComponent<CharacterBody>() : null;

            public void Reset()
            {
                targetObject = null;
            }
        }

        private const float EnemySearchDistance = 120f;
        private const float TargetUpdateInterval = 0.5f;

        private Target enemyTarget;
        private Target leaderTarget;
        private float targetUpdateTimer;

        /// <summary>Targets are kept per instance (Instantiate shares plain objects, so each brain makes its own).</summary>
        public Target currentEnemy
        {
            get
            {
                if (enemyTarget == null || !ReferenceEquals(enemyTarget.owner, this)) enemyTarget = new Target(this);
                return enemyTarget;
            }
        }

        public Target leader
        {
            get
            {
                if (leaderTarget == null || !ReferenceEquals(leaderTarget.owner, this)) leaderTarget = new Target(this);
                return leaderTarget;
            }
        }

        public CharacterMaster master => GetComponent<CharacterMaster>();
        public CharacterBody body => master != null ? master.GetBody() : null;

        private void FixedUpdate()
        {
            targetUpdateTimer -= Time.fixedDeltaTime;
            if (targetUpdateTimer > 0f) return;
            targetUpdateTimer = TargetUpdateInterval;
            UpdateTargets();
        }

        public void UpdateTargets()
        {
            global::On.RoR2.CharacterAI.BaseAI.CallUpdateTargets(self => self.UpdateTargetsBody(), this);
        }

        private void UpdateTargetsBody()
        {
            if (body == null) return;
            CharacterBody enemy = currentEnemy.characterBody;
            if (enemy != null && enemy.healthComponent != null && enemy.healthComponent.alive) return;
            HurtBox hurtBox = FindEnemyHurtBox(EnemySearchDistance, true, true);
            currentEnemy.gameObject = hurtBox != null && hurtBox.healthComponent != null ? hurtBox.healthComponent.gameObject : null;
        }

        public HurtBox FindEnemyHurtBox(float maxDistance, bool full360Vision, bool filterByLoS)
        {
            return global::On.RoR2.CharacterAI.BaseAI.CallFindEnemyHurtBox((self, d, v, l) => self.FindEnemyHurtBoxBody(d, v, l), this, maxDistance, full360Vision, filterByLoS);
        }

        /// <summary>The nearest hurt box of another team within the distance (and 90 degrees of the aim unless full vision).</summary>
        private HurtBox FindEnemyHurtBoxBody(float maxDistance, bool full360Vision, bool filterByLoS)
        {
            CharacterBody ownBody = body;
            if (ownBody == null) return null;
            TeamIndex team = master != null ? master.teamIndex : TeamIndex.None;
            var search = new BullseyeSearch
            {
                searchOrigin = ownBody.corePosition,
                searchDirection = ownBody.inputBank != null ? ownBody.inputBank.aimDirection : ownBody.transform.forward,
                maxDistanceFilter = maxDistance,
                maxAngleFilter = full360Vision ? 180f : 90f,
                teamMaskFilter = TeamMask.GetEnemyTeams(team),
                sortMode = BullseyeSearch.SortMode.Distance,
                filterByLoS = filterByLoS
            };
            search.RefreshCandidates();
            foreach (HurtBox hurtBox in search.GetResults())
            {
                if (hurtBox.healthComponent != ownBody.healthComponent) return hurtBox;
            }
            return null;
        }
    }

    /// <summary>One rule of an AI's skill use and movement; it only holds its settings.</summary>
    public class AISkillDriver : MonoBehaviour
    {
        public enum TargetType { CurrentEnemy, CurrentLeader }
        public enum MovementType { Stop, ChaseMoveTarget }
        public enum AimType { None, AtMoveTarget }

        public string customName;
        public SkillSlot skillSlot = SkillSlot.None;
        public bool requireSkillReady;
        public float minDistance;
        public float maxDistance = float.PositiveInfinity;
        public bool selectionRequiresTargetLoS;
        public bool selectionRequiresOnGround;
        public TargetType moveTargetType;
        public MovementType movementType;
        public float moveInputScale = 1f;
        public AimType aimType;
        public bool shouldSprint;
    }
}
