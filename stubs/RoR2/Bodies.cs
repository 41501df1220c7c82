// Stand-in for the game (RoR2): character bodies, health, damage, hurt boxes, models and body-side parts. Written from the plug-ins' calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using EntityStates;
using UnityEngine;

namespace RoR2
{
    public struct ProcChainMask
    {
    }

    public struct DamageTypeCombo
    {
    }

    public class DamageInfo
    {
        public GameObject attacker;
        public GameObject inflictor;
        public float damage;
        public DamageTypeCombo damageType;
        public bool rejected;
    }

    public class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly CharacterBody victimBody;
        public readonly CharacterMaster victimMaster;
        public readonly TeamIndex victimTeamIndex = TeamIndex.None;
        public readonly TeamIndex attackerTeamIndex = TeamIndex.None;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim)
        {
            this.damageInfo = damageInfo;
            victimBody = victim != null ? victim.body : null;
            victimMaster = victimBody != null ? victimBody.master : null;
            if (victimBody != null && victimBody.teamComponent != null) victimTeamIndex = victimBody.teamComponent.teamIndex;
            CharacterBody attackerBody = damageInfo != null && damageInfo.attacker != null ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            if (attackerBody != null && attackerBody.teamComponent != null) attackerTeamIndex = attackerBody.teamComponent.teamIndex;
        }
    }

    public class GlobalEventManager : MonoBehaviour
    {
        public static event Action<DamageReport> onCharacterDeathGlobal;

        internal static void RaiseCharacterDeath(DamageReport damageReport)
        {
            HostEvents.Raise(onCharacterDeathGlobal, damageReport);
        }
    }

    /// <summary>
    /// A character's body: stats from base values, items and buffs, buffs (timed ones count down), flags and
    /// positions. The body's origin is its feet, and its core is the same point.
    /// </summary>
    public class CharacterBody : MonoBehaviour
    {
        [Flags]
        public enum BodyFlags
        {
            ImmuneToVoidDeath = 1
        }

        private struct TimedBuff
        {
            public BuffIndex buffIndex;
            public float timer;
        }

        /// <summary>Buff counts kept per instance (Instantiate shares plain collections, so each body makes its own).</summary>
        private sealed class BuffStore
        {
            public readonly CharacterBody owner;
            public int[] counts = new int[0];
            public readonly List<TimedBuff> timedBuffs = new List<TimedBuff>();

            public BuffStore(CharacterBody owner)
            {
                this.owner = owner;
            }
        }

        private static readonly List<CharacterBody> instancesList = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instancesList.AsReadOnly();

        public string baseNameToken;
        public string subtitleNameToken;
        public BodyIndex bodyIndex = BodyIndex.None;
        public uint skinIndex;
        public BodyFlags bodyFlags;
        public bool isChampion;
        public bool isBoss;
        public bool isFlying;
        public float baseMaxHealth = 100f;
        public float baseDamage = 12f;
        public float baseAttackSpeed = 1f;
        public float baseMoveSpeed = 7f;
        public float baseArmor;
        public float radius = 1f;
        public Texture portraitIcon;

        private BuffStore buffStore;
        private bool statsDirty;
        private float computedMaxHealth;
        private float computedArmor;
        private CharacterMaster ownerMaster;

        public float maxHealth => computedMaxHealth;
        public float armor => computedArmor;
        public CharacterMaster master => ownerMaster;
        public Inventory inventory => ownerMaster != null ? ownerMaster.inventory : null;
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public Rigidbody rigidbody => GetComponent<Rigidbody>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public Vector3 corePosition => transform.position;
        public Vector3 footPosition => transform.position;
        public bool isPlayerControlled => ownerMaster != null && ownerMaster.GetComponent<PlayerCharacterMasterController>() != null;

        public bool isElite
        {
            get
            {
                int[] counts = Buffs.counts;
                for (int i = 0; i < counts.Length; i++)
                {
                    if (counts[i] > 0)
                    {
                        BuffDef def = BuffCatalog.GetBuffDef((BuffIndex)i);
                        if (def != null && def.isElite) return true;
                    }
                }
                return false;
            }
        }

        private BuffStore Buffs
        {
            get
            {
                if (buffStore == null || !ReferenceEquals(buffStore.owner, this)) buffStore = new BuffStore(this);
                return buffStore;
            }
        }

        private void Awake()
        {
            computedMaxHealth = baseMaxHealth;
            computedArmor = baseArmor;
            HealthComponent hc = healthComponent;
            if (hc != null && hc.health <= 0f) hc.health = computedMaxHealth;
        }

        private void OnEnable()
        {
            if (!instancesList.Contains(this)) instancesList.Add(this);
        }

        private void OnDisable()
        {
            instancesList.Remove(this);
        }

        private void Start()
        {
            global::On.RoR2.CharacterBody.CallStart(self => self.StartBody(), this);
        }

        private void StartBody()
        {
            RecalculateStats();
        }

        private void FixedUpdate()
        {
            BuffStore store = Buffs;
            for (int i = store.timedBuffs.Count - 1; i >= 0; i--)
            {
                TimedBuff timed = store.timedBuffs[i];
                timed.timer -= Time.fixedDeltaTime;
                if (timed.timer <= 0f)
                {
                    store.timedBuffs.RemoveAt(i);
                    RemoveBuff(timed.buffIndex);
                }
                else
                {
                    store.timedBuffs[i] = timed;
                }
            }
            if (statsDirty) RecalculateStats();
        }

        public void RecalculateStats()
        {
            global::On.RoR2.CharacterBody.CallRecalculateStats(self => self.RecalculateStatsBody(), this);
        }

        /// <summary>Max health is raised 10 % per BoostHp; armor is the base armor.</summary>
        private void RecalculateStatsBody()
        {
            statsDirty = false;
            Inventory inv = inventory;
            int boostHp = inv != null ? inv.GetItemCount(RoR2Content.Items.BoostHp) : 0;
            float oldMaxHealth = computedMaxHealth;
            // Only BoostHp stacks count here. The game also raises max health with level and with
            // other items. Example: base 200 with 3 stacks gives 200 × (1 + 0.3) = 260.
            computedMaxHealth = baseMaxHealth * (1f + 0.1f * boostHp);
            // The game adds armor from items and buffs. Here armor always equals baseArmor, so no
            // item or buff changes it.
            computedArmor = baseArmor;

            HealthComponent hc = healthComponent;
            if (hc != null && hc.alive)
            {
                float gained = Mathf.Max(0f, computedMaxHealth - oldMaxHealth);
                hc.health = Mathf.Min(computedMaxHealth, hc.health + gained);
            }
        }

        public void MarkAllStatsDirty()
        {
            statsDirty = true;
        }

        public string GetDisplayName()
        {
            return Language.GetString(baseNameToken);
        }

        public int GetBuffCount(BuffDef buffDef)
        {
            if (buffDef == null) return 0;
            int i = (int)buffDef.buffIndex;
            int[] counts = Buffs.counts;
            return i >= 0 && i < counts.Length ? counts[i] : 0;
        }

        public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;

        public void AddBuff(BuffDef buffDef)
        {
            if (buffDef == null || buffDef.buffIndex == BuffIndex.None) return;
            BuffStore store = Buffs;
            int i = (int)buffDef.buffIndex;
            if (store.counts.Length <= i) Array.Resize(ref store.counts, Math.Max(i + 1, BuffCatalog.buffCount));
            if (store.counts[i] > 0 && !buffDef.canStack) return;
            store.counts[i]++;
            statsDirty = true;
        }

        private void RemoveBuff(BuffIndex buffIndex)
        {
            int i = (int)buffIndex;
            int[] counts = Buffs.counts;
            if (i < 0 || i >= counts.Length || counts[i] <= 0) return;
            counts[i]--;
            statsDirty = true;
        }

        /// <summary>Removes every stack of a buff, timed ones included.</summary>
        internal void ClearBuff(BuffDef buffDef)
        {
            BuffStore store = Buffs;
            store.timedBuffs.RemoveAll(t => t.buffIndex == buffDef.buffIndex);
            while (GetBuffCount(buffDef) > 0) RemoveBuff(buffDef.buffIndex);
        }

        /// <summary>A buff that ends after the duration; a non-stacking buff already timed gets the longer of the two timers.</summary>
        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            if (buffDef == null || buffDef.buffIndex == BuffIndex.None) return;
            BuffStore store = Buffs;
            if (!buffDef.canStack)
            {
                for (int i = 0; i < store.timedBuffs.Count; i++)
                {
                    if (store.timedBuffs[i].buffIndex == buffDef.buffIndex)
                    {
                        TimedBuff timed = store.timedBuffs[i];
                        timed.timer = Mathf.Max(timed.timer, duration);
                        store.timedBuffs[i] = timed;
                        return;
                    }
                }
                if (HasBuff(buffDef))
                {
                    return;
                }
            }
            AddBuff(buffDef);
            store.timedBuffs.Add(new TimedBuff { buffIndex = buffDef.buffIndex, timer = duration });
        }

        /// <summary>Binds a freshly spawned body to its master: team, chosen skills, stats, full health.</summary>
        internal void AttachToMaster(CharacterMaster newMaster)
        {
            ownerMaster = newMaster;
            TeamComponent team = teamComponent;
            if (team != null && newMaster != null) team.teamIndex = newMaster.teamIndex;
            if (newMaster != null) newMaster.ApplyLoadout(this);
            RecalculateStats();
            HealthComponent hc = healthComponent;
            if (hc != null) hc.health = computedMaxHealth;
        }
    }

    /// <summary>Health and barrier. Reaching zero raises the global death event, then the master's OnBodyDeath.</summary>
    public class HealthComponent : MonoBehaviour
    {
        /// <summary>
        /// In the game, health regenerates on its own. Here health changes only through Heal,
        /// HealFraction, damage, death and the body's stat code.
        /// </summary>
        public float health;
        public float barrier;

        public CharacterBody body => GetComponent<CharacterBody>();
        public bool alive => health > 0f;
        public float fullHealth => body != null ? body.maxHealth : 0f;

        public float HealFraction(float fraction, ProcChainMask procChainMask)
        {
            return Heal(fraction * fullHealth);
        }

        private float Heal(float amount)
        {
            if (!alive || amount <= 0f) return 0f;
            float before = health;
            health = Mathf.Min(fullHealth, health + amount);
            return health - before;
        }

        public void AddBarrier(float value)
        {
            if (!alive) return;
            // In the game, barrier drains over time. Here barrier never decays, so it stays until
            // damage absorbs it or Suicide clears it.
            barrier = Mathf.Clamp(barrier + value, 0f, fullHealth);
        }

        public void TakeDamage(DamageInfo damageInfo)
        {
            global::On.RoR2.HealthComponent.CallTakeDamage((self, d) => self.TakeDamageBody(d), this, damageInfo);
        }

        /// <summary>HiddenInvincibility rejects the hit; armor scales it (100 / (100 + armor)); barrier absorbs first.</summary>
        private void TakeDamageBody(DamageInfo damageInfo)
        {
            if (damageInfo == null || !alive) return;
            CharacterBody b = body;
            if (b != null && b.HasBuff(RoR2Content.Buffs.HiddenInvincibility))
            {
                damageInfo.rejected = true;
                return;
            }

            float damage = damageInfo.damage;
            float armor = b != null ? b.armor : 0f;
            // The game also has shields, which take damage after barrier, and one-shot protection
            // for players. This stub has neither, so the armor-scaled amount comes off barrier and
            // then health. Example: 100 damage against 50 armor gives 100 × 100 / 150 ≈ 66.7.
            damage *= armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
            if (damage <= 0f) return;

            float absorbed = Mathf.Min(barrier, damage);
            barrier -= absorbed;
            damage -= absorbed;
            health -= damage;
            if (health <= 0f)
            {
                health = 0f;
                Die(damageInfo);
            }
        }

        /// <summary>Kills at once, through invincibility.</summary>
        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageTypeCombo damageType = default)
        {
            if (!alive) return;
            var damageInfo = new DamageInfo
            {
                attacker = killerOverride,
                inflictor = inflictorOverride,
                damage = health + barrier,
                damageType = damageType
            };
            barrier = 0f;
            health = 0f;
            Die(damageInfo);
        }

        /// <summary>The death event, then the killer's team gets experience (one point per 10 max health of the victim), then the master hears of it.</summary>
        private void Die(DamageInfo damageInfo)
        {
            CharacterBody b = body;
            var report = new DamageReport(damageInfo, this);
            GlobalEventManager.RaiseCharacterDeath(report);
            if (TeamManager.instance != null && report.attackerTeamIndex != TeamIndex.None)
            {
                // The one-point-per-10-max-health rule belongs to this stub; the game takes the
                // reward from the victim's death rewards. Example: a victim with 250 max health
                // gives 25 points, and any victim under 15 max health still gives 1.
                TeamManager.instance.GiveTeamExperience(report.attackerTeamIndex, (ulong)Mathf.Max(1f, Mathf.Round(fullHealth / 10f)));
            }
            if (b != null && b.master != null) b.master.OnBodyDeath(b);

            CharacterDeathBehavior deathBehavior = GetComponent<CharacterDeathBehavior>();
            if (deathBehavior != null && deathBehavior.deathStateMachine != null)
            {
                deathBehavior.OnDeath();
            }
            else
            {
                Destroy(gameObject);
            }
        }
    }

    /// <summary>On death, puts the death state on its state machine.</summary>
    public class CharacterDeathBehavior : MonoBehaviour
    {
        public EntityStateMachine deathStateMachine;
        public SerializableEntityStateType deathState = new SerializableEntityStateType(typeof(GenericCharacterDeath));

        internal void OnDeath()
        {
            EntityState state = deathState.InstantiateState() ?? new GenericCharacterDeath();
            deathStateMachine.SetNextState(state);
        }
    }

    public class TeamComponent : MonoBehaviour
    {
        private TeamIndex team = TeamIndex.None;

        /// <summary>Setting it also moves the body's own hurt boxes to the team.</summary>
        public TeamIndex teamIndex
        {
            get => team;
            set
            {
                team = value;
                HealthComponent hc = GetComponent<HealthComponent>();
                foreach (HurtBox hurtBox in GetComponentsInChildren<HurtBox>(true))
                {
                    if (hc != null && hurtBox.healthComponent == hc) hurtBox.teamIndex = value;
                }
            }
        }
    }

    /// <summary>A hit target. Enabled hurt boxes are what target searches look through.</summary>
    public class HurtBox : MonoBehaviour
    {
        public struct HurtBoxAttackHitProcessorArgs
        {
        }

        private static readonly List<HurtBox> enabledHurtBoxes = new List<HurtBox>();
        internal static IReadOnlyList<HurtBox> readOnlyEnabledHurtBoxes => enabledHurtBoxes;

        public HealthComponent healthComponent;
        public HurtBoxGroup hurtBoxGroup;
        public TeamIndex teamIndex = TeamIndex.None;

        private void OnEnable()
        {
            if (!enabledHurtBoxes.Contains(this)) enabledHurtBoxes.Add(this);
        }

        private void OnDisable()
        {
            enabledHurtBoxes.Remove(this);
        }

        public bool AttackHitRejectsHurtbox(HurtBoxAttackHitProcessorArgs hurtboxAttackHitProcessorArgs)
        {
            return global::On.RoR2.HurtBox.CallAttackHitRejectsHurtbox((self, a) => self.AttackHitRejectsHurtboxBody(a), this, hurtboxAttackHitProcessorArgs);
        }

        /// <summary>A hurt box rejects hits while its group is deactivated or its health component is dead (a missing one throws).</summary>
        private bool AttackHitRejectsHurtboxBody(HurtBoxAttackHitProcessorArgs args)
        {
            if (hurtBoxGroup != null && hurtBoxGroup.hurtBoxesDeactivatorCounter > 0) return true;
            return !healthComponent.alive;
        }
    }

    /// <summary>The hurt boxes of a model; while the deactivator counter is above zero their objects are switched off.</summary>
    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = Array.Empty<HurtBox>();
        private int deactivatorCounter;

        public int hurtBoxesDeactivatorCounter
        {
            get => deactivatorCounter;
            set
            {
                bool wasActive = deactivatorCounter <= 0;
                deactivatorCounter = value;
                bool isActive = deactivatorCounter <= 0;
                if (wasActive == isActive || hurtBoxes == null) return;
                foreach (HurtBox hurtBox in hurtBoxes)
                {
                    if (hurtBox != null) hurtBox.gameObject.SetActive(isActive);
                }
            }
        }
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
        public Transform modelBaseTransform;
    }

    public class ItemDisplayRuleSet : ScriptableObject
    {
    }

    /// <summary>The model's display settings; it only holds them (nothing is drawn).</summary>
    public class CharacterModel : MonoBehaviour
    {
        public ItemDisplayRuleSet itemDisplayRuleSet;
    }

    /// <summary>Marks an item's display model under a character model.</summary>
    public class ItemDisplay : MonoBehaviour
    {
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = Array.Empty<SkinDef>();
    }

    /// <summary>The body's input: aim, movement and the interact button.</summary>
    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down;
            public bool wasDown;

            public bool justPressed => down && !wasDown;

            public void PushState(bool newState)
            {
                wasDown = down;
                down = newState;
            }
        }

        public Vector3 aimDirection = Vector3.forward;
        public Vector3 moveVector;
        public ButtonState interact;
        private bool releaseInteractAtFrameEnd;

        /// <summary>Host: presses interact; justPressed is true until the end of the next frame's LateUpdate.</summary>
        public void HostPressInteract()
        {
            interact.PushState(false);
            interact.PushState(true);
            releaseInteractAtFrameEnd = true;
        }

        private void LateUpdate()
        {
            if (!releaseInteractAtFrameEnd) return;
            releaseInteractAtFrameEnd = false;
            interact.PushState(false);
        }
    }

    /// <summary>Holds the walking motor's values; bodies are moved by whoever sets their position.</summary>
    public class CharacterMotor : MonoBehaviour
    {
        public Vector3 velocity;
        public Vector3 moveDirection;
    }

    /// <summary>The flying motor; it only holds its enabled state.</summary>
    public class RigidbodyMotor : MonoBehaviour
    {
    }
}
