// Stand-in for the game (RoR2): character masters, minion ownership, summoning and player masters. Written from the plug-ins' calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>
    /// The persistent side of a character: team, inventory (a component beside it), the body it spawns. A master
    /// that is not a player's is destroyed one second after its body dies.
    /// </summary>
    public class CharacterMaster : MonoBehaviour
    {
        private static readonly List<CharacterMaster> instancesList = new List<CharacterMaster>();
        public static readonly ReadOnlyCollection<CharacterMaster> readOnlyInstancesList = instancesList.AsReadOnly();

        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.None;
        public MasterCatalog.MasterIndex masterIndex = MasterCatalog.MasterIndex.none;
        public bool destroyOnBodyDeath = true;

        private GameObject bodyInstanceObject;
        private float destroyCountdown = -1f;
        /// <summary>Skill chosen per slot (primary, secondary, utility, special) for bodies this master spawns; null keeps the body's own.</summary>
        internal SkillDef[] loadoutSkills;

        public Inventory inventory => GetComponent<Inventory>();
        public MinionOwnership minionOwnership => GetComponent<MinionOwnership>();

        private void OnEnable()
        {
            if (!instancesList.Contains(this)) instancesList.Add(this);
        }

        private void OnDisable()
        {
            instancesList.Remove(this);
        }

        private void FixedUpdate()
        {
            if (destroyCountdown < 0f) return;
            destroyCountdown -= Time.fixedDeltaTime;
            if (destroyCountdown <= 0f)
            {
                destroyCountdown = -1f;
                Destroy(gameObject);
            }
        }

        public CharacterBody GetBody()
        {
            return bodyInstanceObject != null ? bodyInstanceObject.GetComponent<CharacterBody>() : null;
        }

        /// <summary>Instantiates the body prefab at the given place and binds it to this master (team, skills, full health).</summary>
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (bodyPrefab == null) return null;
            GameObject bodyObject = Instantiate(bodyPrefab, position, rotation);
            bodyInstanceObject = bodyObject;
            CharacterBody body = bodyObject.GetComponent<CharacterBody>();
            if (body != null) body.AttachToMaster(this);
            return body;
        }

        public void SpawnBodyHere()
        {
            SpawnBody(transform.position, transform.rotation);
        }

        public void OnBodyDeath(CharacterBody body)
        {
            global::On.RoR2.CharacterMaster.CallOnBodyDeath((self, b) => self.OnBodyDeathBody(b), this, body);
        }

        private void OnBodyDeathBody(CharacterBody body)
        {
            if (destroyOnBodyDeath && destroyCountdown < 0f) destroyCountdown = 1f;
        }

        /// <summary>Kills the body if it lives and removes the master at the end of the frame.</summary>
        public void TrueKill()
        {
            CharacterBody body = GetBody();
            if (body != null && body.healthComponent != null && body.healthComponent.alive)
            {
                body.healthComponent.Suicide(null, null, default(DamageTypeCombo));
            }
            Destroy(gameObject);
        }

        internal void ApplyLoadout(CharacterBody body)
        {
            if (loadoutSkills == null) return;
            SkillLocator locator = body.skillLocator;
            if (locator == null) return;
            GenericSkill[] slots = { locator.primary, locator.secondary, locator.utility, locator.special };
            for (int i = 0; i < slots.Length && i < loadoutSkills.Length; i++)
            {
                if (slots[i] != null && loadoutSkills[i] != null) slots[i].SetBaseSkill(loadoutSkills[i]);
            }
        }
    }

    public class MinionOwnership : MonoBehaviour
    {
        [SerializeField]
        private CharacterMaster owner;

        public CharacterMaster ownerMaster => owner;

        public void SetOwner(CharacterMaster newOwnerMaster)
        {
            owner = newOwnerMaster;
        }
    }

    /// <summary>Spawns a master and its body on the server, owned by the summoner's master and on its team unless overridden.</summary>
    public class MasterSummon
    {
        public GameObject masterPrefab;
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public GameObject summonerBodyObject;
        public TeamIndex? teamIndexOverride;
        public bool ignoreTeamMemberLimit;
        public bool useAmbientLevel;

        public CharacterMaster Perform()
        {
            if (masterPrefab == null || !NetworkServer.active) return null;
            GameObject masterObject = UnityEngine.Object.Instantiate(masterPrefab, position, rotation);
            CharacterMaster master = masterObject.GetComponent<CharacterMaster>();
            if (master == null)
            {
                UnityEngine.Object.Destroy(masterObject);
                return null;
            }

            CharacterBody summonerBody = summonerBodyObject != null ? summonerBodyObject.GetComponent<CharacterBody>() : null;
            CharacterMaster summonerMaster = summonerBody != null ? summonerBody.master : null;
            if (teamIndexOverride.HasValue)
            {
                master.teamIndex = teamIndexOverride.Value;
            }
            else if (summonerBody != null && summonerBody.teamComponent != null)
            {
                master.teamIndex = summonerBody.teamComponent.teamIndex;
            }
            if (summonerMaster != null && master.minionOwnership != null) master.minionOwnership.SetOwner(summonerMaster);

            NetworkServer.Spawn(masterObject);
            master.SpawnBody(position, rotation);
            return master;
        }
    }

    /// <summary>Marks a master as a player's.</summary>
    public class PlayerCharacterMasterController : MonoBehaviour
    {
        private static readonly List<PlayerCharacterMasterController> instancesList = new List<PlayerCharacterMasterController>();
        public static readonly ReadOnlyCollection<PlayerCharacterMasterController> instances = instancesList.AsReadOnly();

        public CharacterMaster master => GetComponent<CharacterMaster>();

        private void OnEnable()
        {
            if (!instancesList.Contains(this)) instancesList.Add(this);
        }

        private void OnDisable()
        {
            instancesList.Remove(this);
        }

        /// <summary>
        /// Host: makes a player master (team Player, kept when its body dies) for the named body, with the special
        /// variant whose skill is named <paramref name="specialSkillName"/> (null: the family's first), and spawns
        /// its body at the position. Returns the master.
        /// </summary>
        public static CharacterMaster HostSpawnPlayer(string bodyName, Vector3 position, string specialSkillName = null)
        {
            GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
            if (bodyPrefab == null) throw new ArgumentException("No body named " + bodyName + " (was GameContent.Register called?)");

            var masterObject = new GameObject("PlayerMaster");
            CharacterMaster master = masterObject.AddComponent<CharacterMaster>();
            master.bodyPrefab = bodyPrefab;
            master.teamIndex = TeamIndex.Player;
            master.destroyOnBodyDeath = false;
            masterObject.AddComponent<Inventory>();
            masterObject.AddComponent<MinionOwnership>();
            masterObject.AddComponent<PlayerCharacterMasterController>();

            if (specialSkillName != null)
            {
                SkillLocator locator = bodyPrefab.GetComponent<SkillLocator>();
                SkillFamily family = locator != null && locator.special != null ? locator.special.skillFamily : null;
                SkillDef chosen = null;
                if (family != null)
                {
                    foreach (SkillFamily.Variant variant in family.variants)
                    {
                        if (variant.skillDef != null && variant.skillDef.skillName == specialSkillName) chosen = variant.skillDef;
                    }
                }
                if (chosen == null) throw new ArgumentException("The special family of " + bodyName + " has no variant " + specialSkillName);
                master.loadoutSkills = new SkillDef[] { null, null, null, chosen };
            }

            master.SpawnBody(position, Quaternion.identity);
            return master;
        }
    }
}
