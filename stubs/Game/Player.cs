// Stand-in for the game's player object (the scout's inventory). It sits in namespace Peak so that a plain
// `Player` in the project keeps meaning Photon.Realtime.Player.
using UnityEngine;
using Zorro.Core;

namespace Peak
{
    public class Player : MonoBehaviour
    {
        public const byte BackpackSlotId = 3;

        public ItemSlot[] itemSlots = { new ItemSlot(0), new ItemSlot(1), new ItemSlot(2) };
        public BackpackSlot backpackSlot = new BackpackSlot(BackpackSlotId);

        public ItemSlot GetItemSlot(byte id) => id == BackpackSlotId ? backpackSlot : id < itemSlots.Length ? itemSlots[id] : null;

        /// <summary>Puts the item in the first free hand slot (a jetpack goes on the back).</summary>
        public bool AddItem(ushort itemID, ItemInstanceData instanceData, out ItemSlot slot)
        {
            slot = null;
            if (ItemDatabase.Instance == null || !ItemDatabase.Instance.itemLookup.TryGetValue(itemID, out var prefab) || prefab == null)
            {
                return false;
            }
            if (prefab.GetComponentInChildren<JetpackItem>(true) != null)
            {
                if (!backpackSlot.IsEmpty())
                {
                    return false;
                }
                backpackSlot.SetItem(prefab, instanceData);
                prefab.GetComponentInChildren<JetpackItem>(true).FillTank(instanceData);
                slot = backpackSlot;
                var character = GetComponent<Character>();
                if (character != null)
                {
                    character.refs.movement.hasJetpack = true;
                }
                return true;
            }
            foreach (var s in itemSlots)
            {
                if (s.IsEmpty())
                {
                    s.SetItem(prefab, instanceData);
                    slot = s;
                    return true;
                }
            }
            return false;
        }

        public void EmptySlot(Optionable<byte> slot, bool fromRPC)
        {
            if (!slot.IsSome)
            {
                return;
            }
            var s = GetItemSlot(slot.Value);
            s?.EmptyOut();
            if (s == backpackSlot)
            {
                var character = GetComponent<Character>();
                if (character != null)
                {
                    character.refs.movement.hasJetpack = false;
                }
            }
        }
    }
}
