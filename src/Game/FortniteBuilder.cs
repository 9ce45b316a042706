/*
 * Drives a hand-held builder with a charge of uses. Each frame, for a local, living, conscious
 * holder, it charges the item on first hold, plans a floor or ramp from the camera, marks the item
 * usable only when the plan is Ok, and shows a ghost of it. A finished primary cast plans again
 * and, if Ok, spawns the piece and spends a use, while the secondary flips between floor and ramp.
 * Last is shared between the frame loop and Build.
 */
using UnityEngine;

namespace LostCity.Game
{
    /// Builder item. The primary cast builds a floor or a ramp where the camera points, the
    /// secondary switches between them, and a ghost shows where it would go.
    public sealed class FortniteBuilder : ItemComponent
    {
        internal bool Ramp;
        private Action_ReduceUses _reduce;
        private GameObject _ghost;
        private Transform _ghostDeck;
        private MeshFilter _ghostMesh;
        private MeshRenderer _ghostRenderer;
        internal FortniteMilk.Placement Last;   // the last planned placement

        public override void Awake()
        {
            base.Awake();
            _reduce = GetComponent<Action_ReduceUses>();
            item.OnPrimaryFinishedCast += Build;
            item.OnSecondaryStarted += Switch;
        }
        private void OnDestroy()
        {
            if (item != null) { item.OnPrimaryFinishedCast -= Build; item.OnSecondaryStarted -= Switch; }
            HideGhost(true);
        }
        public override void OnDisable() { base.OnDisable(); HideGhost(true); }

        private void Update()
        {
            var holder = item.holderCharacter;
            if (holder == null) { HideGhost(false); return; }
            if (!holder.IsLocal || MainCamera.instance == null || holder.data.dead || holder.data.passedOut) { HideGhost(false); return; }
            EnsureUses();
            var camera = MainCamera.instance.transform;
            // With no uses left the placement carries only the reason "empty"; its Ok decides
            // usability on the next line.
            Last = UsesLeft() == 0 ? new FortniteMilk.Placement { Why = "empty" }
                 : FortniteMilk.Plan(holder, Ramp, camera.position, camera.forward);
            item.overrideUsability = Zorro.Core.Optionable<bool>.Some(Last.Ok);
            ShowGhost(Last);
        }

        /// -1 if this copy has never been charged; 0 means empty.
        internal int UsesLeft()
        {
            // No data, no ItemUses entry, or an entry without data all read as -1, meaning never
            // charged.
            if (item == null || item.data == null || !item.data.TryGetDataEntry(DataEntryKey.ItemUses, out OptionableIntItemData op))
                return -1;
            return op.HasData ? op.Value : -1;
        }
        private void EnsureUses()
        {
            if (item.data == null) return;
            // Charges only once: an entry that already has data, even 0, is left alone, so an
            // emptied builder is not refilled.
            if (item.data.TryGetDataEntry(DataEntryKey.ItemUses, out OptionableIntItemData op) && op.HasData) return;
            op = item.GetData<OptionableIntItemData>(DataEntryKey.ItemUses);
            // A fresh builder starts with 5 uses and a full use bar, then is synced.
            op.HasData = true; op.Value = 5;
            item.SetUseRemainingPercentage(1f);
            ForceSync();
        }

        private void Build()
        {
            var holder = item.holderCharacter;
            if (holder == null || !holder.IsLocal || MainCamera.instance == null) return;
            if (UsesLeft() == 0) return;   // an empty builder does nothing; the prompt already said "empty"
            var camera = MainCamera.instance.transform;
            // Plans again from the camera at the moment the cast finishes, instead of reusing the
            // frame's Last.
            var p = FortniteMilk.Plan(holder, Ramp, camera.position, camera.forward);
            Last = p;
            if (!p.Ok) return;
            FortniteMilk.Spawn(p);
            // A use is spent only after a successful spawn; without Action_ReduceUses nothing is
            // spent.
            _reduce?.RunAction();
        }

        private void Switch()
        {
            var holder = item.holderCharacter;
            if (holder == null || !holder.IsLocal) return;   // only the local holder switches
            Ramp = !Ramp;
            item.UIData.mainInteractPrompt = Ramp ? "LOSTCITY BUILD RAMP" : "LOSTCITY BUILD FLOOR";
            item.UIData.secondaryInteractPrompt = Ramp ? "LOSTCITY SWITCH TO FLOOR" : "LOSTCITY SWITCH TO RAMP";
            if (GUIManager.instance != null) GUIManager.instance.UpdateItemPrompts();   // refresh the shown prompts
        }

        private void ShowGhost(in FortniteMilk.Placement p)
        {
            // Without a found spot the ghost hides; otherwise it reuses one object built the first
            // time it is needed.
            if (!p.Found) { HideGhost(false); return; }
            if (_ghost == null)
            {
                _ghost = new GameObject("LostCity_BuildGhost"); _ghostDeck = new GameObject("Deck").transform;
                _ghostDeck.SetParent(_ghost.transform, false);
                _ghostMesh = _ghostDeck.gameObject.AddComponent<MeshFilter>(); _ghostRenderer = _ghostDeck.gameObject.AddComponent<MeshRenderer>();
                _ghostRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; _ghostRenderer.receiveShadows = false;
            }
            _ghost.SetActive(true);
            _ghost.transform.position = p.Origin;
            // The root sits at the origin, while the child deck carries the rotation and the floor
            // or ramp mesh.
            _ghostDeck.rotation = FortniteMilk.DeckRotation(p.Forward, p.Rise);
            _ghostMesh.sharedMesh = FortniteMilk.MeshFor(p.Rise);
            var m = FortniteMilk.Ghost(p.Ok);
            // Fills both material slots with the same material, reassigning only when the count or
            // first slot differs, so no array is built every frame.
            if (m != null && (_ghostRenderer.sharedMaterials.Length != 2 || _ghostRenderer.sharedMaterials[0] != m))
                _ghostRenderer.sharedMaterials = new[] { m, m };
        }
        private void HideGhost(bool destroy)
        {
            if (_ghost == null) return;
            // Destroys on teardown or disable; otherwise it only deactivates, so the ghost is
            // reused.
            if (destroy) { Object.Destroy(_ghost); _ghost = null; }
            else _ghost.SetActive(false);
        }

        public override void OnInstanceDataSet() { }
    }
}
