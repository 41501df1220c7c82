// Stand-in for the game (RoR2): skill definitions, families, the skill catalog, skill slots and the skill locator. Written from the plug-ins' calls; not the game's code.
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName;
        public int baseMaxStock = 1;
        public float baseRechargeInterval = 1f;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;
        public bool beginSkillCooldownOnSkillEnd;
        public bool canceledFromSprinting;
        public bool cancelSprintingOnActivation;
        public bool fullRestockOnAssign = true;
        public InterruptPriority interruptPriority = InterruptPriority.Any;
        public bool isCombatSkill = true;
        public bool mustKeyPress;

        public int skillIndex { get; internal set; } = -1;
    }

    public class SkillFamily : ScriptableObject
    {
        public struct Variant
        {
            public SkillDef skillDef;
            public UnlockableDef unlockableDef;
            public ViewablesCatalog.Node viewableNode;
        }

        public Variant[] variants = Array.Empty<Variant>();
    }

    /// <summary>Skill definitions by index and by skill name.</summary>
    public static class SkillCatalog
    {
        private static readonly List<SkillDef> skillDefs = new List<SkillDef>();

        public static int FindSkillIndex(string skillName)
        {
            for (int i = 0; i < skillDefs.Count; i++)
            {
                if (string.Equals(skillDefs[i].skillName, skillName, StringComparison.Ordinal)) return i;
            }
            for (int i = 0; i < skillDefs.Count; i++)
            {
                if (string.Equals(skillDefs[i].name, skillName, StringComparison.Ordinal)) return i;
            }
            return -1;
        }

        public static SkillDef GetSkillDef(int skillDefIndex)
        {
            return skillDefIndex >= 0 && skillDefIndex < skillDefs.Count ? skillDefs[skillDefIndex] : null;
        }

        /// <summary>Adds a skill def; false when it is already in the catalog.</summary>
        internal static bool Register(SkillDef skillDef)
        {
            if (skillDef == null || skillDefs.Contains(skillDef)) return false;
            skillDefs.Add(skillDef);
            skillDef.skillIndex = skillDefs.Count - 1;
            return true;
        }
    }
}

namespace RoR2
{
    /// <summary>
    /// Only None and Primary are defined in this stub, unlike the game's SkillSlot, which also has
    /// Secondary, Utility and Special.
    /// </summary>
    public enum SkillSlot { None = -1, Primary = 0 }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;
    }

    /// <summary>
    /// One skill slot: the chosen skill of its family, overrides by priority (the highest wins), stock and
    /// recharge. Executing spends stock and puts the skill's activation state on the named state machine.
    /// </summary>
    public class GenericSkill : MonoBehaviour
    {
        public enum SkillOverridePriority { Replacement = 0, Contextual = 1 }

        private struct SkillOverride
        {
            public object source;
            public SkillDef skillDef;
            public SkillOverridePriority priority;
        }

        /// <summary>Overrides kept per instance (Instantiate shares plain collections, so each slot makes its own).</summary>
        private sealed class OverrideStore
        {
            public readonly GenericSkill owner;
            public readonly List<SkillOverride> overrides = new List<SkillOverride>();

            public OverrideStore(GenericSkill owner)
            {
                this.owner = owner;
            }
        }

        [SerializeField]
        private SkillFamily _skillFamily;
        [SerializeField]
        private SkillDef baseSkill;
        public int stock;
        public float rechargeStopwatch;
        private int bonusStockFromBody;
        private OverrideStore overrideStore;
        private EntityState runningActivation;

        public SkillFamily skillFamily => _skillFamily;

        public SkillDef skillDef
        {
            get
            {
                List<SkillOverride> overrides = Overrides.overrides;
                SkillDef best = null;
                SkillOverridePriority bestPriority = SkillOverridePriority.Replacement;
                foreach (SkillOverride o in overrides)
                {
                    if (best == null || o.priority >= bestPriority)
                    {
                        best = o.skillDef;
                        bestPriority = o.priority;
                    }
                }
                return best != null ? best : baseSkill;
            }
        }

        public int maxStock
        {
            get
            {
                SkillDef def = skillDef;
                return def != null ? Math.Max(0, def.baseMaxStock + bonusStockFromBody) : 0;
            }
        }

        private OverrideStore Overrides
        {
            get
            {
                if (overrideStore == null || !ReferenceEquals(overrideStore.owner, this)) overrideStore = new OverrideStore(this);
                return overrideStore;
            }
        }

        public void SetBonusStockFromBody(int newBonusStockFromBody)
        {
            bonusStockFromBody = newBonusStockFromBody;
        }

        public void SetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            if (skillDef == null) return;
            SkillDef before = this.skillDef;
            List<SkillOverride> overrides = Overrides.overrides;
            foreach (SkillOverride o in overrides)
            {
                if (o.source == source && o.skillDef == skillDef && o.priority == priority) return;
            }
            overrides.Add(new SkillOverride { source = source, skillDef = skillDef, priority = priority });
            OnSkillChanged(before);
        }

        public void UnsetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            SkillDef before = this.skillDef;
            int removed = Overrides.overrides.RemoveAll(o => o.source == source && o.skillDef == skillDef && o.priority == priority);
            if (removed > 0) OnSkillChanged(before);
        }

        /// <summary>Adds one recharge step of stock (up to the maximum) and restarts the recharge.</summary>
        public void RestockSteplike()
        {
            SkillDef def = skillDef;
            if (def == null) return;
            if (stock < maxStock) stock = Math.Min(maxStock, stock + Math.Max(1, def.rechargeStock));
            rechargeStopwatch = 0f;
        }

        /// <summary>
        /// Uses the skill when it is enabled and has the required stock: spends stock and queues the activation
        /// state on the state machine named by the skill (it starts on that machine's next FixedUpdate).
        /// </summary>
        public bool ExecuteIfReady()
        {
            SkillDef def = skillDef;
            if (!enabled || def == null || stock < def.requiredStock) return false;
            EntityStateMachine machine = EntityStateMachine.FindByCustomName(gameObject, def.activationStateMachineName);
            if (machine == null) return false;
            EntityState state = def.activationState.InstantiateState();
            if (state == null) return false;
            stock = Math.Max(0, stock - def.stockToConsume);
            runningActivation = state;
            machine.SetNextState(state);
            return true;
        }

        internal void SetBaseSkill(SkillDef newBaseSkill)
        {
            SkillDef before = skillDef;
            baseSkill = newBaseSkill;
            OnSkillChanged(before);
        }

        internal void InitSlot(SkillFamily family, SkillDef skill)
        {
            _skillFamily = family;
            baseSkill = skill;
            stock = skill != null ? skill.baseMaxStock : 0;
        }

        private void OnSkillChanged(SkillDef before)
        {
            SkillDef now = skillDef;
            if (now == before) return;
            stock = now != null && now.fullRestockOnAssign ? maxStock : Math.Min(stock, maxStock);
            rechargeStopwatch = 0f;
        }

        /// <summary>Recharges one step each recharge interval; a skill that cools down on skill end waits while its state runs.</summary>
        private void FixedUpdate()
        {
            SkillDef def = skillDef;
            if (def == null) return;
            if (runningActivation != null)
            {
                if (!runningActivation.hasEnded && def.beginSkillCooldownOnSkillEnd) return;
                if (runningActivation.hasEnded) runningActivation = null;
            }
            if (stock >= maxStock)
            {
                rechargeStopwatch = 0f;
                return;
            }
            rechargeStopwatch += Time.fixedDeltaTime;
            if (def.baseRechargeInterval <= 0f || rechargeStopwatch >= def.baseRechargeInterval)
            {
                rechargeStopwatch = 0f;
                stock = Math.Min(maxStock, stock + Math.Max(1, def.rechargeStock));
            }
        }
    }
}
