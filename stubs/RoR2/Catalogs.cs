// Stand-in for the game (RoR2): catalogs and content definitions. Written from the plug-ins' calls; not the game's code.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public enum BodyIndex { None = -1 }
    public enum ItemIndex { None = -1 }
    public enum EquipmentIndex { None = -1 }
    public enum BuffIndex { None = -1 }
    /// <summary>
    /// The game's enum also holds the void tiers added by the first expansion. This stub knows only
    /// these six.
    /// </summary>
    public enum ItemTier { Tier1, Tier2, Tier3, Lunar, Boss, NoTier }

    public class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex = ItemIndex.None;
        public ItemTier tier = ItemTier.NoTier;
    }

    public class EquipmentDef : ScriptableObject
    {
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public BuffDef passiveBuffDef;
    }

    public class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex = BuffIndex.None;
        public bool canStack;
        public bool isDebuff;
        /// <summary>
        /// In this stub, isElite is a plain field set by hand. In the game, a buff counts as elite
        /// when it has an elite definition.
        /// </summary>
        public bool isElite;
    }

    public class SkinDef : ScriptableObject
    {
        public struct MinionSkinReplacement
        {
            public GameObject minionBodyPrefab;
            public SkinDef minionSkin;
        }

        public MinionSkinReplacement[] minionSkinReplacements = Array.Empty<MinionSkinReplacement>();
    }

    public class UnlockableDef : ScriptableObject
    {
    }

    public class SpawnCard : ScriptableObject
    {
        public GameObject prefab;
    }

    public class SceneDef : ScriptableObject
    {
        public string baseSceneName { get; internal set; }
    }

    public static class ViewablesCatalog
    {
        public class Node
        {
            public readonly string name;
            public readonly bool isFolder;

            public Node(string name, bool isFolder)
            {
                this.name = name;
                this.isFolder = isFolder;
            }
        }
    }

    /// <summary>Master prefabs by index and by name.</summary>
    public static class MasterCatalog
    {
        public struct MasterIndex : IEquatable<MasterIndex>
        {
            public static readonly MasterIndex none = new MasterIndex(-1);
            private readonly int value;

            public MasterIndex(int value)
            {
                this.value = value;
            }

            public static implicit operator int(MasterIndex masterIndex) => masterIndex.value;
            public static implicit operator MasterIndex(int value) => new MasterIndex(value);
            public static bool operator ==(MasterIndex a, MasterIndex b) => a.value == b.value;
            public static bool operator !=(MasterIndex a, MasterIndex b) => a.value != b.value;
            public bool Equals(MasterIndex other) => value == other.value;
            public override bool Equals(object obj) => obj is MasterIndex other && Equals(other);
            public override int GetHashCode() => value;
            public override string ToString() => value.ToString();
        }

        private static readonly List<GameObject> masterPrefabs = new List<GameObject>();

        public static MasterIndex FindMasterIndex(string masterName)
        {
            string wanted = CatalogNames.Strip(masterName);
            for (int i = 0; i < masterPrefabs.Count; i++)
            {
                if (string.Equals(masterPrefabs[i].name, wanted, StringComparison.Ordinal)) return new MasterIndex(i);
            }
            return MasterIndex.none;
        }

        public static GameObject GetMasterPrefab(MasterIndex masterIndex)
        {
            int i = masterIndex;
            return i >= 0 && i < masterPrefabs.Count ? masterPrefabs[i] : null;
        }

        internal static MasterIndex Register(GameObject masterPrefab)
        {
            MasterIndex existing = FindMasterIndex(masterPrefab.name);
            if (existing != MasterIndex.none) return existing;
            masterPrefabs.Add(masterPrefab);
            var index = new MasterIndex(masterPrefabs.Count - 1);
            CharacterMaster master = masterPrefab.GetComponent<CharacterMaster>();
            if (master != null) master.masterIndex = index;
            return index;
        }
    }

    /// <summary>Body prefabs by index and by name.</summary>
    public static class BodyCatalog
    {
        private static readonly List<GameObject> bodyPrefabs = new List<GameObject>();

        public static GameObject FindBodyPrefab(string bodyName) => GetBodyPrefab(FindBodyIndex(bodyName));

        public static BodyIndex FindBodyIndex(string bodyName)
        {
            string wanted = CatalogNames.Strip(bodyName);
            for (int i = 0; i < bodyPrefabs.Count; i++)
            {
                if (string.Equals(bodyPrefabs[i].name, wanted, StringComparison.Ordinal)) return (BodyIndex)i;
            }
            return BodyIndex.None;
        }

        public static GameObject GetBodyPrefab(BodyIndex bodyIndex)
        {
            int i = (int)bodyIndex;
            return i >= 0 && i < bodyPrefabs.Count ? bodyPrefabs[i] : null;
        }

        internal static BodyIndex Register(GameObject bodyPrefab)
        {
            BodyIndex existing = FindBodyIndex(bodyPrefab.name);
            if (existing != BodyIndex.None) return existing;
            bodyPrefabs.Add(bodyPrefab);
            var index = (BodyIndex)(bodyPrefabs.Count - 1);
            CharacterBody body = bodyPrefab.GetComponent<CharacterBody>();
            if (body != null) body.bodyIndex = index;
            return index;
        }
    }

    /// <summary>Item definitions by index and by name.</summary>
    public static class ItemCatalog
    {
        private static readonly List<ItemDef> itemDefs = new List<ItemDef>();

        public static int itemCount => itemDefs.Count;

        public static ItemIndex FindItemIndex(string itemName)
        {
            for (int i = 0; i < itemDefs.Count; i++)
            {
                if (string.Equals(itemDefs[i].name, itemName, StringComparison.Ordinal)) return (ItemIndex)i;
            }
            return ItemIndex.None;
        }

        public static ItemDef GetItemDef(ItemIndex itemIndex)
        {
            int i = (int)itemIndex;
            return i >= 0 && i < itemDefs.Count ? itemDefs[i] : null;
        }

        internal static ItemIndex Register(ItemDef itemDef)
        {
            ItemIndex existing = FindItemIndex(itemDef.name);
            if (existing != ItemIndex.None) return existing;
            itemDefs.Add(itemDef);
            itemDef.itemIndex = (ItemIndex)(itemDefs.Count - 1);
            return itemDef.itemIndex;
        }
    }

    /// <summary>Equipment definitions by index and by name.</summary>
    public static class EquipmentCatalog
    {
        private static readonly List<EquipmentDef> equipmentDefs = new List<EquipmentDef>();

        public static EquipmentIndex FindEquipmentIndex(string equipmentName)
        {
            for (int i = 0; i < equipmentDefs.Count; i++)
            {
                if (string.Equals(equipmentDefs[i].name, equipmentName, StringComparison.Ordinal)) return (EquipmentIndex)i;
            }
            return EquipmentIndex.None;
        }

        internal static EquipmentIndex Register(EquipmentDef equipmentDef)
        {
            EquipmentIndex existing = FindEquipmentIndex(equipmentDef.name);
            if (existing != EquipmentIndex.None) return existing;
            equipmentDefs.Add(equipmentDef);
            equipmentDef.equipmentIndex = (EquipmentIndex)(equipmentDefs.Count - 1);
            return equipmentDef.equipmentIndex;
        }
    }

    /// <summary>Buff definitions by index and by name.</summary>
    public static class BuffCatalog
    {
        private static readonly List<BuffDef> buffDefs = new List<BuffDef>();

        public static int buffCount => buffDefs.Count;

        public static BuffIndex FindBuffIndex(string buffName)
        {
            for (int i = 0; i < buffDefs.Count; i++)
            {
                if (string.Equals(buffDefs[i].name, buffName, StringComparison.Ordinal)) return (BuffIndex)i;
            }
            return BuffIndex.None;
        }

        public static BuffDef GetBuffDef(BuffIndex buffIndex)
        {
            int i = (int)buffIndex;
            return i >= 0 && i < buffDefs.Count ? buffDefs[i] : null;
        }

        internal static BuffIndex Register(BuffDef buffDef)
        {
            BuffIndex existing = FindBuffIndex(buffDef.name);
            if (existing != BuffIndex.None) return existing;
            buffDefs.Add(buffDef);
            buffDef.buffIndex = (BuffIndex)(buffDefs.Count - 1);
            return buffDef.buffIndex;
        }
    }

    /// <summary>Skins of a body, read from the ModelSkinController on the body prefab's model.</summary>
    public static class SkinCatalog
    {
        public static SkinDef GetBodySkinDef(BodyIndex bodyIndex, int skinIndex)
        {
            GameObject bodyPrefab = BodyCatalog.GetBodyPrefab(bodyIndex);
            if (bodyPrefab == null) return null;
            ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
            ModelSkinController skinController = modelLocator != null && modelLocator.modelTransform != null
                ? modelLocator.modelTransform.GetComponent<ModelSkinController>()
                : bodyPrefab.GetComponentInChildren<ModelSkinController>(true);
            if (skinController == null || skinController.skins == null) return null;
            return skinIndex >= 0 && skinIndex < skinController.skins.Length ? skinController.skins[skinIndex] : null;
        }
    }

    /// <summary>Scene definitions by name, and the scene of the current stage.</summary>
    public static class SceneCatalog
    {
        private static readonly List<SceneDef> sceneDefs = new List<SceneDef>();
        private static SceneDef currentSceneDef;

        public static SceneDef GetSceneDefForCurrentScene() => currentSceneDef;

        public static SceneDef FindSceneDef(string sceneName)
        {
            foreach (SceneDef def in sceneDefs)
            {
                if (string.Equals(def.baseSceneName, sceneName, StringComparison.OrdinalIgnoreCase)) return def;
            }
            return null;
        }

        internal static SceneDef Register(string sceneName)
        {
            SceneDef existing = FindSceneDef(sceneName);
            if (existing != null) return existing;
            SceneDef def = ScriptableObject.CreateInstance<SceneDef>();
            def.name = sceneName;
            def.baseSceneName = sceneName;
            sceneDefs.Add(def);
            return def;
        }

        internal static void SetCurrentScene(SceneDef sceneDef)
        {
            currentSceneDef = sceneDef;
        }
    }

    /// <summary>Assets by their legacy resource path, filled by the content set-up.</summary>
    public static class LegacyResourcesAPI
    {
        private static readonly Dictionary<string, UnityEngine.Object> assetsByPath = new Dictionary<string, UnityEngine.Object>(StringComparer.Ordinal);

        public static T Load<T>(string path) where T : UnityEngine.Object
        {
            if (path == null) return null;
            return assetsByPath.TryGetValue(path, out UnityEngine.Object asset) ? asset as T : null;
        }

        internal static void Register(string path, UnityEngine.Object asset)
        {
            assetsByPath[path] = asset;
        }
    }

    /// <summary>Content statics of the base game, filled by the content set-up.</summary>
    public static class RoR2Content
    {
        public static class Items
        {
            public static ItemDef BoostHp;
            public static ItemDef BoostDamage;
            public static ItemDef BoostAttackSpeed;
            public static ItemDef AdaptiveArmor;
        }

        public static class Equipment
        {
            public static EquipmentDef AffixRed;
            public static EquipmentDef AffixWhite;
            public static EquipmentDef AffixBlue;
            public static EquipmentDef AffixHaunted;
        }

        public static class Buffs
        {
            public static BuffDef HiddenInvincibility;
        }
    }

    /// <summary>Content statics of the first expansion, filled by the content set-up.</summary>
    public static class DLC1Content
    {
        public static class Items
        {
            public static ItemDef GummyCloneIdentifier;
        }
    }

    internal static class CatalogNames
    {
        /// <summary>Instances are named "X(Clone)"; catalogs know them as "X".</summary>
        internal static string Strip(string name)
        {
            if (name == null) return "";
            return name.EndsWith("(Clone)", StringComparison.Ordinal) ? name.Substring(0, name.Length - 7) : name;
        }
    }
}
