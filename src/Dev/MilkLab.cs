/*
 * Drives the local character through scripted checks of the building carton and reports each
 * finding as a text line through a caller's callback. Run steps the Body coroutine by hand, so an
 * exception ends it with a FAILED note; it then resets the shared deadlines, the forced-chest flag
 * and health, and prints the collected Summary. Body turns the head with Look and holds the
 * primary use, the secondary use and walking by setting HoldPrimaryUntil, HoldSecondaryUntil and
 * MoveUntil to Time.time deadlines. After each look it reads the builder's Last placement. RunUv
 * is a separate, shorter run that only spawns and photographs two cartons, one of them repainted.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;
using LostCity.Game;
using LostCity.Gen;
using Object = UnityEngine.Object;

namespace LostCity.Dev
{
    /// <summary>
    /// Test runs for the building carton. `milkuv` paints a band pattern onto one of two cartons next to ours, so the
    /// texture layout can be judged against the plain one.
    /// </summary>
    public static class MilkLab
    {
        /// <summary>
        /// Callback shared by Note and Result, so the helpers need no parameter for it. Both entry
        /// points set it, and Note calls it with ?. so nothing fails when it was never set.
        /// </summary>
        private static System.Action<string> _note;

        /// <summary>
        /// Spawns two cartons 1.6 m apart across the view, 2 m ahead and 0.3 m up, both turned 30°
        /// about y so they are seen the same way. Repaints only the left one with BandPattern, then
        /// shoots both from eight sides. Ends early with a note if there is no local character or
        /// the item is not ready.
        /// </summary>
        public static IEnumerator RunUv(System.Action<string> note)
        {
            _note = note;
            // Called before Ready is read, so the check below sees the state after registration.
            FortniteMilk.EnsureRegistered();
            Character c = Character.localCharacter;
            if (c == null || !FortniteMilk.Ready) { note("milkuv: no scout or no item"); yield break; }

            Vector3 fwd = c.data.lookDirection_Flat;
            Vector3 right = Vector3.Cross(Vector3.up, fwd).normalized;
            Vector3 at = c.Center + fwd * 2f + Vector3.up * 0.3f;
            // The pattern carton goes 0.8 m left of the aim point and the plain one 0.8 m right,
            // since right is the flat cross of up and the look direction.
            GameObject pattern = PhotonNetwork.InstantiateItemRoom("LostCityFortniteMilk", at - right * 0.8f, Quaternion.Euler(0f, 30f, 0f), true);
            GameObject plain = PhotonNetwork.InstantiateItemRoom("LostCityFortniteMilk", at + right * 0.8f, Quaternion.Euler(0f, 30f, 0f), true);
            yield return new WaitForSecondsRealtime(3f);

            // Renderers named Hand and materials without _BaseTexture are skipped, so only the
            // carton body gets the bands.
            foreach (var r in pattern.GetComponentsInChildren<MeshRenderer>())
            {
                // copy the asset's own material and point it at another texture
                if (r.name == "Hand" || r.sharedMaterial == null || !r.sharedMaterial.HasProperty("_BaseTexture")) continue;
                Material m = new Material(r.sharedMaterial);
                m.SetTexture("_BaseTexture", BandPattern());
                // The copy is assigned to this renderer alone, so the asset's material, which the
                // plain carton also uses, keeps its own texture.
                r.sharedMaterial = m;
            }

            // One frame passes so the new materials are drawn before the shots.
            yield return null;
            // The tuples set the file names: uv for the repainted carton, fn for the plain one.
            foreach ((string name, GameObject g) in new[] { ("uv", pattern), ("fn", plain) })
            {
                Vector3 center = g.GetComponent<Item>().Center();
                for (int i = 0; i < 8; i++)
                {
                    // Steps of i * 45° about y give eight views around the carton. For example, i
                    // = 2 looks from 90° off forward, 0.9 m out and 0.55 m up, aimed 0.1 m above
                    // the carton's center.
                    Vector3 dir = Quaternion.Euler(0f, i * 45f, 0f) * fwd;
                    DevTools.Shot($"milkuv_{name}_{i}", center + dir * 0.9f + Vector3.up * 0.55f, center + Vector3.up * 0.1f);
                }
            }
            note("milkuv: done");
        }

        // Eight coloured columns across a white sheet, with black lines along v.
        private static Texture2D BandPattern()
        {
            // Only u from 0.15 to 0.42 is coloured; that 0.27 span is split into eight equal
            // columns, and the rest stays white.
            Color[] colors =
            {
                Color.red, new Color(1f, 0.5f, 0f), Color.yellow, new Color(0f, 0.75f, 0f), Color.cyan, Color.blue, new Color(0.6f, 0f, 1f), Color.magenta
            };
            Color[] p = new Color[512 * 512];
            for (int x = 0; x < 512; x++)
            {
                for (int y = 0; y < 512; y++)
                {
                    float u = x / 512f;
                    float v = y / 512f;
                    Color color = Color.white;
                    if (u >= 0.15f && u < 0.42f)
                    {
                        // Worked: x = 100 gives u ≈ 0.195 and (0.045 / 0.27) * 8 ≈ 1.33, so column
                        // 1, the orange entry. The clamp keeps rounding at the span's ends inside
                        // 0..7.
                        int column = Mathf.Clamp((int)((u - 0.15f) / 0.27f * 8f), 0, 7);
                        color = colors[column];
                    }
                    // The first two of every 16 texels in y are black, and the first six of every
                    // 64, so every fourth line is heavier. Black overrides the column colour.
                    int scan = y % 16;
                    if (scan < 2) color = Color.black;
                    if (y % 64 < 6) color = Color.black;
                    p[y * 512 + x] = color;
                }
            }
            // Point filtering with no mip maps keeps the one-texel lines sharp in the shots;
            // Repeat wraps UVs outside 0..1 back onto the sheet.
            Texture2D t = new Texture2D(512, 512, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Point };
            t.SetPixels(p);
            // Apply uploads the pixels set above to the GPU; without it the texture would not show
            // them.
            t.Apply();
            return t;
        }

        /// <summary>
        /// Runs the building carton through its placement rules off a roof edge and sums up what it found.
        /// </summary>
        public static IEnumerator Run(System.Action<string> note)
        {
            // _note is set before Body starts, so every Note and Result in it reaches this run's
            // callback. Summary is emptied so a second run reports only its own lines.
            _note = note;
            Summary.Clear();
            // Body is stepped by hand because C# does not allow yield return inside a try that has
            // a catch. Only MoveNext is wrapped, so an exception ends the loop with a FAILED note
            // and the cleanup below still runs.
            var stack = new Stack<IEnumerator>();
            stack.Push(Body());
            while (stack.Count > 0)
            {
                var body = stack.Peek();
                bool next;
                try { next = body.MoveNext(); }
                catch (System.Exception e) { note("milk: FAILED: " + e); break; }
                if (!next) { stack.Pop(); continue; }
                if (body.Current is IEnumerator nested && !(body.Current is CustomYieldInstruction)) { stack.Push(nested); continue; }
                // A nested IEnumerator is stepped here too, so a throw in it is caught; a wait is
                // passed on unchanged, so Body runs as if it were the coroutine itself.
                yield return body.Current;
            }
            // Cleanup runs alike on success, early exit and failure. The deadlines go back to -1
            // so no use or walk stays held, the chest flag is cleared in case Body stopped while
            // it was set, and the character is healed.
            MoveUntil = HoldPrimaryUntil = HoldSecondaryUntil = -1f;
            FortniteMilk.DevForceChest = false;
            PlayTools.Heal();
            note("milk summary: " + string.Join("; ", Summary));
        }

        private static void Note(string s) { _note?.Invoke("milk: " + s); }
        /// <summary>
        /// Result also keeps the line for the final summary; Note only reports it.
        /// </summary>
        private static void Result(string s) { Summary.Add(s); Note(s); }

        /// <summary>Keeps the head turned along <paramref name="way"/> at the given pitch for a while.</summary>
        private static IEnumerator Look(Character c, Vector3 way, float pitch, float seconds)
        {
            Vector3 flat = new Vector3(way.x, 0f, way.z).normalized;
            // The pitch turns the flat direction about its right-hand axis, Cross(up, flat).
            // Because of the minus sign, a negative pitch tips the aim downward: pitch -10 looks
            // 10° below level. That is why the callers pass negative values to look at the ground.
            Vector3 aim = Quaternion.AngleAxis(-pitch, Vector3.Cross(Vector3.up, flat)) * flat;
            float t0 = Time.realtimeSinceStartup;
            // The look is rewritten every frame for the whole span, so other view changes during
            // it are overwritten. The span is counted in real time.
            while (Time.realtimeSinceStartup - t0 < seconds)
            {
                c.data.lookValues = HelperFunctions.DirectionToLook(aim);
                yield return null;
            }
        }

        /// <summary>
        /// Looks along <paramref name="way"/>, holds the primary use briefly and hands back the piece that was built,
        /// or null if none was.
        /// </summary>
        private static IEnumerator Build(Character c, FortniteBuilder b, Vector3 way, float pitch, System.Action<BuildPiece> done)
        {
            // The piece count before looking is the baseline. The 0.6 s look lets the aim settle
            // before the 0.2 s use, and the 0.8 s look after it gives the build time to appear. A
            // new piece is taken to be the last entry of Live, and null comes back when the count
            // did not grow.
            int before = BuildPiece.Live.Count;
            yield return Look(c, way, pitch, 0.6f);
            HoldPrimaryUntil = Time.time + 0.2f;
            yield return Look(c, way, pitch, 0.8f);
            // An iterator cannot return a value, so the result is handed to done, and callers
            // capture it in a local through the lambda.
            done(BuildPiece.Live.Count > before ? BuildPiece.Live[BuildPiece.Live.Count - 1] : null);
        }

        private static IEnumerator Walk(Character c, Vector3 way, float seconds)
        {
            // MoveUntil is a Time.time deadline, while the look counts real time. The look runs
            // 0.1 s longer so the heading holds until the walk ends.
            MoveUntil = Time.time + seconds;
            yield return Look(c, way, 0f, seconds + 0.1f);
        }

        private static float Feet(Character c) => Feet3(c).y;

        /// <summary>
        /// Ground point under the character on the terrain layers only, ignoring triggers, cast
        /// from 0.2 m above the center for up to 4 m. When nothing is hit it falls back to 1 m
        /// below the center, so Feet always returns a number.
        /// </summary>
        private static Vector3 Feet3(Character c)
        {
            int mask = HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
            return Physics.Raycast(c.Center + Vector3.up * 0.2f, Vector3.down, out RaycastHit h, 4f, mask, QueryTriggerInteraction.Ignore)
                ? h.point
                : c.Center + Vector3.down;
        }

        /// <summary>Whether the character is standing on the given piece, and what is under it.</summary>
        private static string On(Character c, BuildPiece piece)
        {
            int mask = HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
            RaycastHit h;
            bool hit = Physics.Raycast(c.Center + Vector3.up * 0.2f, Vector3.down, out h, 4f, mask, QueryTriggerInteraction.Ignore);
            // GetComponentInParent finds the piece even when the hit collider sits on a child of
            // it.
            BuildPiece under = hit ? h.collider.GetComponentInParent<BuildPiece>() : null;
            // Reads as, for example, "on it, ok (grounded True, " then the hit collider's name and
            // 12.40. "on another piece" means a different BuildPiece is underfoot; anything else
            // is reported as BAD.
            return $"{(under == piece ? "on it, ok" : under != null ? "on another piece" : "BAD: not on it")} (grounded {c.data.isGrounded}, {(hit ? $"{h.collider.name} {h.point.y:F2}" : "nothing under")})";
        }

        private static void Shoot(string name, BuildPiece piece, Vector3 dir)
        {
            // side is horizontal and square to dir, so both shots view the piece from beside its
            // build direction: one 11 m out and 3 m up, the other 4 m out, 2 m back and 2.5 m up.
            Vector3 side = Vector3.Cross(Vector3.up, dir).normalized;
            Vector3 at = piece.Center;
            DevTools.Shot(name + "_side", at + side * 11f + Vector3.up * 3f, at);
            DevTools.Shot(name + "_close", at + side * 4f - dir * 2f + Vector3.up * 2.5f, at);
        }

        private static string Fmt(Vector3 v) => $"({v.x:F2}, {v.y:F2}, {v.z:F2})";

        /// <summary>
        /// Sixteen colour bands along v, with black lines every 64 texels along u and diagonal marks in each band,
        /// so the UV layout can be read off the carton.
        /// </summary>
        private static Texture2D Pattern()
        {
            // Sixteen entries, one per 32 rows of y, since 512 / 16 = 32. Entry 14 is white, so
            // its diagonal mark is drawn black to stay visible.
            Color[] bands =
            {
                new Color(1f, 0f, 0f), new Color(1f, 0.5f, 0f), new Color(1f, 1f, 0f), new Color(0.5f, 1f, 0f),
                new Color(0f, 0.6f, 0f), new Color(0f, 0.55f, 0.5f), new Color(0f, 1f, 1f), new Color(0.35f, 0.65f, 1f),
                new Color(0f, 0f, 1f), new Color(0.3f, 0f, 0.55f), new Color(0.65f, 0f, 1f), new Color(1f, 0f, 1f),
                new Color(1f, 0.6f, 0.8f), new Color(0.45f, 0.25f, 0.05f), new Color(1f, 1f, 1f), new Color(0.45f, 0.45f, 0.45f)
            };
            Color[] p = new Color[512 * 512];
            for (int x = 0; x < 512; x++)
            {
                for (int y = 0; y < 512; y++)
                {
                    // Worked: y = 100 gives band 100 * 16 / 512 = 3 in integer maths, and inBand =
                    // 100 - 96 = 4, the row within that band.
                    int band = y * 16 / 512;
                    Color color = bands[band];
                    float inBand = y - band * 32f;
                    // The first three texels of every 64 in x are black. Elsewhere the mark is
                    // drawn where inBand / 32 is within 0.08 of x / 512, a slanted stroke across
                    // each band; for inBand 4 it covers x from about 24 to 104.
                    if (x % 64 < 3) color = Color.black;
                    else if (Mathf.Abs(inBand / 32f - x / 512f) < 0.08f) color = band == 14 ? Color.black : Color.white;
                    p[y * 512 + x] = color;
                }
            }
            Texture2D t = new Texture2D(512, 512, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Point };
            t.SetPixels(p);
            t.Apply();
            return t;
        }

        /// <summary>
        /// Deadlines in Time.time seconds. Time.time starts at zero, so -1 is always in the past
        /// and means nothing held. Each step sets one to now plus a short span, and Run resets all
        /// three at the end.
        /// </summary>
        internal static float HoldPrimaryUntil = -1f;
        internal static float HoldSecondaryUntil = -1f;
        internal static float MoveUntil = -1f;
        /// <summary>
        /// Only Result lines land here; Run clears it at the start and joins it with "; " at the
        /// end.
        /// </summary>
        private static readonly List<string> Summary = new List<string>();

        /// <summary>Static ground: no rigidbody, no build piece, nothing under a bridge or a vine.</summary>
        private static bool Solid(RaycastHit h)
        {
            // Colliders on a rigidbody or under a BuildPiece are rejected, so a roof is never a
            // loose object or a built piece.
            if (h.collider.attachedRigidbody != null || h.collider.GetComponentInParent<BuildPiece>() != null) return false;
            // Every ancestor is checked, so a collider anywhere under an object whose name holds
            // Bridge or Vine, in any case, is rejected too.
            for (Transform t = h.collider.transform; t != null; t = t.parent)
            {
                if (t.name.IndexOf("Bridge", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                    t.name.IndexOf("Vine", System.StringComparison.OrdinalIgnoreCase) >= 0) return false;
            }
            return true;
        }

        private static IEnumerator Body()
        {
            FortniteMilk.EnsureRegistered();
            ItemDatabase db = SingletonAsset<ItemDatabase>.Instance;
            // The database must map this id to the very prefab FortniteMilk holds, not just to
            // some entry. The same id is later compared with held and dropped items.
            bool item = db != null && db.itemLookup.TryGetValue(FortniteMilk.ItemId, out Item loaded) &&
                        loaded == FortniteMilk.ItemPrefab;
            var pool = PhotonNetwork.PrefabPool as DefaultPool;
            // Both keys must be in Photon's default pool: the carton under its item path, and the
            // build piece.
            bool prefab = pool != null && pool.ResourceCache.ContainsKey("0_Items/LostCityFortniteMilk") &&
                          pool.ResourceCache.ContainsKey("LostCityBuildPiece");
            Result("registered " + FortniteMilk.Ready + ", in the item database " + item + ", in the prefab pool " + prefab +
                   ", name '" + (FortniteMilk.ItemPrefab != null ? FortniteMilk.ItemPrefab.GetName() : "-") +
                   "', prompts '" + LocalizedText.GetText("LOSTCITY BUILD FLOOR", true) + "' / '" + LocalizedText.GetText("LOSTCITY SWITCH TO RAMP", true) +
                   "' / '" + LocalizedText.GetText("LOSTCITY BUILD RAMP", true) + "' / '" + LocalizedText.GetText("LOSTCITY SWITCH TO FLOOR", true) + "'");
            // Everything below needs the registered prefab, so the run stops after this one result
            // line.
            if (!FortniteMilk.Ready) { yield break; }

            // how the carton looks, up close, without having to pick one up
            ZiplineLab.SaveIcon(FortniteMilk.ItemPrefab.UIData.icon, "milk_fn_icon");
            // The true argument also searches inactive children for a material named
            // LostCity_FortniteMilk; if none is found, the result reports BAD.
            Material label = FortniteMilk.ItemPrefab.GetComponentsInChildren<MeshRenderer>(true).Select(r => r.sharedMaterial).FirstOrDefault(m => m != null && m.name == "LostCity_FortniteMilk");
            if (label != null) ZiplineLab.SaveIcon(label.GetTexture("_BaseTexture"), "milk_fn_label");
            Result("looks: icon " + FortniteMilk.ItemPrefab.UIData.icon?.name + ", carton material " + (label != null ? "repainted" : "BAD: not repainted") +
                   "; components: " + string.Join(", ", FortniteMilk.ItemPrefab.GetComponents<Component>().Select(x => x.GetType().Name)));

            Result("vending odds over 20000 rolls: " + Vending.DevOdds(20000));

            CityState city = CityRuntime.Current;
            Character c = Character.localCharacter;
            if (city == null || c == null) { Result("no city or no scout"); yield break; }
            PlayTools.Heal();
            Vector3 spot = default, inward = default;
            // facing is the city frame's forward flattened to the ground, so the search directions
            // and side offsets follow the city's grid rather than the world axes.
            Quaternion facing = Quaternion.LookRotation(new Vector3(city.Frame.Forward.x, 0f, city.Frame.Forward.z).normalized, Vector3.up);
            int ground = HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);

            // An open bit of roof near a loot spot or route node, with air above, an edge a little way along one of
            // the four directions and room on both sides of it; the scout is warped there and must land on it.
            System.Collections.Generic.List<Vector3> anchors = city.Layout.Decor.Where(d => d.Loot).Select(d => d.Position)
                .Concat(city.Layout.RouteNodes).Select(n => city.Frame.ToWorld(n)).ToList();
            var fallen = new List<string>();
            foreach (Vector3 anchor in anchors)
            {
                // Each anchor is tried as it is and 1.5 m to either side along the city's right
                // axis.
                foreach (Vector3 off in new[] { Vector3.zero, facing * Vector3.right * 1.5f, facing * Vector3.left * 1.5f })
                {
                    // The roof must be hit within 3 m down from 1.5 m above, must be static
                    // ground, and must be nearly flat: normal.y ≥ 0.95, about 18° from straight up
                    // at most.
                    if (!Physics.Raycast(anchor + off + Vector3.up * 1.5f, Vector3.down, out RaycastHit top, 3f, ground, QueryTriggerInteraction.Ignore) || !Solid(top) || top.normal.y < 0.95f) continue;
                    Vector3 roof = top.point;
                    // Anything overhead within 30 m, starting 0.5 m up, rules the spot out.
                    if (Physics.Raycast(roof + Vector3.up * 0.5f, Vector3.up, 30f, ground, QueryTriggerInteraction.Ignore)) continue;
                    foreach (Vector3 dir in new[] { Vector3.forward, Vector3.right, Vector3.back, Vector3.left })
                    {
                        Vector3 outward = facing * dir, side = Vector3.Cross(Vector3.up, outward);

                        float drop = -1f; // how far along it the roof stops
                        // Walks out in 0.25 m steps. A step holds when ground is found within 0.3
                        // m of roof height. Worked: a roof ending 3.1 m out first misses at d =
                        // 3.25, and start lands 2.75 m out. If every step to 11.75 m holds, drop
                        // stays -1, which the next check also rejects.
                        for (float d = 0.25f; d < 12f; d += 0.25f)
                        {
                            bool held = Physics.Raycast(roof + outward * d + Vector3.up * 0.8f, Vector3.down, out RaycastHit g, 1.4f, ground, QueryTriggerInteraction.Ignore) &&
                                        Mathf.Abs(g.point.y - roof.y) < 0.3f && Solid(g);
                            if (!held) { drop = d; break; }
                        }
                        if (drop < 1.5f) continue; // no stretch of roof this long before it runs out

                        Vector3 start = roof + outward * (drop - 0.5f);
                        // The start needs ground 0.8 m to both sides, and nothing ahead within 14
                        // m at 0.6 m or 3 m up. Casting down from 3 m ahead and 0.5 m below the
                        // roof, nothing may be within 8 m, so there is real open air past the
                        // edge.
                        if (!Physics.Raycast(start + side * 0.8f + Vector3.up * 0.8f, Vector3.down, 1.4f, ground) ||
                            !Physics.Raycast(start - side * 0.8f + Vector3.up * 0.8f, Vector3.down, 1.4f, ground) ||
                            Physics.Raycast(start + Vector3.up * 0.6f, outward, 14f, ground, QueryTriggerInteraction.Ignore) ||
                            Physics.Raycast(start + Vector3.up * 3f, outward, 14f, ground, QueryTriggerInteraction.Ignore) ||
                            Physics.Raycast(start + outward * 3f + Vector3.down * 0.5f, Vector3.down, 8f, ground, QueryTriggerInteraction.Ignore)) continue;
                        bool blocked = false;
                        // From 3 m and 9 m ahead, at 0.6 m and 6 m up, nothing may be within 9 m
                        // on either side; a hit from any of the eight rays rejects the direction.
                        foreach (float ahead in new[] { 3f, 9f })
                            foreach (float up in new[] { 0.6f, 6f })
                                blocked |= Physics.Raycast(start + outward * ahead + Vector3.up * up, side, 9f, ground, QueryTriggerInteraction.Ignore) ||
                                           Physics.Raycast(start + outward * ahead + Vector3.up * up, -side, 9f, ground, QueryTriggerInteraction.Ignore);
                        if (blocked) continue;
                        // spot and inward are set together; a non-default inward is what the loops
                        // below treat as found.
                        spot = start;
                        inward = outward;
                        break;
                    }
                    // Stops trying offsets once a direction has been chosen.
                    if (inward != default) break;
                }
                // No edge around this anchor, so the next one is tried without warping.
                if (inward == default) continue;

                // The scout is dropped 1 m above the start and given 2.5 s to land. It counts as
                // landed only when grounded with ground within 0.4 m of the spot's height, so
                // landing on a lower ledge fails.
                DevTools.WarpLocal(spot + Vector3.up * 1f);
                yield return new WaitForSecondsRealtime(2.5f);
                bool landed = c.data.isGrounded &&
                              Physics.Raycast(c.Center + Vector3.up * 0.2f, Vector3.down, out RaycastHit below, 3.5f, ground, QueryTriggerInteraction.Ignore) &&
                              Mathf.Abs(below.point.y - spot.y) < 0.4f;
                if (landed) break;
                // A failed spot is logged and cleared so the final check sees no edge. After six
                // failed warps the search gives up, even if anchors remain.
                fallen.Add($"{spot} (grounded {c.data.isGrounded})");
                spot = inward = default;
                if (fallen.Count >= 6) break;
            }
            // inward is default here both when no anchor qualified and when the sixth warp failed.
            if (inward == default) { Result("BAD: no roof edge with open air found (tried " + string.Join(", ", fallen) + ")"); yield break; }
            Note($"roof edge: standing at {spot} (after {fallen.Count} failed), building towards {inward}");

            PlayTools.GiveMilk();
            // Waits 2.5 s for the carton to reach the hand before the held item is read.
            yield return new WaitForSecondsRealtime(2.5f);

            Item hand = c.data.currentItem;
            FortniteBuilder fortnite = hand != null ? hand.GetComponent<FortniteBuilder>() : null;
            // A fresh carton must show five uses; -9 marks a missing builder so it cannot pass for
            // a real count.
            Result($"in hand {hand != null && hand.itemID == FortniteMilk.ItemId} ('{(hand != null ? hand.GetItemName() : "-")}'), uses {(fortnite != null ? fortnite.UsesLeft() : -9)} ({(fortnite != null && fortnite.UsesLeft() == 5 ? "ok" : "BAD")}), mode {(fortnite != null && fortnite.Ramp ? "ramp" : "floor")}, prompts '{(hand != null ? LocalizedText.GetText(hand.UIData.mainInteractPrompt, true) : "-")}' / '{(hand != null ? LocalizedText.GetText(hand.UIData.secondaryInteractPrompt, true) : "-")}'");
            if (fortnite == null) { yield break; }

            // the carton in hand, from four sides
            Vector3 at = hand.transform.position;
            Vector3 fwd = c.data.lookDirection_Flat;
            Vector3 cross = UnityEngine.Vector3.Cross(UnityEngine.Vector3.up, fwd);
            Vector3 right = cross.normalized;
            // The four cameras sit 0.9 m from the carton and 0.15 m up, in front, right, behind
            // and left, all aimed at it.
            DevTools.Shot("milk_fn_hand_front", at + fwd * 0.9f + Vector3.up * 0.15f, at);
            DevTools.Shot("milk_fn_hand_side", at + right * 0.9f + Vector3.up * 0.15f, at);
            DevTools.Shot("milk_fn_hand_back", at - fwd * 0.9f + Vector3.up * 0.15f, at);
            DevTools.Shot("milk_fn_hand_other", at - right * 0.9f + Vector3.up * 0.15f, at);

            var rules = new System.Collections.Generic.List<string>();
            // Each rule check looks first, then reads fortnite.Last for the current aim. A floor
            // aimed back into the roof must be found but not Ok.
            yield return Look(c, -inward, -10f, 0.8f);

            // looking back into the roof: a floor there is refused
            rules.Add("floor into the roof: " + (fortnite.Last.Found && !fortnite.Last.Ok ? "refused (" + fortnite.Last.Why + "), ok" : $"BAD (found {fortnite.Last.Found}, ok {fortnite.Last.Ok}, {fortnite.Last.Why})"));
            ZiplineLab.HudShot("milk_fn_ghost_blocked");
            // A short secondary hold switches the mode, as the right-click check below reads Ramp
            // after one. Here it turns to ramp for the open-air check, and the next hold turns it
            // back to floor.
            HoldSecondaryUntil = Time.time + 0.25f;
            yield return new WaitForSecondsRealtime(0.6f);

            // a ramp over open air: refused
            yield return Look(c, inward, -10f, 0.8f);
            rules.Add("ramp with nothing under it: " + (fortnite.Last.Found ? $"BAD (found {fortnite.Last.Found}, ok {fortnite.Last.Ok}, {fortnite.Last.Why})" : "none (" + fortnite.Last.Why + "), ok"));
            HoldSecondaryUntil = Time.time + 0.25f;
            yield return new WaitForSecondsRealtime(0.6f);

            // a floor through the scout itself: refused
            Vector3 under = MilkLab.Feet3(c);
            // Asks Clear about a spot 1 m above the feet and 3 m back from them, facing inward.
            // The check passes only when Clear answers false and its reason contains "scout".
            bool isClear = FortniteMilk.Clear(under + Vector3.up * 1f - inward * 3f, inward, 0f, out string why);
            rules.Add("floor through a scout: " + (isClear || !why.Contains("scout") ? "BAD (" + why + ")" : "refused (" + why + "), ok"));
            // isGrounded is cleared by hand so Plan runs as if the scout were airborne, and no
            // placement may be found. The Ramp read afterwards checks that the second hold
            // restored floor mode.
            c.data.isGrounded = false;
            FortniteMilk.Placement fell = FortniteMilk.Plan(c, false, MainCamera.instance.transform.position, MainCamera.instance.transform.forward);
            rules.Add("in the air: " + (fell.Found ? "BAD" : "none (" + fell.Why + "), ok") + "; back to " + (fortnite.Ramp ? "BAD: ramp" : "floor, ok"));
            Result("rules: " + string.Join(", ", rules));

            // first floor, walking onto it, and then a ramp up from it
            yield return Look(c, inward, -12f, 1f);
            // Copied before building, so the log shows the plan as it stood before the piece
            // existed.
            FortniteMilk.Placement floorPlacement = fortnite.Last;
            ZiplineLab.HudShot("milk_fn_ghost_floor");
            yield return ZiplineLab.HotbarCrop("milk_fn_hotbar");

            Note($"floor plan: found {floorPlacement.Found}, ok {floorPlacement.Ok} ({floorPlacement.Why}), origin {floorPlacement.Origin}, facing {floorPlacement.Forward}");
            int piecesBefore = BuildPiece.Live.Count;
            BuildPiece floor1 = null;
            yield return Build(c, fortnite, inward, -12f, piece => floor1 = piece);
            // The origin is given relative to spot, the roof edge the scout stood on, along with
            // its height over the roof; uses left should have dropped by one.
            Result($"1st floor: {(floor1 != null ? $"built, rise {floor1.Rise}, origin {Fmt(floor1.Origin - spot)} from the feet, top {floor1.Origin.y - spot.y:F2} over the roof" : "BAD: none")}, uses left {fortnite.UsesLeft()}");
            if (floor1 == null) { yield break; }
            Shoot("milk_fn_floor", floor1, inward);

            // 1.6 s of walking along inward plus 1 s of settling before checking what is
            // underfoot.
            yield return Walk(c, inward, 1.6f);
            yield return new WaitForSecondsRealtime(1f);
            Result("walked onto the floor: " + On(c, floor1));

            HoldSecondaryUntil = Time.time + 0.25f;
            yield return new WaitForSecondsRealtime(0.6f);
            Result("right-click: mode " + (fortnite.Ramp ? "ramp, ok" : "BAD: still floor") + ", prompts '" + LocalizedText.GetText(hand.UIData.mainInteractPrompt, true) + "' / '" + LocalizedText.GetText(hand.UIData.secondaryInteractPrompt, true) + "'");
            BuildPiece from = floor1;
            // Two ramps in a row. from moves on each pass, so ramp 2 is measured against ramp 1.
            for (int i = 1; i <= 2; i++)
            {
                // first a preview of where the ramp would end up, shot before anything gets built
                yield return Look(c, inward, -8f, 0.8f);
                if (i == 1) ZiplineLab.HudShot("milk_fn_ghost_ramp");
                BuildPiece ramp = null;
                yield return Build(c, fortnite, inward, -8f, piece => ramp = piece);
                // A ramp that was not built ends the loop, and the later steps go on from the last
                // piece that was built.
                if (ramp == null) { Result($"BAD: ramp {i} not built ({fortnite.Last.Why}, found {fortnite.Last.Found})"); break; }

                // lands where the last piece's far edge is
                float expected = Vector3.Distance(ramp.Origin, from.Origin + from.Forward * 6f + Vector3.up * from.Rise);

                // walked up it
                float beforeY = Feet(c);
                // Feet is read before the 3.2 s walk, again after 1.2 s of settling, and a third
                // time 1.5 s later. The first gap is the climb; the last must stay under 0.15 m or
                // the scout slid.
                yield return Walk(c, inward, 3.2f);
                yield return new WaitForSecondsRealtime(1.2f);
                float afterY = Feet(c);
                yield return new WaitForSecondsRealtime(1.5f);
                float standing = Feet(c);
                // The join test takes a piece's far edge as 6 m along its Forward and Rise up from
                // its origin. Worked: a floor at (0, 10, 0) facing +z with rise 0 expects the ramp
                // origin at (0, 10, 6), within 0.05 m.
                Result($"ramp {i}: rise {ramp.Rise}, joins the last piece's far edge {(expected < 0.05f ? "ok" : $"BAD ({expected:F2} off)")}; walked up {afterY - beforeY:F2} ({On(c, ramp)}), standing still 1.5 s: {(Mathf.Abs(standing - afterY) < 0.15f ? "no slide, ok" : $"BAD: moved {standing - afterY:F2}")}; uses left {fortnite.UsesLeft()}");
                if (i == 1) Shoot("milk_fn_ramp", ramp, inward);
                from = ramp;
            }

            // back to floor mode, then a floor sideways off the ramp, which must not be found
            HoldSecondaryUntil = Time.time + 0.25f;
            yield return new WaitForSecondsRealtime(0.6f);
            // across is horizontal and square to inward; it is the sideways direction for the next
            // checks.
            Vector3 across = Vector3.Cross(UnityEngine.Vector3.up, inward).normalized;
            yield return Look(c, across, -10f, 0.8f);
            Result("on a ramp, a floor sideways: " + (fortnite.Last.Found ? $"BAD (found {fortnite.Last.Found}, ok {fortnite.Last.Ok}, {fortnite.Last.Why}, at {fortnite.Last.Origin})" : "none (" + fortnite.Last.Why + "), ok"));
            BuildPiece landing = null;
            // The landing is built looking along inward, straight on from the last ramp.
            yield return Build(c, fortnite, inward, -10f, piece => landing = piece);
            Result($"landing: {(landing != null ? $"built, rise {landing.Rise}, {landing.Origin.y - spot.y:F1} over the roof" : "BAD: none (" + fortnite.Last.Why + ")")}, uses left {fortnite.UsesLeft()}");

            // The walk and the look back happen only when the landing exists. The side floor below
            // compares against its height and uses 0 when it is missing.
            if (landing != null)
            {
                // walked onto it
                yield return Walk(c, inward, 1.4f);
                yield return new WaitForSecondsRealtime(1f);
                Result("walked onto the landing: " + On(c, landing));

                // looking back down over it
                yield return Look(c, -inward, -28f, 1f);
                ZiplineLab.HudShot("milk_fn_view_back");
            }

            // ramp mode, looking steeply down over the side: the ramp must still rise
            HoldSecondaryUntil = Time.time + 0.25f;
            yield return new WaitForSecondsRealtime(0.6f);
            // A -55 pitch looks steeply down over the side; the check wants a ramp that still
            // rises.
            yield return Look(c, across, -55f, 0.8f);
            Result("ramp, looking steeply down: " + (fortnite.Last.Found ? $"rises {fortnite.Last.Rise} ({(fortnite.Last.Rise > 0f ? "ok" : "BAD")})" : "none (" + fortnite.Last.Why + ")"));

            // and back in floor mode, a floor off the landing's side, level with it
            HoldSecondaryUntil = Time.time + 0.25f;
            // The hold above turned the mode back to floor before the side floor is built.
            yield return new WaitForSecondsRealtime(0.6f);
            BuildPiece sideFloor = null;
            yield return Build(c, fortnite, across, -15f, piece => sideFloor = piece);
            // Level means the two origins are within 0.01 m in height.
            Result("floor off the landing's side: " + (sideFloor != null ? $"built, rise {sideFloor.Rise}, {(Mathf.Abs(sideFloor.Origin.y - (landing != null ? landing.Origin.y : 0f)) < 0.01f ? "level with the landing, ok" : "BAD: not level")}" : $"BAD: none ({fortnite.Last.Why}, found {fortnite.Last.Found})"));
            yield return new WaitForSecondsRealtime(1.5f);

            // used up
            int total = BuildPiece.Live.Count - piecesBefore;
            // The carton counts as gone only when neither the hand nor any filled slot holds the
            // id. Five pieces are expected: floor1, two ramps, the landing and the side floor, one
            // for each of the five uses.
            bool carton = c.data.currentItem != null && c.data.currentItem.itemID == FortniteMilk.ItemId;
            bool inPorch = c.player.itemSlots.Any(s => s != null && !s.IsEmpty() && s.prefab != null && s.prefab.itemID == FortniteMilk.ItemId);
            Result($"used up: {total} pieces in all ({(total == 5 ? "ok" : "BAD")}), carton {(carton || inPorch ? "BAD: still there" : "gone, ok")}");

            // all the pieces, from four sides
            Vector3 head = spot + inward * 9f + Vector3.up * 5f;
            // head is 9 m out from the edge and 5 m up. The cameras sit 18 m to either side,
            // behind and above the roof, and 9 m below, all aimed at or just past it.
            DevTools.Shot("milk_fn_all_side", head + across * 18f + Vector3.up * 4f - inward * 3f, head);
            DevTools.Shot("milk_fn_all_other", head - across * 18f + Vector3.up * 4f - inward * 3f, head);
            DevTools.Shot("milk_fn_all_behind", spot - inward * 6f + across * 4f + Vector3.up * 9f, head + inward * 3f);
            DevTools.Shot("milk_fn_all_below", head + across * 12f + Vector3.down * 9f, head);

            // a fresh carton on the first floor, shot from four sides as it is and again with the UV pattern on it
            GameObject thrown = PhotonNetwork.InstantiateItemRoom(
                "LostCityFortniteMilk", floor1.Center + Vector3.up * 0.6f, Quaternion.Euler(0f, 30f, 0f), true);
            // Three real seconds for the spawned carton to appear before it is read; a null result
            // is reported rather than used.
            yield return new WaitForSecondsRealtime(3f);
            if (thrown != null)
            {
                Item placed = thrown.GetComponent<Item>();
                Vector3 bond = placed.Center();
                Result($"carton on the floor: '{placed.GetItemName()}' state {placed.itemState}");
                // Tags a to d are inward, across, back and the other side, each 1.1 m out and 0.5
                // m up.
                foreach ((string tag, Vector3 dir) in new[] { ("a", inward), ("b", across), ("c", -inward), ("d", -across) })
                    DevTools.Shot("milk_fn_floor_" + tag, bond + dir * 1.1f + Vector3.up * 0.5f, bond);
                foreach (MeshRenderer r in thrown.GetComponentsInChildren<MeshRenderer>())
                {
                    // The same repaint as in RunUv, but with Pattern's sixteen bands.
                    if (r.name == "Hand" || r.sharedMaterial == null || !r.sharedMaterial.HasProperty("_BaseTexture")) continue;
                    Material m = new Material(r.sharedMaterial);
                    m.SetTexture("_BaseTexture", Pattern());
                    r.sharedMaterial = m;
                }
                // One frame so the repainted carton is drawn before the UV shots.
                yield return null;
                foreach ((string tag, Vector3 dir) in new[] { ("a", inward), ("b", across), ("c", -inward), ("d", -across) })
                    DevTools.Shot("milk_fn_uv_" + tag, bond + dir * 1.0f + Vector3.up * 0.25f, bond);
                DevTools.Shot("milk_fn_uv_top", bond + Vector3.up * 1.2f + inward * 0.2f, bond);
                DevTools.Shot("milk_fn_uv_corner", bond + (inward + across).normalized * 1.0f + Vector3.up * 0.4f, bond);
                // Logs the root's rotation and the first non-Hand renderer's, so the pattern in
                // the shots can be matched to how the mesh sits.
                Note($"uv pattern carton: rotation {thrown.transform.eulerAngles}, mesh {thrown.GetComponentsInChildren<MeshRenderer>().FirstOrDefault(r => r.name != "Hand")?.transform.eulerAngles}");
            }
            else Result("BAD: no carton from InstantiateItemRoom");

            // a closed city suitcase, opened from in front of it with the carton forced into its loot, and what
            // comes out of it
            var chestsWhere = city.Root.transform.Find("Loot");
            // Takes the first closed suitcase under the city's Loot child that Loot.IsLegendary
            // does not mark; if there is none, the run ends here.
            Luggage suitcase = chestsWhere != null
                ? chestsWhere.GetComponentsInChildren<Luggage>().FirstOrDefault(l => !l.IsOpen && !Loot.IsLegendary(l))
                : null;
            if (suitcase == null) { Result("suitcase: no closed city suitcase"); yield break; }
            Vector3 suitcaseAt = suitcase.transform.position;
            // The scout stands 1.6 m in front of the suitcase along its forward and 1.2 m up, with
            // 2.5 s to settle before the open.
            DevTools.WarpLocal(suitcaseAt + suitcase.transform.forward * 1.6f + Vector3.up * 1.2f);
            yield return new WaitForSecondsRealtime(2.5f);
            // DevForceChest is on only for the open call and the 2 s after it. Run clears it again
            // in case Body failed in between.
            FortniteMilk.DevForceChest = true;
            suitcase.Interact_CastFinished(c);
            yield return new WaitForSecondsRealtime(2f);
            FortniteMilk.DevForceChest = false;
            // Every Item within 4 m of the suitcase counts as dropped, so items already lying
            // nearby are listed too.
            var dropped = Object.FindObjectsByType<Item>(FindObjectsSortMode.None).Where(it => Vector3.Distance(it.transform.position, suitcaseAt) < 4f).ToList();
            bool got = dropped.Any(it => it.itemID == FortniteMilk.ItemId);
            Result($"suitcase '{suitcase.name}' (forced): {(got ? "Fortnite milk inside, ok" : "BAD: none")}; items: {string.Join(", ", dropped.Select(it => it.name.Replace("(Clone)", "")))}");
            Item fn = dropped.FirstOrDefault(it => it.itemID == FortniteMilk.ItemId);
            // The shot comes from 1.4 m along the suitcase's forward and 1.1 m up, aimed at the
            // carton.
            if (fn != null) DevTools.Shot("milk_fn_suitcase", fn.Center() + suitcase.transform.forward * 1.4f + Vector3.up * 1.1f, fn.Center());
        }

    }
}
