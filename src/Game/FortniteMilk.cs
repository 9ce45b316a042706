/*
 * Clones the game's fortified milk at runtime into a five-use item that places plank floors and
 * ramps, then registers it in the item database and Photon's prefab cache. EnsureRegistered must
 * run before anything spawns the item: it calls Build once to fill ItemPrefab and PiecePrefab
 * under a hidden holder, then rewrites the database and cache entries on every call. Plan picks an
 * origin and facing from the free edges of nearby built pieces or from the ground, Clear tests the
 * deck's volume, and Spawn instantiates the piece over the network with its rise as data. Meshes,
 * materials, preview materials and the sound are created on first use and cached in static fields,
 * and MaybeAdd puts the item into suitcase loot by chance.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using LostCity.Core;
using LostCity.Gen;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace LostCity.Game
{
    /// <summary>The Fortnite milk: the fortified milk that builds. It keeps the milk's mesh and its food
    /// behaviour, has five uses, is always cold, and in place of drinking it sets down floors and ramps
    /// of planks, tiled to the city's grid. Built by copying the fortified milk inside the plugin.</summary>
    public static class FortniteMilk
    {
        /// <summary>
        /// The item takes this ID in the database; EnsureRegistered turns the item off if a
        /// different item already holds it.
        /// </summary>
        public const ushort ItemId = 52761;
        /// <summary>
        /// The copied prefab's name; under 0_Items/ it is also the item's key in Photon's resource
        /// cache, and IsName accepts it verbatim.
        /// </summary>
        public const string ItemName = "LostCityFortniteMilk";
        /// <summary>
        /// The cache key that Spawn passes to PhotonNetwork.Instantiate, so it must match the entry
        /// EnsureRegistered writes.
        /// </summary>
        public const string PieceName = "LostCityBuildPiece";
        /// <summary>
        /// Becomes the item's totalUses, next to an Action_ReduceUses with consumeOnFullyUsed
        /// turned on.
        /// </summary>
        public const int Uses = 5;

        /// <summary>One floor tile: six metres.</summary>
        public const float Tile = 6f;

        /// <summary>How much a ramp climbs over one tile.</summary>
        public const float Rise = 4.5f;
        /// <summary>
        /// Deck thickness in metres; the kerbs, the end stops, the beam width and the clearance
        /// strip's offset are all sized from it.
        /// </summary>
        public const float Thickness = 0.3f;
        /// <summary>
        /// Translation keys, each mapped in Texts to six languages; Build sets FloorKey and
        /// ToRampKey as the starting prompts.
        /// </summary>
        internal const string NameKey = "NAME_FORTNITE MILK";
        internal const string FloorKey = "LOSTCITY BUILD FLOOR";
        internal const string RampKey = "LOSTCITY BUILD RAMP";
        internal const string ToRampKey = "LOSTCITY SWITCH TO RAMP";
        internal const string ToFloorKey = "LOSTCITY SWITCH TO FLOOR";

        internal static Item ItemPrefab;          // the Item on the holder above, copied at runtime
        internal static GameObject PiecePrefab;    // the spawnable prefab in Photon's cache
        /// <summary>
        /// The parent of both prefabs, inactive and kept across scene loads, so neither copy runs
        /// Awake and both outlive scene changes.
        /// </summary>
        private static GameObject _holder;
        /// <summary>
        /// _failed switches the item off for the session after any build or registration failure;
        /// _reported keeps the one-time log messages from repeating on later calls.
        /// </summary>
        private static bool _failed, _reported;
        internal static bool DevForceChest;        // every suitcase roll gets a Fortnite milk
        private static Material[] _wood;           // [0] planking, [1] the frame under it
        private static Material _ghostOk, _ghostBad;
        /// <summary>
        /// Created once by MeshFor and shared by every piece: one floor mesh, and one ramp mesh,
        /// since every ramp uses the same Rise.
        /// </summary>
        private static Mesh _floorMesh, _rampMesh;
        private static SFX_Instance _buildSound;
        /// <summary>
        /// Set after the first search, so a missing sound is not searched for again on every build.
        /// </summary>
        private static bool _soundSearched;
        /// <summary>
        /// Submesh slots passed to MeshBuilder.Box, in the same order as Wood's array: planks
        /// first, frame second.
        /// </summary>
        internal const int Planks = 0, Frame = 1;

        /// <summary>
        /// False before Build has succeeded, and false for the rest of the session once _failed is
        /// set.
        /// </summary>
        public static bool Ready => !_failed && ItemPrefab != null;

        // ---- registration ---------------------------------------------------------------------

        /// <summary>Builds the item the first time and, on every call, makes sure the prefab is
        /// findable by Photon and the name is translated.</summary>
        public static void EnsureRegistered()
        {
            // A failure is final: nothing retries the build or the registration.
            if (_failed) return;
            try
            {
                // Build runs only while ItemPrefab is unset; later calls skip it and only refresh
                // the database entry, the cache entries and the texts.
                if (ItemPrefab == null && !Build()) { _failed = true; return; }

                ItemDatabase db = SingletonAsset<ItemDatabase>.Instance;
                if (db == null) return;       // null while the database is still loading
                // On repeat calls the entry is expected to be this very prefab; only a different
                // item under the same ID counts as a clash.
                if (db.itemLookup.TryGetValue(ItemId, out Item current) && current != null && current != ItemPrefab)
                {
                    Plugin.Log.LogError($"Fortnite milk: item ID {ItemId} is already taken by '{current.name}' (another mod?); the Fortnite milk is off.");
                    _failed = true;
                    return;
                }
                // Overwritten on every call rather than added once, so the entry is present
                // whenever this runs.
                db.itemLookup[ItemId] = ItemPrefab;

                // The engine spawns items by resource path out of Photon's prefab cache: without these
                // entries the item and the pieces cannot be spawned.
                if (PhotonNetwork.PrefabPool is DefaultPool pool)
                {
                    // The item is stored under its path in the 0_Items folder and the piece under
                    // its bare name, which is the key Spawn uses.
                    pool.ResourceCache[$"0_Items/{ItemName}"] = ItemPrefab.gameObject;
                    pool.ResourceCache[PieceName] = PiecePrefab;
                }
                else if (!_reported)
                    Plugin.Log.LogWarning($"Fortnite milk: Photon's prefab pool is {PhotonNetwork.PrefabPool?.GetType().Name} (another mod?); the item cannot be spawned.");

                // The texts are added on every call, not only on the first.
                Zipline.AddTexts(Texts);
                if (!_reported)
                    Plugin.Log.LogInfo($"Fortnite milk registered: item '{ItemName}' ID {ItemId}, {Uses} pieces, piece '{PieceName}'.");
                // Set after the first complete pass, so the info line prints once; the pool
                // warning also stops once this is set.
                _reported = true;
            }
            catch (Exception e) { _failed = true; Plugin.Log.LogError("Fortnite milk: registration failed: " + e); }
        }

        /// <summary>
        /// Returns the item named FortifiedMilk if the 0_Items resources hold one. Otherwise it
        /// returns the first item whose name contains Milk in any case, or null if none does. For
        /// example, with no FortifiedMilk but items A_MilkShake then B_Milk, A_MilkShake is
        /// returned.
        /// </summary>
        internal static Item FindMilk()
        {
            // Only the first fallback match is kept, because later matches fail the null check.
            Item second = null;
            foreach (Item i in Resources.LoadAll<Item>("0_Items"))
            {
                if (i.name == "FortifiedMilk") return i;
                if (second == null && i.name.IndexOf("Milk", StringComparison.OrdinalIgnoreCase) >= 0) second = i;
            }
            return second;
        }

        // ---- the item, copied from the milk ----------------------------------------------------

        private static bool Build()
        {
            // With no milk to copy, nothing is created and EnsureRegistered switches the item off.
            Item milk = FindMilk();
            if (milk == null) { Plugin.Log.LogError("Fortnite milk: no fortified milk to copy; the Fortnite milk is off."); return false; }

            // Only one holder is made per session, because Build runs only while ItemPrefab is
            // null.
            _holder = new GameObject("LostCity_FortniteMilkPrefabs");
            _holder.SetActive(false);                 // an inactive prefab that no one Awakens
            // Kept across scene loads, so the prefabs that Photon's cache and the item database
            // point at stay alive.
            UnityEngine.Object.DontDestroyOnLoad(_holder);

            // The copy is made inside the inactive holder, so its components are not awakened
            // while they are stripped and replaced.
            GameObject holder = UnityEngine.Object.Instantiate(milk.gameObject, _holder.transform, worldPositionStays: false);
            holder.name = ItemName;

            // Names of the removed components, used only in the log line at the end.
            var stripped = new List<string>();
            // The milk's actions, its use feedback and its loot data go.
            foreach (ItemActionBase a in holder.GetComponents<ItemActionBase>())
            {
                stripped.Add(a.GetType().Name);
                // DestroyImmediate rather than Destroy, so the components are already gone when
                // the new action is added and the item is registered.
                UnityEngine.Object.DestroyImmediate(a);
            }
            // Each of these two types is removed only if present; a missing one is skipped and not
            // logged.
            foreach (Type t in new Type[] { typeof(ItemUseFeedback), typeof(LootData) })
            {
                Component c = holder.GetComponent(t);
                if (c == null) continue;
                stripped.Add(t.Name);
                UnityEngine.Object.DestroyImmediate(c);
            }

            // Always cold: it cannot be cooked.
            if (holder.GetComponent<ItemCooking>() is ItemCooking cooking)
                cooking.disableCooking = true;

            // The only action added in place of the stripped ones; consumeOnFullyUsed is turned
            // on, and the builder component is added next to it.
            Action_ReduceUses use = holder.AddComponent<Action_ReduceUses>();
            use.consumeOnFullyUsed = true;
            holder.AddComponent<FortniteBuilder>();

            Item item = holder.GetComponent<Item>();
            // Must equal ItemId so that the database entry and the item agree.
            item.itemID = ItemId;
            item.totalUses = Uses;
            item.usingTimePrimary = 0f;       // hold to place, not to drink
            item.showUseProgress = false;
            item.canUseOnFriend = false;
            item.mustUseOnFriend = false;
            // Clears every tag the milk carried.
            item.itemTags = Item.ItemTags.None;
            // Floor and ramp are alternative modes, so the second interact switches between them and
            // primary places the chosen one.
            item.UIData.itemName = "FORTNITE MILK";
            // Starts in floor mode; these prompts are keys that are resolved through Texts.
            item.UIData.mainInteractPrompt = FloorKey;
            item.UIData.hasSecondInteract = true;
            item.UIData.secondaryInteractPrompt = ToRampKey;
            item.UIData.hideSecondInteract = false;
            item.UIData.hideFuel = false;
            item.UIData.hasAltIcon = false;
            item.UIData.hasColorBlindIcon = false;
            // Falls back to the milk's own icon when the icon helper returns null.
            item.UIData.icon = FortniteMilkLook.Icon(milk.UIData.icon) ?? milk.UIData.icon;

            // Every material with a base texture gets a copy with the Fortnite label in its place.
            int relabelled = 0;
            // true includes inactive children, and every child is inactive here because the holder
            // is.
            foreach (Renderer r in holder.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers and the renderer named Hand keep their original materials.
                if (r is ParticleSystemRenderer || r.name == "Hand") continue;
                Material[] materials = r.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    Material m = materials[i];
                    // Only materials with a non-null _BaseTexture are candidates; a null result
                    // from Label also leaves the material unchanged.
                    if (m == null || !m.HasProperty("_BaseTexture") || m.GetTexture("_BaseTexture") == null) continue;
                    Texture2D label = FortniteMilkLook.Label(m.GetTexture("_BaseTexture"));
                    if (label == null) continue;
                    // A copy is made, so the milk's shared material, and with it the milk item
                    // itself, keeps the original texture.
                    var copy = new Material(m) { name = "LostCity_FortniteMilk" };
                    copy.SetTexture("_BaseTexture", label);
                    materials[i] = copy;
                    relabelled++;
                }
                // Assigned back as a whole, because sharedMaterials returns a copy of the array
                // and writing into that copy alone changes nothing.
                r.sharedMaterials = materials;
            }

            // Set only once the item is fully set up, because Ready and EnsureRegistered test it.
            ItemPrefab = item;

            // The piece Photon instantiates for everyone: the same holder, its own identity and mesh.
            var piece = new GameObject(PieceName);
            // Parented under the inactive holder, so the prefab itself stays inactive.
            piece.transform.SetParent(_holder.transform, worldPositionStays: false);
            // Nothing is synchronised after spawning, and ownership stays with the placer.
            var view = piece.AddComponent<PhotonView>();
            view.Synchronization = ViewSynchronization.Off;
            view.OwnershipTransfer = OwnershipOption.Fixed;
            // An empty observed list, so the view has no component to serialise.
            view.ObservedComponents = new List<Component>();
            piece.AddComponent<BuildPiece>();
            PiecePrefab = piece;

            // Reports what was stripped and how many materials got a new label.
            Plugin.Log.LogInfo($"Fortnite milk built from '{milk.name}': stripped {string.Join(", ", stripped)}; {relabelled} material(s) repainted.");
            return true;
        }

        // ---- name ------------------------------------------------------------------------------

        /// <summary>Add our texts to the translation tables now.</summary>
        internal static void AddTexts() => Zipline.AddTexts(Texts);

        /// <summary>
        /// Compares with spaces removed and case ignored against the item's display name, so that
        /// name matches with or without spaces and in any case; ItemName must match exactly.
        /// </summary>
        internal static bool IsName(string want) => string.Equals(want.Replace(" ", ""), "FortniteMilk", StringComparison.OrdinalIgnoreCase)
            || want == ItemName;

        // ---- placement -------------------------------------------------------------------------

        /// <summary>Where a floor or ramp can go: a free edge of a built piece near the player, the one
        /// closest to the aim, or else a floor on the ground where the player stands. The ramp rises
        /// one step of <see cref="Rise"/>.</summary>
        internal struct Placement
        {
            /// <summary>
            /// Found means a spot was chosen, and Ok means Clear passed there; Why holds the reason
            /// when either is false, or "ok".
            /// </summary>
            public bool Found, Ok;
            /// <summary>
            /// Origin is the near edge the deck starts from, and Forward is the flat direction it
            /// extends in; Rise is 0 for a floor or Rise for a ramp.
            /// </summary>
            public Vector3 Origin, Forward; public float Rise;
            public string Why;
        }

        /// <summary>
        /// Returns Found false with a reason when the scout is missing, airborne or has no ground
        /// below, or when a ramp has no free edge to start from. Otherwise it scores every free,
        /// forward-facing edge of built pieces within 16 m and takes the one closest to the aim
        /// ray, falling back to a grid-aligned floor at the feet, then runs Clear on the result.
        /// </summary>
        internal static Placement Plan(Character c, bool ramp, Vector3 eye, Vector3 look)
        {
            var p = new Placement();
            if (c == null || c.data == null) { p.Why = "no scout"; return p; }
            // Placed only while standing on the ground.
            if (!c.data.isGrounded) { p.Why = "not standing"; return p; }
            int ground = HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
            // Casts 3.5 m down from 0.2 m above the centre, against terrain only; a miss counts as
            // not standing even when the character is grounded.
            if (!Physics.Raycast(c.Center + Vector3.up * 0.2f, Vector3.down, out RaycastHit spot, 3.5f, ground, QueryTriggerInteraction.Ignore))
            { p.Why = "not standing"; return p; }
            Vector3 lead = spot.point;
            Vector3 f0 = new Vector3(look.x, 0f, look.z);
            // A near-vertical look has almost no flat part, so the character's flat look direction
            // is used in its place.
            if (f0.sqrMagnitude < 1e-4f) f0 = c.data.lookDirection_Flat;
            f0.Normalize();

            float rise = ramp ? Rise : 0f;
            float best = float.MaxValue;
            // A single list reused for every piece and cleared before each Edges call.
            var edges = new List<(Vector3 A, Vector3 F)>(4);
            foreach (var b in BuildPiece.Live)
            {
                // Pieces that are not yet built are never used as anchors.
                if (b == null || !b.Built) continue;
                // A cheap filter on the piece's centre: pieces more than 16 m away are skipped
                // before their edges are listed.
                if ((b.Center - lead).sqrMagnitude > 16f * 16f) continue;
                edges.Clear();
                b.Edges(edges);
                foreach (var e in edges)
                {
                    if (Vector3.Dot(e.F, f0) < 0.45f) continue;          // only the edge abreast of the aim
                    // dy keeps the height difference, and d is flattened so that the reach and
                    // ahead tests are horizontal.
                    Vector3 d = e.A - lead; float dy = d.y; d.y = 0f;
                    if (d.magnitude > 7.5f) continue;                    // and in reach
                    // Lets an edge lie up to 1 m behind the feet, measured along the aim.
                    if (Vector3.Dot(d, f0) < -1f) continue;              // the piece lies ahead, not behind
                    if (dy < -3f || dy > 6f) continue;                   // not too far below or above
                    if (Occupied(e.A, e.F, rise)) continue;              // nothing built there yet
                    // The score is the edge point's distance from the aim ray plus 0.03 per degree
                    // between the edge and the aim. For example, an edge 1 m off the ray that
                    // faces 20 degrees away scores 1.6, and the lowest score wins.
                    float miss = RayDistance(e.A, eye, look) + 0.03f * Vector3.Angle(e.F, f0);
                    if (miss >= best) continue;
                    best = miss; p.Origin = e.A; p.Forward = e.F;
                }
            }

            // best is still MaxValue only when no edge passed every filter.
            if (best < float.MaxValue)
            {
                p.Rise = rise;
            }
            else
            {
                // Nothing of ours: a ramp needs something to climb onto, and a floor goes on the ground
                // under the player, snapped to the grid.
                if (ramp) { p.Why = "nothing to build a ramp on"; return p; }
                // Standing on a built piece with no usable edge gives no ground floor, so pieces
                // only grow from their edges.
                if (spot.collider.GetComponentInParent<BuildPiece>() != null) { p.Why = "build onto an edge of this piece"; return p; }
                p.Forward = Snap(f0);
                // Raised 4 cm above the ground and pulled 0.6 m back toward the player, so the
                // deck starts just behind the feet and runs 6 m ahead.
                p.Origin = lead + Vector3.up * 0.04f - p.Forward * 0.6f; p.Rise = 0f;
            }

            p.Found = true;
            string why;
            // A spot that was found but is blocked comes back with Found true, Ok false and the
            // blocking reason.
            p.Ok = Clear(p.Origin, p.Forward, p.Rise, out why);
            p.Why = why;
            return p;
        }

        /// <summary>The rotation, tilt included; the centre and lengths follow from it.</summary>
        internal static Quaternion DeckRotation(Vector3 forward, float rise) =>
            Quaternion.LookRotation(forward, Vector3.up) * Quaternion.Euler(-Mathf.Atan2(rise, Tile) * Mathf.Rad2Deg, 0f, 0f);

        /// <summary>What one piece's deck spans: from the edge to the far edge.</summary>
        internal static float DeckLength(float rise) => Mathf.Sqrt(Tile * Tile + rise * rise);

        /// <summary>
        /// The deck's midpoint: half a tile along forward and half the rise up, so for a ramp that
        /// is 3 m forward and 2.25 m up from the origin.
        /// </summary>
        internal static Vector3 CenterOf(Vector3 origin, Vector3 forward, float rise) =>
            origin + forward * (Tile / 2f) + Vector3.up * (rise / 2f);

        /// <summary>
        /// A spot counts as taken when a built piece's centre lies within 1.5 m of where this
        /// deck's centre would be, and Plan skips such edges.
        /// </summary>
        private static bool Occupied(Vector3 origin, Vector3 forward, float rise)
        {
            Vector3 centre = CenterOf(origin, forward, rise);
            foreach (var b in BuildPiece.Live)
                if (b != null && b.Built && (b.Center - centre).sqrMagnitude < 1.5f * 1.5f) return true;
            return false;
        }

        /// <summary>What must be clear to set a piece there: no terrain in a strip along the deck, and
        /// no scout anywhere on it.</summary>
        internal static bool Clear(Vector3 origin, Vector3 forward, float rise, out string why)
        {
            // For a ramp, a rise of 4.5 over 6 gives a tilt of about 36.9 degrees and a deck
            // length of 7.5.
            Quaternion rot = DeckRotation(forward, rise);
            float len = DeckLength(rise);
            // The centre of the deck volume in world space: half its length along the tilted deck
            // and half the thickness below the surface.
            Vector3 strip = origin + rot * new Vector3(0f, -Thickness / 2f, len / 2f);
            int terrain = HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
            // A narrow box 2.4 m wide, 0.24 m tall and two fifths of the deck long, around the
            // centre line and resting just above the deck's surface, tests for terrain; the wider
            // box below tests only for scouts.
            if (Physics.CheckBox(origin + rot * new Vector3(0f, Thickness / 2f, len / 2f), new Vector3(1.2f, 0.12f, len / 5f), rot, terrain, QueryTriggerInteraction.Ignore))
            { why = "something in the way"; return false; }
            bool blocked = false;
            // Covers nearly the whole deck, 5 cm in from each edge, on every layer; the results go
            // into the shared Hits buffer, which holds up to 32 colliders per call.
            int n = Physics.OverlapBoxNonAlloc(strip, new Vector3(Tile / 2f - 0.05f, 0.09f, len / 2f - 0.05f), Hits, rot, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
                if (Hits[i] != null && Hits[i].GetComponentInParent<Character>() != null) { blocked = true; break; }
            why = blocked ? "a scout is in the way" : "ok";
            return !blocked;
        }

        /// <summary>
        /// Turns a flat direction into the nearest of the four axes of the city's frame, or of the
        /// world axes when there is no city or frame. For example, a local direction of (0.8, 0,
        /// 0.6) has |x| &gt; |z| and snaps to local +x; on a tie, z wins.
        /// </summary>
        private static Vector3 Snap(Vector3 dir)
        {
            CityState w = CityRuntime.Current;
            Quaternion frame = w != null && w.Frame != null
                ? Quaternion.LookRotation(new Vector3(w.Frame.Forward.x, 0f, w.Frame.Forward.z).normalized, Vector3.up)
                : Quaternion.identity;
            Vector3 local = Quaternion.Inverse(frame) * dir;
            Vector3 axis = Mathf.Abs(local.x) > Mathf.Abs(local.z)
                ? new Vector3(Mathf.Sign(local.x), 0f, 0f) : new Vector3(0f, 0f, Mathf.Sign(local.z));
            return frame * axis;
        }

        /// <summary>
        /// Distance from a point to the ray that starts at eye and runs along look; for a point
        /// behind the eye, along is clamped at 0, so the result is the straight distance to the
        /// eye. With the eye at the origin, look along +z and the point at (1, 0, 5), along is 5
        /// and the result is 1.
        /// </summary>
        private static float RayDistance(Vector3 point, Vector3 eye, Vector3 look)
        {
            Vector3 rel = point - eye;
            float along = Mathf.Max(0f, Vector3.Dot(rel, look.normalized));
            return (rel - look.normalized * along).magnitude;
        }

        /// <summary>The copy everyone instantiates, with the rise the piece is built at.</summary>
        internal static void Spawn(Placement p)
        {
            // The rise is passed as instantiation data, the only value the piece receives, since
            // its view synchronises nothing.
            GameObject deck = PhotonNetwork.Instantiate(PieceName, p.Origin, Quaternion.LookRotation(p.Forward, Vector3.up), 0, new object[] { p.Rise });
            if (deck == null) return;
            // A rise of exactly 0 is logged as a floor, which matches MeshFor's test.
            Plugin.Log.LogInfo($"Fortnite milk: built a {(p.Rise == 0 ? "floor" : "ramp")} at {p.Origin}, facing {p.Forward}.");
        }

        // ---- the pieces ------------------------------------------------------------------------

        /// <summary>The floor and the ramp decks: one mesh each, one material for the planking and one for
        /// the frame, shared by every piece.</summary>
        internal static Mesh MeshFor(float rise)
        {
            // Only an exact zero picks the floor; any other rise gets the single ramp mesh, which
            // is built for Rise.
            if (rise == 0f) return _floorMesh != null ? _floorMesh : (_floorMesh = DeckMesh(Tile, "LostCity_BuildFloor"));
            return _rampMesh != null ? _rampMesh : (_rampMesh = DeckMesh(DeckLength(Rise), "LostCity_BuildRamp"));
        }

        /// <summary>
        /// Builds a deck 6 m wide in local space, running from z 0 to z len, with its top at y 0
        /// and everything else hanging below it.
        /// </summary>
        private static Mesh DeckMesh(float len, string name)
        {
            var mb = new MeshBuilder();
            Color32 w = new Color32(255, 255, 255, 255);
            // The kerbs, to either side of the deck, and the end stops, at the ends of it.
            mb.Box(Frame, new Vector3(-Tile / 2f + 0.2f, -Thickness / 2f, len / 2f), new Vector3(0.4f, Thickness, len), w);
            mb.Box(Frame, new Vector3(Tile / 2f - 0.2f, -Thickness / 2f, len / 2f), new Vector3(0.4f, Thickness, len), w);
            mb.Box(Frame, new Vector3(0f, -Thickness / 2f, 0.2f), new Vector3(Tile - 0.8f, Thickness, 0.4f), w);
            mb.Box(Frame, new Vector3(0f, -Thickness / 2f, len - 0.2f), new Vector3(Tile - 0.8f, Thickness, 0.4f), w);
            // A flat frame under the planking.
            mb.Box(Frame, new Vector3(0f, -0.26f, len / 2f), new Vector3(Tile - 0.8f, 0.08f, len - 0.8f), w);
            // The planking, cut along the line of travel into rows of about half a metre.
            float span = len - 0.8f;
            // Rows of about 0.55 m, rounded to a whole count and never fewer than one. A floor's
            // span of 5.2 gives 9 rows of about 0.578 m; a ramp's span of 6.7 gives 12 rows of
            // about 0.558 m.
            int rows = Mathf.Max(1, Mathf.RoundToInt(span / 0.55f));
            float header = span / rows;
            for (int i = 0; i < rows; i++)
            {
                // Rows start after the 0.4 m end stop, and each plank is 6 cm shorter than its
                // row, which leaves gaps between the planks.
                float z = 0.4f + (i + 0.5f) * header;
                mb.Box(Planks, new Vector3(0f, -0.115f, z), new Vector3(Tile - 0.8f, 0.18f, header - 0.06f), w);
            }
            // A beam down the middle, underneath.
            mb.Box(Frame, new Vector3(0f, -0.42f, len / 2f), new Vector3(Thickness, 0.24f, len - 0.6f), w);
            Mesh mesh = mb.ToMesh(name, 2);
            // Marked so that Unity's unloading of unused assets leaves the cached mesh alone.
            mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return mesh;
        }

        internal static Material[] Wood()
        {
            // Reused only while both materials still exist; if either has been destroyed, the
            // search and the shading run again.
            if (_wood != null && _wood[0] != null && _wood[1] != null) return _wood;
            // The city's own wood first, then the game's bridge and wood materials, then the milk's own
            // material, each shaded lighter for the planks and darker for the frame.
            Material src = CityRuntime.Current?.Materials?.For(Surface.Wood);
            if (src == null)
                foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
                    if (m != null && (m.name == "M_RopeBridgeWood" || m.name == "M_PeakBridge" || m.name == "M_Wood 1")) { src = m; break; }
            // The last resort is the material of the first mesh renderer on the copied item, which
            // only exists once Build has run.
            if (src == null) src = ItemPrefab != null ? ItemPrefab.GetComponentInChildren<MeshRenderer>(true)?.sharedMaterial : null;
            // When no source is found the caller gets null and the cache stays empty.
            if (src == null) return null;
            // The planks are 15% lighter and the frame 32% darker than the source colour.
            _wood = new[] { Shade(src, "LostCity_BuildPlanks", 1.15f), Shade(src, "LostCity_BuildFrame", 0.68f) };
            return _wood;
        }

        private static Material Shade(Material src, string name, float f)
        {
            var m = new Material(src) { name = name };
            // Only the first of these colour properties that is found gets shaded: each channel is
            // multiplied and clamped to 1, and alpha is kept. A channel of 0.8 becomes 0.92 for
            // the planks and 0.544 for the frame.
            foreach (string prop in new[] { "_Tint", "_BaseColor", "_Color" })
                if (m.HasProperty(prop)) { Color c = m.GetColor(prop); m.SetColor(prop, new Color(Mathf.Clamp01(c.r * f), Mathf.Clamp01(c.g * f), Mathf.Clamp01(c.b * f), c.a)); break; }
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return m;
        }

        /// <summary>The placement preview's materials, taken from the game's own preview prefabs, with a
        /// blue and a red fallback.</summary>
        internal static Material Ghost(bool ok)
        {
            // Searches only while either material is missing; once both are set, found or created
            // as fallbacks, they are reused.
            if (_ghostOk == null || _ghostBad == null)
            {
                // Looks through items that have a Constructable with a preview prefab, for
                // materials with these two names.
                foreach (Item other in Resources.LoadAll<Item>("0_Items"))
                {
                    var c = other.GetComponent<Constructable>();
                    if (c == null || c.previewPrefab == null) continue;
                    foreach (Renderer r in c.previewPrefab.GetComponentsInChildren<Renderer>(true))
                        foreach (Material m in r.sharedMaterials)
                        {
                            if (m == null) continue;
                            if (m.name == "ItemPreviewValid") _ghostOk = m;
                            else if (m.name == "ItemPreviewInvalid") _ghostBad = m;
                        }
                    if (_ghostOk != null && _ghostBad != null) break;
                }
                // If neither shader exists, a missing material stays null and Ghost can return
                // null.
                Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
                if (_ghostOk == null && shader != null) _ghostOk = new Material(shader) { color = new Color(0.35f, 0.65f, 1f, 0.35f) };
                if (_ghostBad == null && shader != null) _ghostBad = new Material(shader) { color = new Color(1f, 0.3f, 0.25f, 0.35f) };
            }
            return ok ? _ghostOk : _ghostBad;
        }

        /// <summary>The building sound, searched once: the game's plank landing, else its crate impact,
        /// else its wooden step.</summary>
        internal static SFX_Instance BuildSound()
        {
            // Searches at most once per session, even when nothing is found, because of
            // _soundSearched.
            if (_buildSound != null || _soundSearched) return _buildSound;
            _soundSearched = true;
            // The names are tried in order of preference: every loaded SFX_Instance is checked for
            // the first name before the second is tried.
            foreach (string want in new[] { "Au_plankLand", "Au_Crate_Impact", "Au_Step_NewWood" })
            {
                foreach (SFX_Instance s in Resources.FindObjectsOfTypeAll<SFX_Instance>())
                    if (s != null && s.clips != null && Array.Exists(s.clips, c => c != null && c.name.StartsWith(want, StringComparison.Ordinal))) { _buildSound = s; break; }
                if (_buildSound != null) break;
            }
            Plugin.Log.LogInfo($"Fortnite milk: build sound '{(_buildSound != null ? _buildSound.name : "none")}'.");
            return _buildSound;
        }

        // ---- suitcases -------------------------------------------------------------------------

        /// <summary>By chance, swaps one of a suitcase's items for a Fortnite milk, keeping clear of the
        /// slot given as taken.</summary>
        internal static void MaybeAdd(Spawner spawner, List<GameObject> result, int taken)
        {
            // Registers first, because the loot may be rolled before anything else has registered
            // the item.
            EnsureRegistered();
            // taken is the index to keep; a one-item result whose only slot is taken leaves
            // nothing to swap. A negative or out-of-range taken leaves every slot open.
            if (!Ready || result.Count == 0 || (result.Count == 1 && taken == 0)) return;
            // A forced roll always adds the item; otherwise the configured chance is clamped to
            // 0..1, and a Random.value below it wins.
            float chance = DevForceChest ? 1f : Mathf.Clamp01(Plugin.MilkChestChance.Value);
            if (UnityEngine.Random.value >= chance) return;
            int slot = UnityEngine.Random.Range(0, result.Count);
            // Moves off the taken slot to the next one, wrapping around: with 3 items and taken 2,
            // a roll of 2 becomes 0.
            if (slot == taken) slot = (slot + 1) % result.Count;
            // Replaces the chosen entry with the prefab's GameObject, so the list keeps its
            // length.
            result[slot] = ItemPrefab.gameObject;
            Plugin.Log.LogInfo($"Fortnite milk in suitcase '{spawner.name}'.");
        }

        // ---- texts -----------------------------------------------------------------------------

        private static readonly Dictionary<string, Dictionary<LocalizedText.Language, string>> Texts = new()
        {
            [NameKey] = new() { [LocalizedText.Language.English] = "FORTNITE MILK", [LocalizedText.Language.German] = "FORTNITE-MILCH", [LocalizedText.Language.French] = "LAIT FORTNITE", [LocalizedText.Language.SpanishSpain] = "LECHE FORTNITE", [LocalizedText.Language.SpanishLatam] = "LECHE FORTNITE", [LocalizedText.Language.BRPortuguese] = "LEITE FORTNITE" },
            [FloorKey] = new() { [LocalizedText.Language.English] = "build floor", [LocalizedText.Language.German] = "Boden bauen", [LocalizedText.Language.French] = "construire un sol", [LocalizedText.Language.SpanishSpain] = "construir suelo", [LocalizedText.Language.SpanishLatam] = "construir piso", [LocalizedText.Language.BRPortuguese] = "construir piso" },
            [RampKey] = new() { [LocalizedText.Language.English] = "build ramp", [LocalizedText.Language.German] = "Rampe bauen", [LocalizedText.Language.French] = "construire une rampe", [LocalizedText.Language.SpanishSpain] = "construir rampa", [LocalizedText.Language.SpanishLatam] = "construir rampa", [LocalizedText.Language.BRPortuguese] = "construir rampa" },
            [ToRampKey] = new() { [LocalizedText.Language.English] = "switch to ramp", [LocalizedText.Language.German] = "zur Rampe wechseln", [LocalizedText.Language.French] = "passer à la rampe", [LocalizedText.Language.SpanishSpain] = "cambiar a rampa", [LocalizedText.Language.SpanishLatam] = "cambiar a rampa", [LocalizedText.Language.BRPortuguese] = "mudar para rampa" },
            [ToFloorKey] = new() { [LocalizedText.Language.English] = "switch to floor", [LocalizedText.Language.German] = "zum Boden wechseln", [LocalizedText.Language.French] = "passer au sol", [LocalizedText.Language.SpanishSpain] = "cambiar a suelo", [LocalizedText.Language.SpanishLatam] = "cambiar a piso", [LocalizedText.Language.BRPortuguese] = "mudar para piso" },
        };

        /// <summary>
        /// Shared buffer for Clear's overlap query; it is reused on every call, so its contents are
        /// only valid until the next call.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[32];
    }

}
