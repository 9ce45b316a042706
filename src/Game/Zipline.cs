/*
 * Builds a zipline item and its cable by copying the game's chain launcher and chain, then
 * registers them with the item database, Photon's prefab pool and the text table. EnsureRegistered
 * must run before ItemPrefab or Ready is relied on. The loot patch calls it before placing the
 * item in a suitcase. Aim checks a proposed shot from the character's view and fills a Shot. Spawn
 * then turns a passing Shot into a networked cable. A Harmony patch puts the texts back whenever
 * the game reloads its table.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace LostCity.Game
{
    // The zipline shooter: a copy of the stock chain launcher that fires a downhill cable from a post set
    // beside the player. Both the item and its cable are built at runtime from the game's own chain launcher
    // and chain, repainted, and registered under their own item ID and network prefab name.
    public static class Zipline
    {
        /// <summary>
        /// EnsureRegistered uses this as the item database key and stops the feature if a different
        /// item already holds it.
        /// </summary>
        public const ushort ItemId = 52760;
        public const string ItemName = "LostCityZipline";
        public const string RopeName = "LostCityZiplineRope";
        public const int Shots = 3;
        /// <summary>
        /// Aim compares the length of the anchor-to-target line with this range. Drop is the angle
        /// of that line below horizontal, in degrees.
        /// </summary>
        public const float MaxLength = 150f;
        public const float MinLength = 6f;
        public const float MinDrop = 2f;   // degrees
        public const float MaxDrop = 65f;  // degrees
        /// <summary>
        /// The anchor sits this far above the floor found under the post.
        /// </summary>
        public const float StartHeight = 2.2f;

        internal const string NameKey = "NAME_ZIPLINE SHOOTER";
        internal const string RopeKey = "LOSTCITY ZIPLINE";
        internal const string RideKey = "LOSTCITY RIDE";

        /// <summary>
        /// These are set only at the end of a successful Build. ItemPrefab being non-null is what
        /// stops Build from running again.
        /// </summary>
        internal static Item ItemPrefab;
        internal static GameObject RopePrefab;
        internal static Material CableMaterial;

        /// <summary>
        /// The holder is inactive and survives scene loads, so copies made under it stay dormant
        /// and keep living between scenes.
        /// </summary>
        private static GameObject _holder;
        /// <summary>
        /// Once set, this is never cleared, so after any failure the feature is off for the rest of
        /// the session.
        /// </summary>
        private static bool _failed;
        /// <summary>
        /// After the first full pass this stays true, so the pool warning and the success message
        /// are each logged at most once.
        /// </summary>
        private static bool _reported;

        internal static bool DevForceChest;

        public static void EnsureRegistered()
        {
            if (_failed) return;
            try
            {
                if (ItemPrefab == null && !Build())
                {
                    _failed = true;
                    return;
                }

                var db = SingletonAsset<ItemDatabase>.Instance;
                // A missing database returns without setting _failed, so a later call tries again.
                if (db == null) return;

                // If the same prefab is already under this ID, registration goes ahead. That lets
                // repeat calls simply overwrite their own entries.
                if (db.itemLookup.TryGetValue(ItemId, out Item taken) && taken != null && taken != ItemPrefab)
                {
                    Plugin.Log.LogError("Zipline shooter: item ID " + ItemId + " is already taken by '" + taken.name
                        + "' (another mod?); the zipline shooter is off.");
                    _failed = true;
                    return;
                }
                db.itemLookup[ItemId] = ItemPrefab;

                // The item is keyed with the "0_Items/" prefix of the folder the launcher was
                // loaded from. The cable uses its bare name, which is the name Spawn passes to
                // PhotonNetwork.Instantiate.
                if (PhotonNetwork.PrefabPool is DefaultPool pool)
                {
                    pool.ResourceCache["0_Items/" + ItemName] = ItemPrefab.gameObject;
                    pool.ResourceCache[RopeName] = RopePrefab;
                }
                else if (!_reported)
                {
                    Plugin.Log.LogWarning("Zipline shooter: Photon's prefab pool is " + PhotonNetwork.PrefabPool?.GetType().Name
                        + " (another mod?); the item cannot be spawned.");
                }

                AddTexts();
                if (!_reported)
                    Plugin.Log.LogInfo("Zipline shooter registered: item '" + ItemName + "' ID " + ItemId + ", cable '" + RopeName + "'.");
                _reported = true;
            }
            catch (Exception e)
            {
                _failed = true;
                Plugin.Log.LogError("Zipline shooter: registration failed: " + e);
            }
        }

        public static bool Ready => !_failed && ItemPrefab != null;

        private static bool Build()
        {
            Item launcher = null;
            // Takes the first item that has a VineShooter whose vine prefab name contains "Chain",
            // in any letter case.
            foreach (var candidate in Resources.LoadAll<Item>("0_Items"))
            {
                var found = candidate.GetComponent<VineShooter>();
                if (found != null && found.vinePrefab != null
                    && found.vinePrefab.name.IndexOf("Chain", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    launcher = candidate;
                    break;
                }
            }
            var chain = Resources.Load<GameObject>("ChainShootable");
            if (launcher == null || chain == null || chain.GetComponent<JungleVine>() == null)
            {
                Plugin.Log.LogError("Zipline shooter: no chain launcher (" + (launcher != null ? "ok" : "missing")
                    + ") or chain (" + (chain != null ? "ok" : "missing") + ") to copy; the zipline shooter is off.");
                return false;
            }

            _holder = new GameObject("LostCity_ZiplinePrefabs");
            // Copies created under this inactive object are inactive in the hierarchy, so their
            // Awake and Start don't run while they sit here.
            _holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_holder);

            // ---- Cable -----------------------------------------------------------------------
            var rope = UnityEngine.Object.Instantiate(chain, _holder.transform, false);
            rope.name = RopeName;
            // The display name is a text key, and AddTexts later fills it with words.
            rope.GetComponent<JungleVine>().displayName = RopeKey;

            // '??' keeps the first material found for each name prefix and ignores later ones.
            Material spike = null, harpoonChain = null;
            foreach (var r in rope.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                var mat = r.sharedMaterial;
                if (mat == null) continue;
                if (mat.name.StartsWith("M_RopeSpike", StringComparison.Ordinal)) spike = spike ?? mat;
                if (mat.name.StartsWith("M_RopeHarpoonChain", StringComparison.Ordinal)) harpoonChain = harpoonChain ?? mat;
            }

            // Each painted copy needs its source material. If the spike material is missing, both
            // black and CableMaterial stay null.
            var yellow = harpoonChain != null ? Painted(harpoonChain, "LostCity_ZiplineYellow", Yellow, Yellow * 0.45f) : null;
            var black = spike != null ? Painted(spike, "LostCity_ZiplineBlack", Black, Black) : null;
            CableMaterial = spike != null ? Painted(spike, "LostCity_ZiplineCable", Cable, Cable, 0.45f, 0.25f) : null;

            foreach (var r in rope.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                var parent = r.transform.parent;
                // Renderers whose parent is named "Mesh" or "Chain Anchor" are hidden. Every other
                // chain-material renderer gets the yellow copy.
                if (parent != null && (parent.name == "Mesh" || parent.name == "Chain Anchor"))
                {
                    r.enabled = false;
                    continue;
                }
                if (yellow != null && r.sharedMaterial != null
                    && r.sharedMaterial.name.StartsWith("M_RopeHarpoonChain", StringComparison.Ordinal))
                    r.sharedMaterial = yellow;
            }
            rope.AddComponent<ZiplineRope>();
            RopePrefab = rope;

            // ---- Item ------------------------------------------------------------------------
            var itemObj = UnityEngine.Object.Instantiate(launcher.gameObject, _holder.transform, false);
            itemObj.name = ItemName;

            var vine = itemObj.GetComponent<VineShooter>();
            // The launcher's disableOnFire reference is read before its VineShooter is removed,
            // then handed to the new shooter as 'loaded'.
            var loaded = vine != null ? vine.disableOnFire : null;
            // DestroyImmediate removes the component at once instead of at the end of the frame,
            // so the later GetComponent calls on this copy no longer see it.
            if (vine != null) UnityEngine.Object.DestroyImmediate(vine);
            var loot = itemObj.GetComponent<LootData>();
            if (loot != null) UnityEngine.Object.DestroyImmediate(loot);

            var shooter = itemObj.AddComponent<ZiplineShooter>();
            shooter.loaded = loaded;

            var item = itemObj.GetComponent<Item>();
            item.itemID = ItemId;
            item.totalUses = Shots;
            item.UIData.itemName = "ZIPLINE SHOOTER";
            // Falls back to the launcher's own icon when ZiplineIcon.Make returns null.
            item.UIData.icon = ZiplineIcon.Make(launcher.UIData.icon) ?? launcher.UIData.icon;
            item.UIData.hasAltIcon = false;
            item.UIData.hasColorBlindIcon = false;

            // Each source material maps to one painted copy, so renderers that shared a material
            // still share the new one.
            var painted = new Dictionary<Material, Material>();
            foreach (var r in itemObj.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer || r.name == "Hand") continue;
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    var src = mats[i];
                    // Materials without "_BaseColor" keep their place in the array unchanged.
                    if (src == null || !src.HasProperty("_BaseColor")) continue;
                    if (!painted.TryGetValue(src, out var dst))
                    {
                        if (src.name.StartsWith("M_RopeHarpoonChain", StringComparison.Ordinal))
                            dst = yellow ?? Painted(src, "LostCity_ZiplineYellow", Yellow, Yellow * 0.45f);
                        else if (src.name.StartsWith("M_RopeSpike", StringComparison.Ordinal))
                            dst = black ?? Painted(src, "LostCity_ZiplineBlack", Black, Black);
                        else if (src.name.StartsWith("M_HarpoonBody", StringComparison.Ordinal))
                            dst = Painted(src, "LostCity_ZiplineBody", Black, Body, 0.6f);
                        else if (src.name.StartsWith("M_Gun", StringComparison.Ordinal))
                            dst = Painted(src, "LostCity_ZiplineGun", Body * 1.6f, Black, 0.55f);
                        else
                            dst = src;
                        painted[src] = dst;
                    }
                    mats[i] = dst;
                }
                // The sharedMaterials getter hands back a copy of the array, so the edited array
                // has to be assigned back.
                r.sharedMaterials = mats;
            }

            ItemPrefab = item;
            return true;
        }

        // A copy of 'src' with its base colour replaced and its colour layers tinted by 'layer', each layer
        // keeping its own brightness.
        internal static Material Painted(Material src, string name, Color baseColor, Color layer, float smooth = -1f, float metallic = -1f)
        {
            var m = new Material(src) { name = name };
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", baseColor);
            foreach (string prop in new[] { "_Color1", "_Color21", "_Color2", "_Color3" })
            {
                if (!m.HasProperty(prop)) continue;
                Color old = m.GetColor(prop);
                // Shade is the old colour's brightness, using weights 0.3, 0.59 and 0.11, kept
                // between 0.15 and 1. For example, an old colour of (0.5, 0.5, 0.5) gives 0.5, so
                // the layer comes out at half strength. Pure black gives 0.15 rather than 0.
                float shade = Mathf.Clamp(old.r * 0.3f + old.g * 0.59f + old.b * 0.11f, 0.15f, 1f);
                m.SetColor(prop, new Color(layer.r * shade, layer.g * shade, layer.b * shade, old.a));
            }
            foreach (string prop in new[] { "_HueStr1", "_HueStr2" })
                if (m.HasProperty(prop)) m.SetFloat(prop, 0f);
            // A negative smooth or metallic argument leaves that property as it was in the source.
            if (smooth >= 0f && m.HasProperty("_BaseSmooth")) m.SetFloat("_BaseSmooth", smooth);
            if (metallic >= 0f && m.HasProperty("_BaseMetallic")) m.SetFloat("_BaseMetallic", metallic);
            return m;
        }

        internal static void AddTexts(Dictionary<string, Dictionary<LocalizedText.Language, string>> texts = null)
        {
            var table = LocalizedText.mainTable;
            // With no table yet this returns quietly. ZiplineTextPatch calls it again after the
            // game loads its table.
            if (table == null) return;

            int count = 16;
            foreach (var existing in table.Values)
            {
                // The row width is copied from the first existing row, but is never less than 15.
                // For example, a 14-entry row gives 15. An empty table gives 16.
                count = Math.Max(existing.Count, 15);
                break;
            }

            foreach (var entry in texts ?? Texts)
            {
                var row = new List<string>(count);
                string english = entry.Value[LocalizedText.Language.English];
                for (int i = 0; i < count; i++)
                    row.Add(entry.Value.TryGetValue((LocalizedText.Language)i, out var text) ? text : i < 15 ? english : "");
                // Rows are written over by key, so calling this again replaces them and adds no
                // duplicates.
                table[entry.Key] = row;
            }
        }

        /// <summary>
        /// Returns false with a reason in Why at the first check that fails. From, To, Length and
        /// Drop are already filled when the length or angle checks reject, but Hang and Mid are set
        /// only later.
        /// </summary>
        internal static bool Aim(Character c, Vector3 eye, Vector3 forward, out Shot shot)
        {
            shot = default;
            if (c == null)
            {
                shot.Why = "no scout";
                return false;
            }
            if (!c.data.isGrounded)
            {
                shot.Why = "not standing";
                return false;
            }

            int mask = HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
            if (!Physics.Raycast(eye, forward, out RaycastHit target, 154f, mask, QueryTriggerInteraction.Ignore))
            {
                shot.Why = "nothing in reach";
                return false;
            }

            Vector3 flat = forward;
            flat.y = 0f;
            // When looking almost straight up or down, the flattened view direction is near zero.
            // The character's flat look direction is used instead.
            if (flat.sqrMagnitude < 0.0001f) flat = c.data.lookDirection_Flat;
            flat.Normalize();

            // The post stands 1.1 m ahead of the feet, StartHeight above the ground there.
            Vector3 feet = Physics.Raycast(c.Center + Vector3.up * 0.2f, Vector3.down, out RaycastHit ground, 3.5f, mask, QueryTriggerInteraction.Ignore)
                ? ground.point
                : c.Center + Vector3.down;
            Vector3 post = feet + flat * 1.1f;
            float floorY = Physics.Raycast(post + Vector3.up * 1f, Vector3.down, out RaycastHit under, 2.5f, mask, QueryTriggerInteraction.Ignore)
                ? under.point.y
                : feet.y;
            var from = new Vector3(post.x, floorY + StartHeight, post.z);
            // The anchor is refused if a 0.2 m sphere there touches terrain or map geometry, or if
            // the line from the eye to the anchor is blocked.
            if (Physics.CheckSphere(from, 0.2f, mask, QueryTriggerInteraction.Ignore)
                || HelperFunctions.LineCheck(eye, from, HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore).transform != null)
            {
                shot.Why = "no room for the anchor";
                return false;
            }

            Vector3 to = target.point;
            Vector3 span = to - from;
            float length = span.magnitude;
            shot.From = from;
            shot.To = to;
            shot.Length = length;
            // Drop is asin(-span.y / length) in degrees. For example, a span of (30, -10, 40) has
            // a length of about 51.0, so 10 / 51.0 = 0.196, which gives about 11.3°. That passes
            // the 2 to 65 degree check.
            shot.Drop = length > 0.01f ? Mathf.Asin(Mathf.Clamp(-span.y / length, -1f, 1f)) * Mathf.Rad2Deg : 0f;

            if (length < MinLength)
            {
                shot.Why = "too close";
                return false;
            }
            if (length > MaxLength)
            {
                shot.Why = "too far";
                return false;
            }
            if (shot.Drop < MinDrop)
            {
                shot.Why = "not downhill";
                return false;
            }
            if (shot.Drop > MaxDrop)
            {
                shot.Why = "too steep";
                return false;
            }

            // The sag is 2% of the length, kept between 0.25 m and 3 m, and made negative. For
            // example, a 51 m cable sags 1.02 m, a 6 m cable sags 0.25 m, and a 150 m cable sags 3
            // m.
            shot.Hang = -Mathf.Clamp(length * 0.02f, 0.25f, 3f);
            // CheckVinePath writes the cable's middle point into shot.Mid, which Spawn then sends
            // on.
            if (!JungleVine.CheckVinePath(from, to, shot.Hang, ref shot.Mid, 0f))
            {
                shot.Why = "something in the way";
                return false;
            }

            shot.Why = "ok";
            return true;
        }

        internal static void Spawn(Shot s)
        {
            // The cable is created on the network under the name registered in the prefab pool. If
            // that gives null, nothing else happens.
            var obj = PhotonNetwork.Instantiate(RopeName, s.From, Quaternion.identity);
            if (obj == null) return;

            var vine = obj.GetComponent<JungleVine>();
            // The RPC is buffered to all players, so anyone joining later also builds the cable
            // between the same points.
            vine.photonView.RPC("ForceBuildVine_RPC", RpcTarget.AllBuffered, s.From, s.To, s.Hang, s.Mid);
            if (GameUtils.instance != null) GameUtils.instance.IncrementPermanentItemsPlaced();
            Plugin.Log.LogInfo(string.Format("Zipline shot: {0:F1} long, {1:F0}° down, from {2} to {3}.", s.Length, s.Drop, s.From, s.To));
        }

        internal static ZiplineRope RopeOf(JungleVine v) => v != null ? v.GetComponent<ZiplineRope>() : null;

        internal static bool InCity(Transform t)
        {
            var city = CityRuntime.Current;
            // True only when a city exists and the transform sits somewhere under its root.
            return city != null && city.Root != null && t != null && t.IsChildOf(city.Root.transform);
        }

        private static readonly Color Yellow = new Color(0.92f, 0.66f, 0.06f);
        private static readonly Color Black = new Color(0.035f, 0.035f, 0.038f);
        private static readonly Color Body = new Color(0.075f, 0.078f, 0.085f);
        private static readonly Color Cable = new Color(0.02f, 0.02f, 0.022f);

        private static readonly Dictionary<string, Dictionary<LocalizedText.Language, string>> Texts =
            new Dictionary<string, Dictionary<LocalizedText.Language, string>>
            {
                [NameKey] = new Dictionary<LocalizedText.Language, string>
                {
                    [LocalizedText.Language.English] = "ZIPLINE SHOOTER",
                    [LocalizedText.Language.German] = "SEILRUTSCHEN-WERFER",
                    [LocalizedText.Language.French] = "LANCE-TYROLIENNE",
                    [LocalizedText.Language.SpanishSpain] = "LANZATIROLINAS",
                    [LocalizedText.Language.SpanishLatam] = "LANZATIROLESAS",
                    [LocalizedText.Language.BRPortuguese] = "LANÇA-TIROLESA",
                },
                [RopeKey] = new Dictionary<LocalizedText.Language, string>
                {
                    [LocalizedText.Language.English] = "zipline",
                    [LocalizedText.Language.German] = "Seilrutsche",
                    [LocalizedText.Language.French] = "tyrolienne",
                    [LocalizedText.Language.SpanishSpain] = "tirolina",
                    [LocalizedText.Language.SpanishLatam] = "tirolesa",
                    [LocalizedText.Language.BRPortuguese] = "tirolesa",
                },
                [RideKey] = new Dictionary<LocalizedText.Language, string>
                {
                    [LocalizedText.Language.English] = "ride",
                    [LocalizedText.Language.German] = "rutschen",
                    [LocalizedText.Language.French] = "glisser",
                    [LocalizedText.Language.SpanishSpain] = "deslizarse",
                    [LocalizedText.Language.SpanishLatam] = "deslizarse",
                    [LocalizedText.Language.BRPortuguese] = "deslizar",
                },
            };

        /// <summary>
        /// The result of Aim and the input to Spawn. Why holds "ok" or the reason the shot was
        /// refused.
        /// </summary>
        internal struct Shot
        {
            public Vector3 From;
            public Vector3 To;
            public Vector3 Mid;
            public float Hang;
            public float Length;
            public float Drop;
            public string Why;
        }
    }

    // Suitcases in the city, legendary ones aside, may hold a zipline shooter and a Fortnite milk in place of
    // their items.
    [HarmonyPatch(typeof(Spawner), "GetObjectsToSpawn")]
    internal static class ZiplineLootPatch
    {
        private static void Postfix(Spawner __instance, List<GameObject> __result)
        {
            // Only non-empty spawn lists from luggage that is inside the city and not legendary
            // are changed.
            if (!(__instance is Luggage luggage) || __result == null || __result.Count == 0 || !Zipline.InCity(__instance.transform)
                || Loot.IsLegendary(luggage))
                return;

            Zipline.EnsureRegistered();
            int slot = -1;
            // The configured chance is clamped to 0 to 1. DevForceChest raises it to 1, so every
            // eligible suitcase gets the item.
            float chance = Zipline.DevForceChest ? 1f : Mathf.Clamp01(Plugin.ZiplineChestChance.Value);
            if (Zipline.Ready && UnityEngine.Random.value < chance)
            {
                // The zipline replaces one random item in the list. The upper bound of Range for
                // integers is exclusive.
                slot = UnityEngine.Random.Range(0, __result.Count);
                __result[slot] = Zipline.ItemPrefab.gameObject;
                Plugin.Log.LogInfo("Zipline shooter in suitcase '" + __instance.name + "'.");
            }
            // This is called every time. slot stays -1 when no zipline was placed, and otherwise
            // it is the index just used.
            FortniteMilk.MaybeAdd(__instance, __result, slot);
        }
    }

    // The game reloads its text table; the zipline's and the milk's texts go back in afterwards.
    [HarmonyPatch(typeof(LocalizedText), "LoadMainTable")]
    internal static class ZiplineTextPatch
    {
        private static void Postfix()
        {
            // Each set of texts is added back only if its item registered, so a reload doesn't
            // remove them.
            if (Zipline.Ready) Zipline.AddTexts();
            if (FortniteMilk.Ready) FortniteMilk.AddTexts();
        }
    }
}
