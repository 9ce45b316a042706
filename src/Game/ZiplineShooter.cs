/*
 * The zipline shooter's own behaviour on the copied chain launcher. Each frame, for a local living
 * holder, it charges the item with its shots on first hold, aims from the camera through
 * Zipline.Aim, makes the item usable only when that aim is good and keeps the reason in LastWhy.
 * A finished primary cast aims again and, if good, fires the cable. The shot is spent by the
 * launcher's own use counter, which runs on the same cast and sets the fuel bar to the shots left;
 * the last shot uses the item up, and the loaded chain hides once no shot is left.
 */
using UnityEngine;

namespace LostCity.Game
{
    public sealed class ZiplineShooter : ItemComponent
    {
        /// <summary>The launcher's loaded-chain part, shown while shots are left.</summary>
        public GameObject loaded;
        public string LastWhy = "";

        public override void Awake()
        {
            base.Awake();
            var reduce = GetComponent<Action_ReduceUses>();
            if (reduce != null) reduce.consumeOnFullyUsed = true;
            item.UIData.hideFuel = false;
            item.OnPrimaryFinishedCast += Shoot;
        }

        private void OnDestroy()
        {
            if (item != null) item.OnPrimaryFinishedCast -= Shoot;
        }

        private void Update()
        {
            if (loaded != null) loaded.SetActive(UsesLeft() != 0);
            var holder = item.holderCharacter;
            if (holder == null || !holder.IsLocal || MainCamera.instance == null || holder.data.dead || holder.data.passedOut) return;
            EnsureUses();
            var camera = MainCamera.instance.transform;
            bool ok;
            if (UsesLeft() == 0)
            {
                ok = false;
                LastWhy = "empty";
            }
            else
            {
                ok = Zipline.Aim(holder, camera.position, camera.forward, out Zipline.Shot shot);
                LastWhy = shot.Why;
            }
            item.overrideUsability = Zorro.Core.Optionable<bool>.Some(ok);
        }

        /// <summary>Shots left; -1 if this copy has never been charged.</summary>
        public int UsesLeft()
        {
            if (item == null || item.data == null || !item.data.TryGetDataEntry(DataEntryKey.ItemUses, out OptionableIntItemData op))
                return -1;
            return op.HasData ? op.Value : -1;
        }

        private void EnsureUses()
        {
            if (item.data == null) return;
            if (item.data.TryGetDataEntry(DataEntryKey.ItemUses, out OptionableIntItemData op) && op.HasData) return;
            op = item.GetData<OptionableIntItemData>(DataEntryKey.ItemUses);
            op.HasData = true;
            op.Value = Zipline.Shots;
            item.SetUseRemainingPercentage(1f);
            ForceSync();
        }

        private void Shoot()
        {
            var holder = item.holderCharacter;
            if (holder == null || !holder.IsLocal || MainCamera.instance == null || UsesLeft() == 0) return;
            var camera = MainCamera.instance.transform;
            if (!Zipline.Aim(holder, camera.position, camera.forward, out Zipline.Shot shot))
            {
                LastWhy = shot.Why;
                return;
            }
            Zipline.Spawn(shot);
        }

        public override void OnInstanceDataSet()
        {
            if (loaded != null) loaded.SetActive(UsesLeft() != 0);
        }
    }
}
