// Stand-in for the game (RoR2): entity states and state machines. Written from the plug-ins' calls; not the game's code.
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace EntityStates
{
    /// <summary>
    /// Only the two lowest interrupt priorities exist in this stub; the game defines further levels
    /// above Skill, such as PrioritySkill, Pain, Stun, Frozen and Death.
    /// </summary>
    public enum InterruptPriority { Any = 0, Skill = 1 }

    /// <summary>A state type by reference, instantiated when the state is entered.</summary>
    public struct SerializableEntityStateType
    {
        private readonly Type type;

        public SerializableEntityStateType(Type stateType)
        {
            type = stateType;
        }

        internal EntityState InstantiateState()
        {
            if (type == null || !typeof(EntityState).IsAssignableFrom(type)) return null;
            return (EntityState)Activator.CreateInstance(type);
        }
    }

    /// <summary>A state on an EntityStateMachine: entered, updated each frame and fixed step, exited.</summary>
    public class EntityState
    {
        public EntityStateMachine outer;
        public float age;
        public float fixedAge;
        internal bool hasEnded;

        protected GameObject gameObject => outer != null ? outer.gameObject : null;
        protected CharacterBody characterBody => outer != null ? outer.GetComponent<CharacterBody>() : null;
        protected SkillLocator skillLocator => outer != null ? outer.GetComponent<SkillLocator>() : null;

        public virtual void OnEnter()
        {
        }

        public virtual void OnExit()
        {
        }

        public virtual void FixedUpdate()
        {
            fixedAge += Time.fixedDeltaTime;
        }

        public virtual void Update()
        {
            age += Time.deltaTime;
        }

        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    }

    public class BaseSkillState : EntityState
    {
    }

    public class Idle : EntityState
    {
    }

    /// <summary>The dying state: the body object is removed two seconds after death.</summary>
    public class GenericCharacterDeath : EntityState
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= 2f && gameObject != null) UnityEngine.Object.Destroy(gameObject);
        }
    }
}

namespace EntityStates.Engi.EngiBubbleShield
{
    /// <summary>The deployed bubble shield's state.</summary>
    public class Deployed : EntityState
    {
        public override void OnExit()
        {
            global::On.EntityStates.Engi.EngiBubbleShield.Deployed.CallOnExit(self => self.OnExitBody(), this);
        }

        /// <summary>The shield's visual (its child "ActiveVisual") is switched off as the deployed state ends.</summary>
        private void OnExitBody()
        {
            base.OnExit();
            outer.transform.Find("ActiveVisual").gameObject.SetActive(false);
        }
    }
}

namespace RoR2
{
    /// <summary>
    /// Runs one EntityState at a time. A next state set with SetNextState is entered on the machine's next
    /// FixedUpdate (the current state exits first); the initial state is entered at Start.
    /// </summary>
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public EntityStates.SerializableEntityStateType initialStateType = new EntityStates.SerializableEntityStateType(typeof(EntityStates.Idle));
        public EntityStates.SerializableEntityStateType mainStateType = new EntityStates.SerializableEntityStateType(typeof(EntityStates.Idle));

        private EntityStates.EntityState currentState;
        private EntityStates.EntityState nextState;

        public EntityStates.EntityState state => currentState;

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            if (gameObject == null) return null;
            foreach (EntityStateMachine machine in gameObject.GetComponents<EntityStateMachine>())
            {
                if (string.Equals(machine.customName, customName, StringComparison.Ordinal)) return machine;
            }
            return null;
        }

        public void SetNextState(EntityStates.EntityState newNextState)
        {
            if (newNextState == null) return;
            if (nextState != null && nextState != newNextState) nextState.hasEnded = true;
            nextState = newNextState;
        }

        public void SetNextStateToMain()
        {
            SetNextState(mainStateType.InstantiateState() ?? new EntityStates.Idle());
        }

        private void SetState(EntityStates.EntityState newState)
        {
            EntityStates.EntityState old = currentState;
            currentState = null;
            if (old != null)
            {
                old.hasEnded = true;
                old.OnExit();
            }
            currentState = newState;
            newState.outer = this;
            newState.OnEnter();
        }

        private void Start()
        {
            if (currentState != null) return;
            EntityStates.EntityState first = nextState ?? initialStateType.InstantiateState() ?? new EntityStates.Idle();
            nextState = null;
            SetState(first);
        }

        private void FixedUpdate()
        {
            if (nextState != null)
            {
                EntityStates.EntityState entering = nextState;
                nextState = null;
                SetState(entering);
            }
            if (currentState != null) currentState.FixedUpdate();
        }

        private void Update()
        {
            if (currentState != null) currentState.Update();
        }

        private void OnDestroy()
        {
            EntityStates.EntityState old = currentState;
            currentState = null;
            if (nextState != null) nextState.hasEnded = true;
            if (old != null)
            {
                old.hasEnded = true;
                old.OnExit();
            }
        }
    }

    /// <summary>Entity state types added as content.</summary>
    public static class EntityStateCatalog
    {
        private static readonly List<Type> stateTypes = new List<Type>();

        internal static bool Register(Type stateType)
        {
            if (stateType == null || stateTypes.Contains(stateType)) return false;
            stateTypes.Add(stateType);
            return true;
        }
    }
}
