// Stand-in for the MMHOOK hooks (On.*): each event wraps the game stand-in's method of that name, hooks chained in subscription order (first = outermost), the plain body as orig. Not MMHOOK's code.
using System.Collections.Generic;

namespace On
{
    /// <summary>The subscribed hooks of one hooked method, in order of subscription.</summary>
    internal sealed class HookList<THook> where THook : class
    {
        private readonly List<THook> hooks = new List<THook>();

        internal void Add(THook hook)
        {
            if (hook != null) hooks.Add(hook);
        }

        internal void Remove(THook hook)
        {
            if (hook != null) hooks.Remove(hook);
        }

        /// <summary>A snapshot, so hooks added or removed during a call affect the next call only.</summary>
        internal THook[] Snapshot() => hooks.ToArray();
    }
}

namespace On.RoR2
{
    public static class CharacterBody
    {
        public delegate void orig_RecalculateStats(global::RoR2.CharacterBody self);
        public delegate void hook_RecalculateStats(orig_RecalculateStats orig, global::RoR2.CharacterBody self);
        private static readonly HookList<hook_RecalculateStats> recalculateStatsHooks = new HookList<hook_RecalculateStats>();

        public static event hook_RecalculateStats RecalculateStats
        {
            add => recalculateStatsHooks.Add(value);
            remove => recalculateStatsHooks.Remove(value);
        }

        internal static void CallRecalculateStats(orig_RecalculateStats body, global::RoR2.CharacterBody self)
        {
            hook_RecalculateStats[] hooks = recalculateStatsHooks.Snapshot();
            // The hook subscribed first is the outermost one here, so with hooks [A, B], A runs
            // first and its orig calls B, whose orig is the plain body. MonoMod differs by
            // default: there, the hook added last wraps the ones added before it and runs first.
            orig_RecalculateStats Link(int i) => i >= hooks.Length ? body : s => hooks[i](Link(i + 1), s);
            Link(0)(self);
        }

        public delegate void orig_Start(global::RoR2.CharacterBody self);
        public delegate void hook_Start(orig_Start orig, global::RoR2.CharacterBody self);
        private static readonly HookList<hook_Start> startHooks = new HookList<hook_Start>();

        public static event hook_Start Start
        {
            add => startHooks.Add(value);
            remove => startHooks.Remove(value);
        }

        internal static void CallStart(orig_Start body, global::RoR2.CharacterBody self)
        {
            hook_Start[] hooks = startHooks.Snapshot();
            orig_Start Link(int i) => i >= hooks.Length ? body : s => hooks[i](Link(i + 1), s);
            Link(0)(self);
        }
    }

    public static class CharacterMaster
    {
        public delegate void orig_OnBodyDeath(global::RoR2.CharacterMaster self, global::RoR2.CharacterBody body);
        public delegate void hook_OnBodyDeath(orig_OnBodyDeath orig, global::RoR2.CharacterMaster self, global::RoR2.CharacterBody body);
        private static readonly HookList<hook_OnBodyDeath> onBodyDeathHooks = new HookList<hook_OnBodyDeath>();

        public static event hook_OnBodyDeath OnBodyDeath
        {
            add => onBodyDeathHooks.Add(value);
            remove => onBodyDeathHooks.Remove(value);
        }

        internal static void CallOnBodyDeath(orig_OnBodyDeath body, global::RoR2.CharacterMaster self, global::RoR2.CharacterBody deadBody)
        {
            hook_OnBodyDeath[] hooks = onBodyDeathHooks.Snapshot();
            orig_OnBodyDeath Link(int i) => i >= hooks.Length ? body : (s, b) => hooks[i](Link(i + 1), s, b);
            Link(0)(self, deadBody);
        }
    }

    public static class Language
    {
        public delegate string orig_GetLocalizedStringByToken(global::RoR2.Language self, string token);
        public delegate string hook_GetLocalizedStringByToken(orig_GetLocalizedStringByToken orig, global::RoR2.Language self, string token);
        private static readonly HookList<hook_GetLocalizedStringByToken> getLocalizedStringByTokenHooks = new HookList<hook_GetLocalizedStringByToken>();

        public static event hook_GetLocalizedStringByToken GetLocalizedStringByToken
        {
            add => getLocalizedStringByTokenHooks.Add(value);
            remove => getLocalizedStringByTokenHooks.Remove(value);
        }

        internal static string CallGetLocalizedStringByToken(orig_GetLocalizedStringByToken body, global::RoR2.Language self, string token)
        {
            hook_GetLocalizedStringByToken[] hooks = getLocalizedStringByTokenHooks.Snapshot();
            orig_GetLocalizedStringByToken Link(int i) => i >= hooks.Length ? body : (s, t) => hooks[i](Link(i + 1), s, t);
            return Link(0)(self, token);
        }
    }

    public static class PurchaseInteraction
    {
        public delegate void orig_OnInteractionBegin(global::RoR2.PurchaseInteraction self, global::RoR2.Interactor activator);
        public delegate void hook_OnInteractionBegin(orig_OnInteractionBegin orig, global::RoR2.PurchaseInteraction self, global::RoR2.Interactor activator);
        private static readonly HookList<hook_OnInteractionBegin> onInteractionBeginHooks = new HookList<hook_OnInteractionBegin>();

        public static event hook_OnInteractionBegin OnInteractionBegin
        {
            add => onInteractionBeginHooks.Add(value);
            remove => onInteractionBeginHooks.Remove(value);
        }

        internal static void CallOnInteractionBegin(orig_OnInteractionBegin body, global::RoR2.PurchaseInteraction self, global::RoR2.Interactor activator)
        {
            hook_OnInteractionBegin[] hooks = onInteractionBeginHooks.Snapshot();
            orig_OnInteractionBegin Link(int i) => i >= hooks.Length ? body : (s, a) => hooks[i](Link(i + 1), s, a);
            Link(0)(self, activator);
        }
    }

    public static class HurtBox
    {
        public delegate bool orig_AttackHitRejectsHurtbox(global::RoR2.HurtBox self, global::RoR2.HurtBox.HurtBoxAttackHitProcessorArgs hurtboxAttackHitProcessorArgs);
        public delegate bool hook_AttackHitRejectsHurtbox(orig_AttackHitRejectsHurtbox orig, global::RoR2.HurtBox self, global::RoR2.HurtBox.HurtBoxAttackHitProcessorArgs hurtboxAttackHitProcessorArgs);
        private static readonly HookList<hook_AttackHitRejectsHurtbox> attackHitRejectsHurtboxHooks = new HookList<hook_AttackHitRejectsHurtbox>();

        public static event hook_AttackHitRejectsHurtbox AttackHitRejectsHurtbox
        {
            add => attackHitRejectsHurtboxHooks.Add(value);
            remove => attackHitRejectsHurtboxHooks.Remove(value);
        }

        internal static bool CallAttackHitRejectsHurtbox(orig_AttackHitRejectsHurtbox body, global::RoR2.HurtBox self, global::RoR2.HurtBox.HurtBoxAttackHitProcessorArgs args)
        {
            hook_AttackHitRejectsHurtbox[] hooks = attackHitRejectsHurtboxHooks.Snapshot();
            orig_AttackHitRejectsHurtbox Link(int i) => i >= hooks.Length ? body : (s, a) => hooks[i](Link(i + 1), s, a);
            return Link(0)(self, args);
        }
    }

    public static class TeamManager
    {
        public delegate void orig_GiveTeamExperience(global::RoR2.TeamManager self, global::RoR2.TeamIndex teamIndex, ulong experience);
        public delegate void hook_GiveTeamExperience(orig_GiveTeamExperience orig, global::RoR2.TeamManager self, global::RoR2.TeamIndex teamIndex, ulong experience);
        private static readonly HookList<hook_GiveTeamExperience> giveTeamExperienceHooks = new HookList<hook_GiveTeamExperience>();

        public static event hook_GiveTeamExperience GiveTeamExperience
        {
            add => giveTeamExperienceHooks.Add(value);
            remove => giveTeamExperienceHooks.Remove(value);
        }

        internal static void CallGiveTeamExperience(orig_GiveTeamExperience body, global::RoR2.TeamManager self, global::RoR2.TeamIndex teamIndex, ulong experience)
        {
            hook_GiveTeamExperience[] hooks = giveTeamExperienceHooks.Snapshot();
            orig_GiveTeamExperience Link(int i) => i >= hooks.Length ? body : (s, t, e) => hooks[i](Link(i + 1), s, t, e);
            Link(0)(self, teamIndex, experience);
        }
    }

    public static class Inventory
    {
        public delegate void orig_HandleInventoryChanged(global::RoR2.Inventory self);
        public delegate void hook_HandleInventoryChanged(orig_HandleInventoryChanged orig, global::RoR2.Inventory self);
        private static readonly HookList<hook_HandleInventoryChanged> handleInventoryChangedHooks = new HookList<hook_HandleInventoryChanged>();

        public static event hook_HandleInventoryChanged HandleInventoryChanged
        {
            add => handleInventoryChangedHooks.Add(value);
            remove => handleInventoryChangedHooks.Remove(value);
        }

        internal static void CallHandleInventoryChanged(orig_HandleInventoryChanged body, global::RoR2.Inventory self)
        {
            hook_HandleInventoryChanged[] hooks = handleInventoryChangedHooks.Snapshot();
            orig_HandleInventoryChanged Link(int i) => i >= hooks.Length ? body : s => hooks[i](Link(i + 1), s);
            Link(0)(self);
        }
    }

    public static class GenericPickupController
    {
        public delegate void orig_AttemptGrant(global::RoR2.GenericPickupController self, global::RoR2.CharacterBody body);
        public delegate void hook_AttemptGrant(orig_AttemptGrant orig, global::RoR2.GenericPickupController self, global::RoR2.CharacterBody body);
        private static readonly HookList<hook_AttemptGrant> attemptGrantHooks = new HookList<hook_AttemptGrant>();

        public static event hook_AttemptGrant AttemptGrant
        {
            add => attemptGrantHooks.Add(value);
            remove => attemptGrantHooks.Remove(value);
        }

        internal static void CallAttemptGrant(orig_AttemptGrant body, global::RoR2.GenericPickupController self, global::RoR2.CharacterBody characterBody)
        {
            hook_AttemptGrant[] hooks = attemptGrantHooks.Snapshot();
            orig_AttemptGrant Link(int i) => i >= hooks.Length ? body : (s, b) => hooks[i](Link(i + 1), s, b);
            Link(0)(self, characterBody);
        }
    }

    public static class HealthComponent
    {
        public delegate void orig_TakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamage(orig_TakeDamage orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        private static readonly HookList<hook_TakeDamage> takeDamageHooks = new HookList<hook_TakeDamage>();

        public static event hook_TakeDamage TakeDamage
        {
            add => takeDamageHooks.Add(value);
            remove => takeDamageHooks.Remove(value);
        }

        internal static void CallTakeDamage(orig_TakeDamage body, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo)
        {
            hook_TakeDamage[] hooks = takeDamageHooks.Snapshot();
            orig_TakeDamage Link(int i) => i >= hooks.Length ? body : (s, d) => hooks[i](Link(i + 1), s, d);
            Link(0)(self, damageInfo);
        }
    }
}

namespace On.RoR2.CharacterAI
{
    public static class BaseAI
    {
        public delegate global::RoR2.HurtBox orig_FindEnemyHurtBox(global::RoR2.CharacterAI.BaseAI self, float maxDistance, bool full360Vision, bool filterByLoS);
        public delegate global::RoR2.HurtBox hook_FindEnemyHurtBox(orig_FindEnemyHurtBox orig, global::RoR2.CharacterAI.BaseAI self, float maxDistance, bool full360Vision, bool filterByLoS);
        private static readonly HookList<hook_FindEnemyHurtBox> findEnemyHurtBoxHooks = new HookList<hook_FindEnemyHurtBox>();

        public static event hook_FindEnemyHurtBox FindEnemyHurtBox
        {
            add => findEnemyHurtBoxHooks.Add(value);
            remove => findEnemyHurtBoxHooks.Remove(value);
        }

        internal static global::RoR2.HurtBox CallFindEnemyHurtBox(orig_FindEnemyHurtBox body, global::RoR2.CharacterAI.BaseAI self, float maxDistance, bool full360Vision, bool filterByLoS)
        {
            hook_FindEnemyHurtBox[] hooks = findEnemyHurtBoxHooks.Snapshot();
            orig_FindEnemyHurtBox Link(int i) => i >= hooks.Length ? body : (s, d, v, l) => hooks[i](Link(i + 1), s, d, v, l);
            return Link(0)(self, maxDistance, full360Vision, filterByLoS);
        }

        public delegate void orig_UpdateTargets(global::RoR2.CharacterAI.BaseAI self);
        public delegate void hook_UpdateTargets(orig_UpdateTargets orig, global::RoR2.CharacterAI.BaseAI self);
        private static readonly HookList<hook_UpdateTargets> updateTargetsHooks = new HookList<hook_UpdateTargets>();

        public static event hook_UpdateTargets UpdateTargets
        {
            add => updateTargetsHooks.Add(value);
            remove => updateTargetsHooks.Remove(value);
        }

        internal static void CallUpdateTargets(orig_UpdateTargets body, global::RoR2.CharacterAI.BaseAI self)
        {
            hook_UpdateTargets[] hooks = updateTargetsHooks.Snapshot();
            orig_UpdateTargets Link(int i) => i >= hooks.Length ? body : s => hooks[i](Link(i + 1), s);
            Link(0)(self);
        }
    }
}

namespace On.EntityStates.Engi.EngiBubbleShield
{
    public static class Deployed
    {
        public delegate void orig_OnExit(global::EntityStates.Engi.EngiBubbleShield.Deployed self);
        public delegate void hook_OnExit(orig_OnExit orig, global::EntityStates.Engi.EngiBubbleShield.Deployed self);
        private static readonly HookList<hook_OnExit> onExitHooks = new HookList<hook_OnExit>();

        public static event hook_OnExit OnExit
        {
            add => onExitHooks.Add(value);
            remove => onExitHooks.Remove(value);
        }

        internal static void CallOnExit(orig_OnExit body, global::EntityStates.Engi.EngiBubbleShield.Deployed self)
        {
            hook_OnExit[] hooks = onExitHooks.Snapshot();
            orig_OnExit Link(int i) => i >= hooks.Length ? body : s => hooks[i](Link(i + 1), s);
            Link(0)(self);
        }
    }
}
