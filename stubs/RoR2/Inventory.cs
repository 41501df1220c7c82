// Stand-in for the game (RoR2): the inventory on a master (item stacks, acquisition order, equipment). Written from the plug-ins' calls; not the game's code.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// Item stacks, the order items were first acquired, and the current equipment. Every change goes through
    /// HandleInventoryChanged, which raises onInventoryChanged and marks the master's body stats dirty.
    /// </summary>
    public class Inventory : MonoBehaviour
    {
        /// <summary>Contents kept per instance (Instantiate shares plain collections, so each inventory makes its own).</summary>
        private sealed class Contents
        {
            public readonly Inventory owner;
            public int[] itemStacks = new int[0];
            public readonly List<ItemIndex> itemAcquisitionOrder = new List<ItemIndex>();
            public EquipmentIndex currentEquipmentIndex = EquipmentIndex.None;

            public Contents(Inventory owner)
            {
                this.owner = owner;
            }
        }

        private Contents contents;

        public event Action onInventoryChanged;

        private Contents Data
        {
            get
            {
                if (contents == null || !ReferenceEquals(contents.owner, this)) contents = new Contents(this);
                return contents;
            }
        }

        public List<ItemIndex> itemAcquisitionOrder => Data.itemAcquisitionOrder;
        public EquipmentIndex currentEquipmentIndex => Data.currentEquipmentIndex;

        public int GetItemCount(ItemIndex itemIndex)
        {
            int i = (int)itemIndex;
            int[] stacks = Data.itemStacks;
            return i >= 0 && i < stacks.Length ? stacks[i] : 0;
        }

        public int GetItemCount(ItemDef itemDef) => itemDef != null ? GetItemCount(itemDef.itemIndex) : 0;

        /// <summary>
        /// No server check is made in this stub, unlike the game, whose GiveItem acts only while
        /// NetworkServer.active and logs a warning otherwise.
        /// </summary>
        public void GiveItem(ItemIndex itemIndex, int count = 1)
        {
            int i = (int)itemIndex;
            if (count <= 0 || i < 0 || i >= ItemCatalog.itemCount) return;
            Contents data = Data;
            if (data.itemStacks.Length <= i) Array.Resize(ref data.itemStacks, ItemCatalog.itemCount);
            if (data.itemStacks[i] == 0) data.itemAcquisitionOrder.Add(itemIndex);
            data.itemStacks[i] += count;
            HandleInventoryChanged();
        }

        public void GiveItem(ItemDef itemDef, int count = 1)
        {
            if (itemDef != null) GiveItem(itemDef.itemIndex, count);
        }

        public void RemoveItem(ItemIndex itemIndex, int count = 1)
        {
            int i = (int)itemIndex;
            Contents data = Data;
            if (count <= 0 || i < 0 || i >= data.itemStacks.Length || data.itemStacks[i] <= 0) return;
            data.itemStacks[i] = Math.Max(0, data.itemStacks[i] - count);
            if (data.itemStacks[i] == 0) data.itemAcquisitionOrder.Remove(itemIndex);
            HandleInventoryChanged();
        }

        /// <summary>Replaces every item stack (and the acquisition order) with the other inventory's.</summary>
        public void CopyItemsFrom(Inventory other)
        {
            if (other == null) return;
            Contents data = Data;
            Contents source = other.Data;
            data.itemStacks = (int[])source.itemStacks.Clone();
            data.itemAcquisitionOrder.Clear();
            data.itemAcquisitionOrder.AddRange(source.itemAcquisitionOrder);
            HandleInventoryChanged();
        }

        public void CopyEquipmentFrom(Inventory other)
        {
            if (other == null) return;
            Data.currentEquipmentIndex = other.Data.currentEquipmentIndex;
            HandleInventoryChanged();
        }

        public void SetEquipmentIndex(EquipmentIndex newEquipmentIndex)
        {
            Data.currentEquipmentIndex = newEquipmentIndex;
            HandleInventoryChanged();
        }

        private void HandleInventoryChanged()
        {
            global::On.RoR2.Inventory.CallHandleInventoryChanged(self => self.HandleInventoryChangedBody(), this);
        }

        private void HandleInventoryChangedBody()
        {
            onInventoryChanged?.Invoke();
            CharacterMaster master = GetComponent<CharacterMaster>();
            CharacterBody body = master != null ? master.GetBody() : null;
            if (body != null) body.MarkAllStatsDirty();
        }
    }
}
