// Stand-in for the game (RoR2): teams, layers, sounds, effects, chat, projectiles and small helpers. Written from the plug-ins' calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace RoR2
{
    public enum TeamIndex { None = -1, Neutral = 0, Player = 1, Monster = 2, Lunar = 3, Void = 4, Count = 5 }

    /// <summary>A set of teams.</summary>
    public struct TeamMask
    {
        public static readonly TeamMask all = new TeamMask { a = (byte)((1 << (int)TeamIndex.Count) - 1) };
        public byte a;

        public bool HasTeam(TeamIndex teamIndex) => teamIndex >= 0 && teamIndex < TeamIndex.Count && (a & (1 << (int)teamIndex)) != 0;

        public void RemoveTeam(TeamIndex teamIndex)
        {
            if (teamIndex >= 0 && teamIndex < TeamIndex.Count) a &= (byte)~(1 << (int)teamIndex);
        }

        /// <summary>Every team other than the given one.</summary>
        public static TeamMask GetEnemyTeams(TeamIndex teamIndex)
        {
            TeamMask mask = all;
            mask.RemoveTeam(teamIndex);
            return mask;
        }
    }

    /// <summary>Experience of each team.</summary>
    public class TeamManager : MonoBehaviour
    {
        public static TeamManager instance { get; private set; }

        private ulong[] teamExperience = new ulong[(int)TeamIndex.Count];

        private void Awake()
        {
            instance = this;
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        public void GiveTeamExperience(TeamIndex teamIndex, ulong experience)
        {
            global::On.RoR2.TeamManager.CallGiveTeamExperience((self, t, e) => self.GiveTeamExperienceBody(t, e), this, teamIndex, experience);
        }

        public ulong GetTeamExperience(TeamIndex teamIndex)
        {
            int i = (int)teamIndex;
            return i >= 0 && i < teamExperience.Length ? teamExperience[i] : 0UL;
        }

        /// <summary>Throws for a team index outside the table, as an array lookup would.</summary>
        private void GiveTeamExperienceBody(TeamIndex teamIndex, ulong experience)
        {
            teamExperience[(int)teamIndex] += experience;
        }
    }

    public class TeamFilter : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
    }

    /// <summary>Physics layers the game names.</summary>
    public struct LayerIndex
    {
        public static readonly LayerIndex world = new LayerIndex(11);
        public readonly int intVal;

        private LayerIndex(int intVal)
        {
            this.intVal = intVal;
        }

        public LayerMask mask => 1 << intVal;
    }

    public static class Util
    {
        /// <summary>Host: every sound played, in order (sound name, then the object's name in brackets).</summary>
        public static readonly List<string> HostSoundsPlayed = new List<string>();

        /// <summary>
        /// Nothing is heard in this stub: the call only logs the sound and returns the log's new
        /// length as its id. The game instead posts the sound event to its audio engine and returns
        /// that engine's playing id.
        /// </summary>
        public static uint PlaySound(string soundString, GameObject gameObject)
        {
            if (string.IsNullOrEmpty(soundString)) return 0;
            HostSoundsPlayed.Add(gameObject != null ? soundString + " [" + gameObject.name + "]" : soundString);
            return (uint)HostSoundsPlayed.Count;
        }

        /// <summary>Removes debuffs and/or ordinary buffs; the other kinds of cleansing have nothing to act on here.</summary>
        public static void CleanseBody(CharacterBody characterBody, bool removeDebuffs, bool removeBuffs, bool removeCooldownBuffs, bool removeDots, bool removeStun, bool removeNearbyProjectiles)
        {
            if (characterBody == null) return;
            for (int i = 0; i < BuffCatalog.buffCount; i++)
            {
                BuffDef def = BuffCatalog.GetBuffDef((BuffIndex)i);
                if (def == null || characterBody.GetBuffCount(def) <= 0) continue;
                bool remove = def.isDebuff ? removeDebuffs : (removeBuffs && !def.isElite);
                if (remove) characterBody.ClearBuff(def);
            }
        }
    }

    public class EffectData
    {
        public Vector3 origin;
        public float scale = 1f;
    }

    public static class EffectManager
    {
        public sealed class SpawnedEffect
        {
            public GameObject prefab;
            public Vector3 origin;
            public float scale;
            public override string ToString() => $"{(prefab != null ? prefab.name : "null")} at {origin} x{scale}";
        }

        /// <summary>Host: every effect spawned, in order. Effects are only recorded; nothing is drawn.</summary>
        public static readonly List<SpawnedEffect> HostSpawnedEffects = new List<SpawnedEffect>();

        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (effectPrefab == null) return;
            HostSpawnedEffects.Add(new SpawnedEffect
            {
                prefab = effectPrefab,
                origin = effectData != null ? effectData.origin : Vector3.zero,
                scale = effectData != null ? effectData.scale : 1f
            });
        }
    }

    public abstract class ChatMessageBase
    {
        public abstract string ConstructChatString();
    }

    public static class Chat
    {
        public class SimpleChatMessage : ChatMessageBase
        {
            public string baseToken;

            public override string ConstructChatString() => Language.GetString(baseToken);
        }

        /// <summary>Host: every chat line sent, in order (also printed to the console).</summary>
        public static readonly List<string> HostMessages = new List<string>();

        /// <summary>
        /// In this stub the line stays local, recorded and printed once, unlike the game, which
        /// sends a broadcast chat message over the network to the clients.
        /// </summary>
        public static void SendBroadcastChat(ChatMessageBase message)
        {
            if (message == null) return;
            string text = message.ConstructChatString();
            HostMessages.Add(text);
            Console.WriteLine("[Chat] " + text);
        }
    }

    public static class TeleportHelper
    {
        public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition)
        {
            if (body == null) return;
            body.transform.position = targetFootPosition;
            CharacterMotor motor = body.characterMotor;
            if (motor != null) motor.velocity = Vector3.zero;
        }
    }

    /// <summary>Destroys its object once its duration has passed.</summary>
    public class DestroyOnTimer : MonoBehaviour
    {
        public float duration;
        private float age;

        private void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            if (age >= duration) Destroy(gameObject);
        }
    }

    /// <summary>After a delay, switches its root object on and off at the given frequency.</summary>
    public class BeginRapidlyActivatingAndDeactivating : MonoBehaviour
    {
        public float delayBeforeBeginningBlinking;
        public float blinkFrequency = 10f;
        public GameObject blinkingRootObject;
        private float fixedAge;
        private float blinkAge;

        private void FixedUpdate()
        {
            fixedAge += Time.fixedDeltaTime;
            if (fixedAge < delayBeforeBeginningBlinking || blinkingRootObject == null || blinkFrequency <= 0f) return;
            blinkAge += Time.fixedDeltaTime;
            if (blinkAge >= 1f / blinkFrequency)
            {
                blinkAge = 0f;
                blinkingRootObject.SetActive(!blinkingRootObject.activeSelf);
            }
        }
    }

    /// <summary>Raises host-triggered events handler by handler; a handler's exception is reported and the rest still run.</summary>
    internal static class HostEvents
    {
        internal static void Raise(Delegate handlers, params object[] args)
        {
            if (handlers == null) return;
            foreach (Delegate handler in handlers.GetInvocationList())
            {
                try
                {
                    handler.DynamicInvoke(args);
                }
                catch (TargetInvocationException e)
                {
                    Report(e.InnerException ?? e);
                }
            }
        }

        internal static void Report(Exception e)
        {
            Host.Exceptions.Add(e);
            Console.Error.WriteLine("[Exception in event handler] " + e);
        }
    }
}

namespace RoR2.Projectile
{
    public class ProjectileController : MonoBehaviour
    {
        public GameObject owner;
        public bool cannotBeDeleted;
    }
}

// Namespaces the plug-ins import without using anything from them; each holds one small type.
namespace RoR2.UI
{
    public class HUD : MonoBehaviour
    {
    }
}

namespace RoR2.Orbs
{
    public class OrbManager : MonoBehaviour
    {
    }
}

namespace RoR2.Networking
{
    public class NetworkManagerSystem : MonoBehaviour
    {
    }
}

namespace RoR2.ExpansionManagement
{
    public class ExpansionDef : ScriptableObject
    {
    }
}

namespace HG
{
    /// <summary>
    /// This stub has no members, unlike the HG library's ArrayUtils, which provides array helper
    /// methods.
    /// </summary>
    public static class ArrayUtils
    {
    }
}

namespace MonoMod.RuntimeDetour
{
    /// <summary>
    /// This stub is empty, unlike MonoMod's Hook, whose constructors take a method and a delegate
    /// and detour that method. Building one with arguments does not compile against this stub.
    /// </summary>
    public class Hook
    {
    }
}
