/*
 * Runs a scripted end-to-end check of the zipline shooter item inside a live city. Run steps the
 * Body iterator, collects each Result line in Summary and reports them joined at the end. Body
 * moves the local scout with DevTools.WarpLocal and picks aims with Sweep, which scores directions
 * through Zipline.Aim. It fires by setting HoldPrimaryUntil while LookAt steers lookValues, grabs
 * cables through Grab, and reads outcomes from ZiplineRope, ZiplineRide and item data.
 * TapInteract, HoldPrimaryUntil and Zipline.DevForceChest are shared static flags that Run clears
 * after Body ends or throws. Dump and its helpers Hierarchy, Renderer, Fields and SaveIcon write a
 * text description of the related prefabs, plus PNGs, under DevDump.Folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using LostCity.Game;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using Zorro.Core;

namespace LostCity.Dev
{
    public static class ZiplineLab
    {
        internal static bool TapInteract;               // one 'Interact' press on the next poll
        /// <summary>
        /// Callback captured by Run so that Note and Result can report from Body and Dump's helpers
        /// without passing it along; before the first Run it is null and Note does nothing.
        /// </summary>
        private static Action<string> _note;

        public static IEnumerator Run(Action<string> note)
        {
            // Stored before Body starts, because Body and its helpers report through the static
            // Note; Summary is cleared so each run starts with an empty list.
            _note = note;
            Summary.Clear();
            var stack = new Stack<IEnumerator>();
            stack.Push(Body());
            while (stack.Count > 0)
            {
                var body = stack.Peek();
                bool next;
                // Body is stepped by hand because a yield return cannot sit inside a try that has
                // a catch; a throw from one step ends the run with a FAILED note, and the cleanup
                // below still runs.
                try { next = body.MoveNext(); }
                catch (Exception e) { note("zipline: FAILED: " + e); break; }
                if (!next) { stack.Pop(); continue; }
                if (body.Current is IEnumerator nested && !(body.Current is CustomYieldInstruction)) { stack.Push(nested); continue; }
                yield return body.Current;
            }
            // Every shared flag Body may have left set is reset here, whether it finished, stopped
            // early with yield break, or threw, so no held primary, pending Interact press or
            // forced suitcase draw outlives the run.
            HoldPrimaryUntil = -1f;
            TapInteract = false;
            Zipline.DevForceChest = false;
            PlayTools.Heal();
            note("zipline summary: " + string.Join("; ", Summary));
        }

        private static void Note(string s) => _note?.Invoke("zipline: " + s);

        /// <summary>
        /// Result lines are the checks that end up in the final summary; Note alone only logs
        /// progress.
        /// </summary>
        private static void Result(string s)
        {
            Summary.Add(s);
            Note(s);
        }

        // --- aim sweep -------------------------------------------------------

        private static List<(Vector3 dir, Zipline.Shot shot, float score)> Sweep(Character c)
        {
            // Tries 36 yaws (every 10°) times 13 pitches (3° to 39°), 468 directions from the
            // camera's position, and keeps those Zipline.Aim accepts. With no main camera it
            // returns an empty list.
            var shots = new List<(Vector3, Zipline.Shot, float)>();
            if (MainCamera.instance == null) return shots;
            Vector3 eye = MainCamera.instance.transform.position;
            for (int yaw = 0; yaw < 360; yaw += 10)
                for (int pitch = 3; pitch <= 40; pitch += 3)
                {
                    // A positive pitch in Quaternion.Euler tilts forward downward, so every
                    // direction tried points below the horizon.
                    Vector3 d = Quaternion.Euler(pitch, yaw, 0f) * Vector3.forward;
                    if (!Zipline.Aim(c, eye, d, out Zipline.Shot s)) continue;
                    // A direction only counts if 1.5° above and below it fire too.
                    if (!Zipline.Aim(c, eye, Quaternion.Euler(pitch - 1.5f, yaw, 0f) * Vector3.forward, out var _)) continue;
                    if (!Zipline.Aim(c, eye, Quaternion.Euler(pitch + 1.5f, yaw, 0f) * Vector3.forward, out var _)) continue;
                    // The score is the shot length, halved when the drop angle falls outside 8° to
                    // 35°: a 40-long shot at 20° scores 40, the same shot at 5° scores 20.
                    shots.Add((d, s, s.Length * (s.Drop >= 8f && s.Drop <= 35f ? 1f : 0.5f)));
                }
            // Sorted by score, highest first, so callers take element 0 as the best aim.
            shots.Sort((a, b) => b.Item3.CompareTo(a.Item3));
            return shots;
        }

        // --- the grab drill ----------------------------------------------------

        private static IEnumerator Grab(Character c, ZiplineRope rope, JungleVine vine, string promptShot)
        {
            // Looks at a point on the cable near the end the ride starts from, presses Interact
            // through TapInteract, and falls back to vine.Interact if that press did not leave the
            // scout holding this vine. With Downhill positive the ride ends at To, so the point
            // sits a fraction 1.8 × LengthFactor from the From end; with Downhill negative it is
            // measured from the other end.
            Vector3 toward = (rope.To - rope.From).normalized;
            Vector3 spot = vine.GetPosition(Mathf.Clamp01(1.8f * vine.LengthFactor()), 1, 1);
            if (rope.Downhill < 0f) spot = vine.GetPosition(1f - 1.8f * vine.LengthFactor(), 1, 1);
            yield return LookAt(c, spot, 0.6f);

            // The game's own prompt: see what Interaction offers, shoot it, then
            // press 'Interact' once — the same input the player has.
            var shown = Interaction.instance != null ? Interaction.instance.bestInteractable : null;
            // Cast to object so this is a plain reference comparison of the interactable with the
            // vine.
            bool hover = (object)shown == vine;
            string text = hover ? vine.GetInteractionText() + " / " + vine.GetName() : "-";
            // The screenshot is taken while the prompt is still shown, before the press below
            // grabs the cable.
            if (promptShot != null) HudShot(promptShot);

            TapInteract = true;          // one 'Interact' press on the next poll
            yield return null;           // one poll of the prompt...
            yield return null;           // ...that releases on the next one
            yield return new WaitForSecondsRealtime(0.2f);
            // Checked before any direct grab, so viaInteract only reports the prompt path.
            bool viaInteract = Riding(c, vine);
            if (!viaInteract)
            {
                // The prompt did not grab — grab through the vine directly,
                // and say so.
                vine.Interact(c);
                yield return new WaitForSecondsRealtime(0.3f);
            }
            // The message tells apart a grab through Interact, a grab only through the direct
            // call, and no grab at all.
            Note($"grab: hovered {hover} ('{text}'), {(viaInteract ? "grabbed with interact" : Riding(c, vine) ? "grabbed directly (interact did not)" : "BAD: not holding")}");
        }

        /// <summary>
        /// Holding means both vine-climbing and that exact vine, so a scout on another cable does
        /// not count.
        /// </summary>
        private static bool Riding(Character c, JungleVine v)
            => c.data.isVineClimbing && c.data.heldVine == v;

        /// <summary>
        /// Returns the index of the first non-empty slot holding item id 52760, the id Body checks
        /// maps to Zipline.ItemPrefab. It returns byte.MaxValue when no slot does, and Body reads
        /// that as the shooter being used up.
        /// </summary>
        private static byte SlotOf(Character c)
        {
            for (int i = 0; i < c.player.itemSlots.Length; i++)
            {
                var slot = c.player.itemSlots[i];
                if (slot != null && !slot.IsEmpty() && slot.prefab != null && slot.prefab.itemID == Zipline.ItemId) return (byte)i;
            }
            return byte.MaxValue;
        }

        /// <summary>
        /// Re-aims every frame for the given real-time seconds so the aim holds while the scout
        /// moves; the direction is measured from the main camera, or from the head when there is
        /// none.
        /// </summary>
        internal static IEnumerator LookAt(Character c, Vector3 target, float seconds)
        {
            float t0 = Time.realtimeSinceStartup;
            while (Time.realtimeSinceStartup - t0 < seconds)
            {
                var cam = Camera.main;
                c.data.lookValues = HelperFunctions.DirectionToLook(target - (cam != null ? cam.transform.position : c.Head));
                yield return null;
            }
        }

        // --- suitcase check ---------------------------------------------------

        // A crop of the lower right of the screen, around the hotbar.
        internal static IEnumerator HotbarCrop(string name)
        {
            // Waits for the end of the frame so the capture includes the rendered HUD. Pixel rows
            // start at the bottom, and the crop starts at 74% of the width, 20% of the width wide
            // and 24% of the height tall: on 1920×1080 that is x 1420, 384 × 259 pixels.
            yield return new WaitForEndOfFrame();
            Texture2D full = null, crop = null;
            try
            {
                full = ScreenCapture.CaptureScreenshotAsTexture();
                int cx = (int)(full.width * 0.74f), cw = (int)(full.width * 0.2f), ch = (int)(full.height * 0.24f);
                crop = new Texture2D(cw, ch, TextureFormat.RGB24, false);
                crop.SetPixels(full.GetPixels(cx, 0, cw, ch));
                crop.Apply();
                string dir = Path.Combine(DevDump.Folder, "shots");
                Directory.CreateDirectory(dir);
                File.WriteAllBytes(Path.Combine(dir, name + ".png"), crop.EncodeToPNG());
            }
            catch (Exception e) { Plugin.Log.LogWarning("hotbar crop failed: " + e.Message); }
            finally
            {
                // Both textures are destroyed in finally, so a failed encode or write does not
                // leave them alive.
                if (full != null) UnityEngine.Object.Destroy(full);
                if (crop != null) UnityEngine.Object.Destroy(crop);
            }
        }

        // The HUD is not in a scene-camera shot — capture the screen instead.
        internal static void HudShot(string name)
        {
            // Failures are only logged, so a screenshot problem never stops the lab.
            try
            {
                string dir = Path.Combine(DevDump.Folder, "shots");
                Directory.CreateDirectory(dir);
                ScreenCapture.CaptureScreenshot(Path.Combine(dir, name + ".png"));
            }
            catch (Exception e) { Plugin.Log.LogWarning("hud shot failed: " + e.Message); }
        }

        private static void ShotPlayer(string name)
        {
            // Does nothing without a main camera; otherwise passes the camera's position and a
            // point 10 units along its forward to DevTools.Shot at 1600×900.
            var cam = Camera.main;
            if (cam == null) return;
            DevTools.Shot(name, cam.transform.position, cam.transform.position + cam.transform.forward * 10f, 1600, 900);
        }

        // --- dump: what a launcher is built of ---------------------------------

        public static void Dump(Action<string> note)
        {
            // Builds the whole report in memory and writes it to zipline_dump.txt in one go; each
            // section appears only when its source exists, so a partly loaded game still produces
            // a file.
            var sb = new StringBuilder();
            // find the item whose VineShooter fires the game's chain
            Item chainLauncher = null;
            // Every item under the 0_Items resources with a VineShooter anywhere below it,
            // inactive children included, is listed. When several vine prefab names contain
            // 'Chain' in any case, the last one found is the one described.
            foreach (var item in Resources.LoadAll<Item>("0_Items"))
            {
                var s = item.GetComponentInChildren<VineShooter>(true);
                if (s == null) continue;
                sb.AppendLine($"VineShooter item: {item.name} id {item.itemID} vinePrefab {(s.vinePrefab != null ? s.vinePrefab.name : "null")}");
                if (s.vinePrefab != null && s.vinePrefab.name.IndexOf("Chain", StringComparison.OrdinalIgnoreCase) >= 0) chainLauncher = item;
            }
            if (chainLauncher != null)
            {
                sb.AppendLine();
                sb.AppendLine($"==== chain launcher item {chainLauncher.name}");
                Hierarchy(chainLauncher.transform, "", sb);
                sb.AppendLine("UIData:");
                Fields(chainLauncher.UIData, sb, "  ");
                SaveIcon(chainLauncher.UIData.icon, "icon_launcher");
            }
            if (Zipline.ItemPrefab != null)
            {
                sb.AppendLine();
                sb.AppendLine($"==== zipline shooter item {Zipline.ItemPrefab.name}");
                Hierarchy(Zipline.ItemPrefab.transform, "", sb);
            }
            if (Zipline.RopePrefab != null)
            {
                sb.AppendLine();
                sb.AppendLine($"==== zipline cable {Zipline.RopePrefab.name}");
                Hierarchy(Zipline.RopePrefab.transform, "", sb);
            }
            // With an empty lookup, Min and Max throw; Body calls Dump inside a try, so in that
            // case the run only gets a 'dump failed' note.
            var db = SingletonAsset<ItemDatabase>.Instance;
            if (db != null)
            {
                var ids = System.Linq.Enumerable.ToList(db.itemLookup.Keys);
                sb.AppendLine();
                sb.AppendLine($"==== ItemDatabase: {db.Objects.Count} objects, {ids.Count} lookup entries, ids {System.Linq.Enumerable.Min(ids)}..{System.Linq.Enumerable.Max(ids)}");
            }
            Directory.CreateDirectory(DevDump.Folder);
            File.WriteAllText(Path.Combine(DevDump.Folder, "zipline_dump.txt"), sb.ToString());
            note($"zipline lab: dump written ({sb.Length} chars)");
        }

        /// <summary>
        /// Depth-first walk: a transform's own line and components come before its children, each
        /// level indented two more spaces. Null components and the Transform itself are skipped;
        /// renderers, mesh filters and other MonoBehaviours each get their own detail lines.
        /// </summary>
        internal static void Hierarchy(Transform t, string indent, StringBuilder sb)
        {
            sb.AppendLine($"{indent}{t.name} (active {t.gameObject.activeSelf}, layer {LayerMask.LayerToName(t.gameObject.layer)}, local pos {t.localPosition} rot {t.localEulerAngles} scale {t.localScale})");
            foreach (var c in t.GetComponents<Component>())
            {
                if (c == null || c is Transform) continue;
                sb.AppendLine($"{indent}  [{c.GetType().Name}]");
                if (c is Renderer r) Renderer(r, sb, indent + "    ");
                else if (c is MeshFilter mf) sb.AppendLine($"{indent}    mesh {(mf.sharedMesh != null ? $"{mf.sharedMesh.name} {mf.sharedMesh.vertexCount} verts bounds {mf.sharedMesh.bounds}" : "null")}");
                else if (c is MonoBehaviour) Fields(c, sb, indent + "    ");
            }
            foreach (Transform child in t) Hierarchy(child, indent + "  ", sb);
        }

        /// <summary>
        /// Lists each shared material slot in order, null slots included, then the value of each
        /// colour property from the fixed list that the material has.
        /// </summary>
        private static void Renderer(Renderer r, StringBuilder sb, string indent)
        {
            sb.AppendLine($"{indent}{r.GetType().Name} on {r.name} enabled {r.enabled} shadows {r.shadowCastingMode}");
            foreach (var m in r.sharedMaterials)
            {
                if (m == null) { sb.AppendLine(indent + "  material null"); continue; }
                sb.AppendLine($"{indent}  material {m.name} [{m.shader.name}]");
                foreach (var prop in new[] { "_Tint", "_BaseColor", "_Color1", "_Color21", "_Color3" })
                    if (m.HasProperty(prop)) sb.AppendLine($"{indent}    {prop} = {m.GetColor(prop)}");
            }
        }

        /// <summary>
        /// Walks from the runtime type up through its base types, stopping before MonoBehaviour or
        /// object; DeclaredOnly makes each level list only its own fields, so none repeats. Only
        /// public or [SerializeField] fields are shown, delegates are skipped, and a field whose
        /// read throws is left out.
        /// </summary>
        internal static void Fields(object o, StringBuilder sb, string indent)
        {
            if (o == null) return;
            Type t = o.GetType();
            var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            while (t != null && t != typeof(MonoBehaviour) && t != typeof(object))
            {
                foreach (var f in t.GetFields(flags))
                {
                    if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    if (typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    object v;
                    try { v = f.GetValue(o); }
                    catch { continue; }
                    string line;
                    // Unity objects go through Unity's own null test, so a destroyed one prints
                    // null instead of a name; simple values print as text, lists as their count,
                    // anything else as its type name.
                    if (v == null) line = "null";
                    else if (v is UnityEngine.Object uo) line = uo != null ? uo.name + " (" + uo.GetType().Name + ")" : "null";
                    else if (v is string || v.GetType().IsPrimitive || v.GetType().IsEnum || v is Vector3 || v is Vector2 || v is Color) line = v.ToString();
                    else if (v is System.Collections.IList list) line = $"list[{list.Count}]";
                    else line = v.GetType().Name;
                    // Each line carries the declaring type's name, so a field from a base class
                    // can be told apart.
                    sb.AppendLine($"{indent}{t.Name}.{f.Name} = {line}");
                }
                t = t.BaseType;
            }
        }

        // Copy through a RenderTexture so the icon can be read for EncodeToPNG.
        internal static void SaveIcon(Texture tex, string name)
        {
            // A null texture writes nothing.
            if (tex == null) return;
            var rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            var prev = RenderTexture.active;
            // The icon is copied through a temporary RenderTexture. ReadPixels reads from
            // RenderTexture.active, so rt must be active at that point; the previous active target
            // is restored before the temporary is released.
            Graphics.Blit(tex, rt);
            RenderTexture.active = rt;
            var copy = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
            copy.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0);
            copy.Apply();
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            string dir = Path.Combine(DevDump.Folder, "shots");
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, name + ".png"), copy.EncodeToPNG());
            // The readable copy is only needed for encoding and is destroyed once the file is
            // written.
            UnityEngine.Object.Destroy(copy);
        }

        // --- the iterator ------------------------------------------------------

        internal static float HoldPrimaryUntil = -1f; // the primary use is held until this time

        /// <summary>
        /// Collects the Result lines of one run; cleared at the start of Run and joined into the
        /// final note.
        /// </summary>
        private static readonly List<string> Summary = new List<string>();

        private static IEnumerator Body()
        {
            // A failed dump is only noted, so the checks still run.
            try { Dump(_note); } catch (Exception e) { Note("dump failed: " + e.Message); }
            Zipline.EnsureRegistered();
            var db = SingletonAsset<ItemDatabase>.Instance;
            // Passes only if id 52760 maps to the very prefab object Zipline holds, not just any
            // item.
            bool regOk = db != null && db.itemLookup.TryGetValue(Zipline.ItemId, out Item registered) && registered == Zipline.ItemPrefab;
            // Only checks when the Photon prefab pool is a DefaultPool; any other pool reports
            // false.
            bool poolOk = PhotonNetwork.PrefabPool is DefaultPool gp
                          && gp.ResourceCache.ContainsKey("0_Items/LostCityZipline") && gp.ResourceCache.ContainsKey("LostCityZiplineRope");
            Result($"registered {Zipline.Ready}, in the item database {regOk}, in the prefab pool {poolOk}, name '{(Zipline.ItemPrefab != null ? Zipline.ItemPrefab.GetName() : "-")}', cable '{LocalizedText.GetText("LOSTCITY ZIPLINE", true)}', prompt '{LocalizedText.GetText("LOSTCITY RIDE", true)}'");
            if (!Zipline.Ready) yield break;
            SaveIcon(Zipline.ItemPrefab.UIData.icon, "zipline_icon");
            CityState city = CityRuntime.Current;
            Character me = Character.localCharacter;
            if (city == null || me == null) { Result("no city or no scout"); yield break; }
            PlayTools.Heal();

            // --- launch spot: the best shot from the highest route nodes, on the ground
            Vector3 launch = default, dir = default;
            Zipline.Shot shot = default;
            float best = 0f;
            // Tries the 14 highest route nodes, warping 1.5 above each and waiting 2.5 s to land;
            // a node where the scout is not grounded is skipped. The best first-place score across
            // nodes wins, and the search stops early at 90, for example a 90-long shot with a drop
            // between 8° and 35°.
            var nodes = city.Layout.RouteNodes.OrderByDescending(n => n.y).Take(14).ToList();
            foreach (var node in nodes)
            {
                DevTools.WarpLocal(city.Frame.ToWorld(node) + Vector3.up * 1.5f);
                yield return new WaitForSecondsRealtime(2.5f);
                if (!me.data.isGrounded) continue;
                var shots = Sweep(me);
                if (shots.Count > 0 && shots[0].score > best)
                {
                    (dir, shot, best) = shots[0];
                    // The scout's centre here becomes the spot that later warps return to.
                    launch = me.Center;
                }
                if (best >= 90f) break;
            }
            // best stays 0 when no node produced an accepted direction.
            if (best <= 0f) { Result("BAD: no launch spot found"); yield break; }
            Note($"launch spot {launch}, shot {shot.Length:F1} long, {shot.Drop:F0}° down");
            // The search may have moved on to later nodes, so the scout returns to the launch spot.
            DevTools.WarpLocal(launch + Vector3.up * 0.6f);
            yield return new WaitForSecondsRealtime(2.5f);

            // --- the shot ----------------------------------------------------------
            PlayTools.GiveZipline();
            yield return new WaitForSecondsRealtime(2.5f);
            var item = me.data.currentItem;
            bool holding = item != null && item.itemID == Zipline.ItemId;
            var shooter = item != null ? item.GetComponent<ZiplineShooter>() : null;
            // -9 marks a missing shooter; a fresh shooter must report 3 uses.
            int onUI = shooter != null ? shooter.UsesLeft() : -9;
            Result($"in hand {holding} ('{(item != null ? item.GetItemName() : "-")}'), shots {onUI} ({(onUI == 3 ? "ok" : "BAD")})");
            if (!holding || shooter == null) yield break;

            // first: aim the way of the shot
            yield return LookAt(me, MainCamera.instance.transform.position + dir * 30f, 0.8f);
            HudShot("zipline_in_hand_aim");
            yield return HotbarCrop("zipline_in_hand_hotbar");

            // in hand: show the scout and the item, then put it in a slot for the
            // inventory shots
            yield return LookAt(me, MainCamera.instance.transform.position + me.data.lookDirection_Flat * 10f + Vector3.down * 2f, 0.8f);
            HudShot("zipline_in_hand");
            Vector3 hand = item.transform.position;
            Vector3 ahead = me.data.lookDirection_Flat;
            // The cross of up with the flat look direction is the scout's right, used to set the
            // third-person cameras off to one side.
            Vector3 side = Vector3.Cross(Vector3.up, ahead).normalized;
            DevTools.Shot("zipline_in_hand_3p", hand + ahead * 1.6f + side * 0.9f + Vector3.up * 0.35f, hand, 1600, 900);
            DevTools.Shot("zipline_scout_3p", me.Center + ahead * 3.2f + side * 1.4f + Vector3.up * 0.8f, me.Center + Vector3.up * 0.2f, 1600, 900);

            // The slot is read before unequipping, so the same slot can be equipped again to bring
            // the shooter back into the hand.
            byte slot = SlotOf(me);
            me.refs.items.EquipSlot(Optionable<byte>.None);
            yield return LookAt(me, MainCamera.instance.transform.position + me.data.lookDirection_Flat * 10f + Vector3.up * 1.5f, 2.5f);
            HudShot("zipline_inventory");
            yield return HotbarCrop("zipline_inventory_hotbar");
            Vector3 drop = me.Center + me.data.lookDirection_Flat * 1.8f + Vector3.up * 0.5f;

            // one on the floor, for the floor shots
            var onFloor = PhotonNetwork.InstantiateItemRoom("LostCityZipline", drop, Quaternion.Euler(0, 70, 0), true);
            yield return new WaitForSecondsRealtime(3f);
            if (onFloor != null)
            {
                var fitem = onFloor.GetComponent<Item>();
                Vector3 fc = fitem.Center();
                Vector3 look = me.data.lookDirection_Flat;
                Vector3 fside = Vector3.Cross(Vector3.up, look).normalized;
                DevTools.Shot("zipline_on_floor", fc - look * 1.3f + fside * 0.8f + Vector3.up * 1f, fc, 1600, 900);
                DevTools.Shot("zipline_on_floor_wide", fc - look * 3.2f + fside * 2f + Vector3.up * 2.2f, fc, 1600, 900);
                // The height is measured against launch, which holds the scout's centre at the
                // launch spot.
                Result($"on the floor: '{fitem.name}' state {fitem.itemState}, {fitem.Center().y - launch.y:F2} from the scout's centre");
            }
            me.refs.items.EquipSlot(Optionable<byte>.Some(slot));
            yield return new WaitForSecondsRealtime(1.5f);
            item = me.data.currentItem;
            shooter = item != null ? item.GetComponent<ZiplineShooter>() : null;
            if (shooter == null) { Result("BAD: could not take it back into the hand"); yield break; }

            // aim from where the scout stands, toward the best shot
            var aims = Sweep(me);
            // The aim is swept again from where the scout now stands, back at the launch spot,
            // since the scout may have shifted a little since the best shot was recorded.
            if (aims.Count == 0) { Result($"BAD: no shot from where the scout stands ({me.Center})"); yield break; }
            dir = aims[0].dir;
            Note($"aiming: {aims[0].shot.Length:F1} long, {aims[0].shot.Drop:F0}° down ({aims.Count} good directions)");

            // Ropes present before the shot are remembered, so the new cable can be picked out
            // afterwards as the one missing from this set.
            var before = new HashSet<ZiplineRope>(UnityEngine.Object.FindObjectsByType<ZiplineRope>(FindObjectsSortMode.None));
            yield return LookAt(me, MainCamera.instance.transform.position + dir * 30f, 0.6f);
            bool usable = item.CanUsePrimary();
            if (!usable) Note("aim not usable: " + shooter.LastWhy);
            HudShot("zipline_aim");
            // The primary use is held for the item's use time plus 0.35 s, while the aim is kept
            // for the use time plus 0.9 s so it stays on target past the hold. With a use time of
            // 0.8 that is a hold of 1.15 s inside a 1.7 s aim.
            HoldPrimaryUntil = Time.time + item.usingTimePrimary + 0.35f;
            yield return LookAt(me, MainCamera.instance.transform.position + dir * 30f, item.usingTimePrimary + 0.9f);
            var rope = UnityEngine.Object.FindObjectsByType<ZiplineRope>(FindObjectsSortMode.None).FirstOrDefault(r => !before.Contains(r));
            // The cable's angle is the asin of its height fall over its length: a 50-long cable
            // falling 25 gives asin 0.5, which is 30°.
            Result($"1st shot: usable {usable}, cable {(rope != null ? $"{Vector3.Distance(rope.From, rope.To):F1} long, {Mathf.Asin((rope.From.y - rope.To.y) / Vector3.Distance(rope.From, rope.To)) * Mathf.Rad2Deg:F0}° down, built {rope.Built}" : "BAD: none")}, shots left {shooter.UsesLeft()}");

            yield return new WaitForSecondsRealtime(0.6f);
            var gui = GUIManager.instance;
            // slot < items.Length also rules out byte.MaxValue from SlotOf.
            var slotUI = gui != null && gui.items != null && slot < gui.items.Length ? gui.items[slot] : null;
            // -1 marks an item with no fuel entry.
            float item_fuel = item.data != null && item.data.TryGetDataEntry<FloatItemData>(DataEntryKey.Fuel, out var fd) ? fd.Value : -1f;
            // With three uses the bar should read uses left over 3; for example, 2 left gives
            // 0.67.
            float expected = shooter.UsesLeft() / 3f;
            bool bar = slotUI != null && slotUI.fuelBar != null && slotUI.fuelBar.activeInHierarchy;
            float barFill = slotUI != null && slotUI.fuelBarFill != null ? slotUI.fuelBarFill.fillAmount : -1f;
            // Passes only if the bar is shown and its fill is within 0.05 of the expected value.
            Result($"uses bar: hideFuel {item.UIData.hideFuel}, item data {item_fuel:F2} (shots left {expected:F2}), slot {slot} bar {(bar ? "shown" : "hidden")} filled {barFill:F2}: " + (bar && Mathf.Abs(barFill - expected) < 0.05f ? "ok" : "BAD"));
            yield return HotbarCrop("zipline_uses_bar");
            // Every later step needs the cable, so without one the run ends here.
            if (rope == null) yield break;

            // --- the cable: close-ups, then ride, then everything ---
            var vine = rope.GetComponent<JungleVine>();
            Vector3 mid = (rope.From + rope.To) * 0.5f, alongU = (rope.To - rope.From).normalized;
            Vector3 sideU = Vector3.Cross(Vector3.up, alongU).normalized;
            float cableLen = Vector3.Distance(rope.From, rope.To);
            DevTools.Shot("zipline_cable_side", mid + sideU * cableLen * 0.6f + Vector3.up * 4f, mid, 1600, 900);
            DevTools.Shot("zipline_cable_top", rope.From - alongU * 3f + sideU * 1.5f + Vector3.up * 2.5f, rope.From + alongU * 6f, 1600, 900);
            DevTools.Shot("zipline_cable_end", rope.To - alongU * 4f + sideU * 2f + Vector3.up * 1.2f, rope.To, 1600, 900);
            // The prompt screenshot is only taken on this first grab.
            yield return Grab(me, rope, vine, "zipline_prompt");
            if (!Riding(me, vine)) { Result("BAD: could not grab the cable"); yield break; }

            float t0 = Time.time;
            float stamina0 = me.data.vinePercent, minStamina = 1f, maxStamina = 0f;
            float injury0 = me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury);
            bool shipView = false;
            // Stamina is set to 0.6 and its lowest and highest values during the ride are kept;
            // the stamina check passes only if it never falls below 0.599.
            me.data.currentStamina = 0.6f;
            // The ride is watched until the scout lets go, 30 s pass, or ZiplineRide.DevEnd
            // reports an arrival.
            while (Riding(me, vine) && Time.time - t0 < 30f && !ZiplineRide.DevEnd.StartsWith("arrived", StringComparison.Ordinal))
            {
                minStamina = Mathf.Min(minStamina, me.data.currentStamina);
                maxStamina = Mathf.Max(maxStamina, me.data.currentStamina);
                // The riding shots are taken once, after vinePercent has moved more than 0.35 from
                // its value at the grab.
                if (!shipView && Mathf.Abs(me.data.vinePercent - stamina0) > 0.35f)
                {
                    shipView = true;
                    Vector3 a = rope.To - rope.From, u = a.normalized, us = Vector3.Cross(Vector3.up, u).normalized;
                    DevTools.Shot("zipline_riding_side", me.Center + us * 6f + u * 2f + Vector3.up * 1.5f, me.Center, 1600, 900);
                    DevTools.Shot("zipline_riding_behind", me.Center - u * 6f + us * 1.5f + Vector3.up * 2.5f, me.Center + u * 4f, 1600, 900);
                    HudShot("zipline_riding_fp");   // the rider's own view, on the cable
                }
                yield return null;
            }
            float rideSecs = Time.time - t0;
            // With Downhill positive the ride ends at To, otherwise at From.
            Vector3 end = rope.Downhill > 0f ? rope.To : rope.From;
            bool arrived = ZiplineRide.DevEnd.StartsWith("arrived", StringComparison.Ordinal);
            // Two seconds after the ride ends, the scout may still hang at the end or already be
            // off the cable; both outcomes are reported.
            yield return new WaitForSecondsRealtime(2f);
            minStamina = Mathf.Min(minStamina, me.data.currentStamina);
            bool hanging = Riding(me, vine);
            Vector3 a_ = rope.To - rope.From, u_ = a_.normalized, us_ = Vector3.Cross(Vector3.up, u_).normalized;
            DevTools.Shot("zipline_at_end", me.Center + us_ * 5f - u_ * 3f + Vector3.up * 1.5f, me.Center, 1600, 900);
            HudShot("zipline_at_end_fp");
            string offEnd = hanging ? $"still hanging at the end, ok ({Vector3.Distance(me.Center, end):F1} from the cable's end, moving {me.data.avarageVelocity.magnitude:F1})" : $"off the cable ({ZiplineRide.DevEnd}), grounded {me.data.isGrounded}";
            Result($"ride: {ZiplineRide.DevEnd} after {rideSecs:F1} s ({(arrived ? "ok" : "BAD")}), top speed {ZiplineRide.DevTopSpeed:F1}, max lag {ZiplineRide.DevMaxLag:F2}; 2 s later {offEnd}; stamina {minStamina:F3}..{maxStamina:F3} (set 0.600: {(minStamina >= 0.599f ? "no loss, ok" : "BAD: lost stamina")})");
            // When the scout is still hanging, one Interact press should let go; the scout then
            // returns to the launch spot and the injury status before and after is compared.
            if (hanging)
            {
                TapInteract = true;
                yield return new WaitForSecondsRealtime(0.5f);
                Note($"at the end, interact: {(Riding(me, vine) ? "BAD: still hanging" : "let go, ok")} ({ZiplineRide.DevEnd})");
                DevTools.WarpLocal(launch + Vector3.up * 0.6f);
                yield return new WaitForSecondsRealtime(2f);
                float injury1 = me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury);
                Note($"after letting go at the end: back at the launch spot, injury {injury0:F2} -> {injury1:F2}, grounded {me.data.isGrounded}");
            }

            // --- second and third ride: let go with interact, then F6 while riding
            PlayTools.Heal();
            yield return new WaitForSecondsRealtime(1f);
            // Heals every half second until the scout is fully conscious, giving up after 15 s of
            // real time.
            float until = Time.realtimeSinceStartup + 15f;
            while (!me.data.fullyConscious && Time.realtimeSinceStartup < until)
            {
                PlayTools.Heal();
                yield return new WaitForSecondsRealtime(0.5f);
            }
            yield return new WaitForSecondsRealtime(1f);
            ShotPlayer("zipline_after_ride");
            DevTools.WarpLocal(launch + Vector3.up * 0.6f);
            yield return new WaitForSecondsRealtime(2.5f);
            // Second ride, with no prompt screenshot: after 1.2 s on the cable, one Interact press
            // must drop the scout within 0.4 s.
            yield return Grab(me, rope, vine, null);
            if (Riding(me, vine))
            {
                yield return new WaitForSecondsRealtime(1.2f);
                float atF6 = me.data.vinePercent;
                TapInteract = true;
                yield return new WaitForSecondsRealtime(0.4f);
                bool droppedByInteract = !me.data.isVineClimbing;
                Result($"let go with interact: {(droppedByInteract ? "ok" : "BAD: still riding")} ({ZiplineRide.DevEnd}, was at {atF6:F2})");
                yield return new WaitForSecondsRealtime(3f);
                PlayTools.Heal();
            }
            else Result("BAD: second grab failed");
            DevTools.WarpLocal(launch + Vector3.up * 0.6f);
            yield return new WaitForSecondsRealtime(2.5f);
            yield return Grab(me, rope, vine, null);
            if (Riding(me, vine))
            {
                yield return new WaitForSecondsRealtime(1.2f);
                // Third ride: after 1.2 s on the cable HostWarp.WarpEveryone is called; 4 s later
                // the scout must be off the cable and within 3 units of the layout's StartPoint in
                // world space.
                int sent = HostWarp.WarpEveryone();
                yield return new WaitForSecondsRealtime(4f);
                float camp = Vector3.Distance(me.Center, city.Frame.ToWorld(city.Layout.StartPoint));
                bool gone = !me.data.isVineClimbing && camp < 3f;
                Result($"F6 while riding: {sent} scout(s) sent, {(me.data.isVineClimbing ? "still on the cable" : "off the cable")}, {camp:F1} from the Shore campfire spot, grounded {me.data.isGrounded} ({(gone ? "ok" : "BAD")})");
            }
            else Result("BAD: grab for the F6 check failed");

            // --- back at the launch spot ---------------------------------------
            PlayTools.Heal();
            DevTools.WarpLocal(launch + Vector3.up * 0.6f);
            yield return new WaitForSecondsRealtime(2.5f);
            // A fresh sweep from the launch spot gives the direction for the aim rules and the
            // last shots; if it is empty, dir keeps its earlier value.
            var steepest = Sweep(me);
            if (steepest.Count > 0) dir = steepest[0].dir;

            // --- aim rules: which directions the shooter accepts ----------------
            var eye = MainCamera.instance.transform.position;
            // The found direction flattened onto the horizontal, the base for the level, up and
            // down test directions.
            Vector3 flat = new Vector3(dir.x, 0f, dir.z).normalized;
            var rules = new List<string>();
            // Records whether Zipline.Aim accepts a direction, its Why text when it does not, and
            // the shot's length and drop whenever a length came back.
            void Rule(string what, Vector3 d)
            {
                bool ok = Zipline.Aim(me, eye, d.normalized, out var s2);
                rules.Add(what + ": " + (ok ? "ok" : s2.Why) + (s2.Length > 0 ? $" ({s2.Length:F0} long, {s2.Drop:F0}°)" : ""));
            }
            Rule("the found shot", dir);
            Rule("level", flat);
            // 0.27 up per unit of horizontal is about 15°, since tan 15° ≈ 0.27.
            Rule("15° up", flat + Vector3.up * 0.27f);
            // A horizontal part of 0.05 per unit down tilts this about 3° off vertical.
            Rule("straight down", Vector3.down + flat * 0.05f);
            Rule("into the sky", Vector3.up);
            Result("aim rules: " + string.Join(", ", rules));

            // After the rides the shooter may no longer be in the hand, so the recorded slot is
            // equipped again.
            item = me.data.currentItem;
            if (item == null || item.itemID != Zipline.ItemId)
            {
                me.refs.items.EquipSlot(Optionable<byte>.Some(slot));
                yield return new WaitForSecondsRealtime(1.5f);
                item = me.data.currentItem;
            }
            shooter = item != null ? item.GetComponent<ZiplineShooter>() : null;
            if (me.data.passedOut || me.data.dead) Note("BAD: the scout is " + (me.data.dead ? "dead" : "passed out"));
            if (shooter == null)
            {
                Result("BAD: not in the hand for the last shots");
            }
            else
            {
                // two more shots, each in a new direction, two attempts each
                int fired = 0;
                // Directions already used; a new shot must be more than 8° from each of them, and
                // if no swept direction qualifies, d2 stays dir.
                var goodDirs = new List<Vector3> { dir };
                // Two more shots, each with up to two attempts; an attempt counts as fired when
                // the cable count goes up, and the first success ends that shot's attempts.
                for (int place = 0; place < 2; place++)
                {
                    for (int attempt = 0; attempt < 2; attempt++)
                    {
                        yield return new WaitForSecondsRealtime(0.8f);
                        Vector3 aimFrom = MainCamera.instance.transform.position;
                        var shots2 = Sweep(me);
                        Vector3 d2 = dir;
                        // the first direction more than 8° away from every one fired so far
                        foreach (var cand in shots2)
                            if (goodDirs.All(g => Vector3.Angle(g, cand.dir) > 8f)) { d2 = cand.dir; break; }
                        int ropesBefore = UnityEngine.Object.FindObjectsByType<ZiplineRope>(FindObjectsSortMode.None).Length;
                        yield return LookAt(me, aimFrom + d2 * 30f, 0.5f);
                        bool usable2 = item != null && item.CanUsePrimary();
                        string why0 = shooter != null ? shooter.LastWhy : "-";
                        // Same hold and aim timing as the first shot, with the use time taken as
                        // 0.8: a hold of 1.15 s inside an aim of 0.5 s plus 1.7 s.
                        HoldPrimaryUntil = Time.time + 0.8f + 0.35f;
                        yield return LookAt(me, aimFrom + d2 * 30f, 1.7f);
                        if (UnityEngine.Object.FindObjectsByType<ZiplineRope>(FindObjectsSortMode.None).Length > ropesBefore)
                        {
                            fired++;
                            goodDirs.Add(d2);
                            break;
                        }
                        else
                            Note($"shot {place + 2} attempt {attempt + 1} did not fire: usable before {usable2} ({why0}), now '{(shooter != null ? shooter.LastWhy : "-")}', grounded {me.data.isGrounded}, shots left {(shooter != null ? shooter.UsesLeft() : -9)}");
                    }
                }
                yield return new WaitForSecondsRealtime(2f);
                // The shooter counts as used up when no slot holds id 52760 and the hand does not
                // hold it either.
                bool used3 = SlotOf(me) == byte.MaxValue && (me.data.currentItem == null || me.data.currentItem.itemID != Zipline.ItemId);
                Result($"shots 2 and 3: {fired}/2 fired; then used up: {(used3 ? "ok" : "BAD: still there")}");
                DevTools.Shot("zipline_three_cables", launch + Vector3.up * 6f - dir * 8f, launch + dir * 30f, 1600, 900);
            }

            // --- suitcases: force the draw and look for the zipline shooter; a
            // legendary one must not hold it ------------------------------------
            var loot = city.Root.transform.Find("Loot");
            // The first closed non-legendary suitcase and the first closed legendary one under the
            // city's Loot child; each is checked separately below.
            var chest = loot != null ? loot.GetComponentsInChildren<Luggage>().FirstOrDefault(l => !l.IsOpen && !Loot.IsLegendary(l)) : null;
            var legendary = loot != null ? loot.GetComponentsInChildren<Luggage>().FirstOrDefault(l => !l.IsOpen && Loot.IsLegendary(l)) : null;
            if (legendary == null)
                Result("legendary suitcase: none closed in this city (nothing to check)");
            else
            {
                Vector3 at = legendary.transform.position;
                DevTools.WarpLocal(at + legendary.transform.forward * 1.6f + Vector3.up * 1.2f);
                yield return new WaitForSecondsRealtime(2.5f);
                // DevForceChest is set only around the open call and the 2 s that follow, then
                // cleared; Run clears it again if the run ends in between.
                Zipline.DevForceChest = true;
                legendary.Interact_CastFinished(me);
                yield return new WaitForSecondsRealtime(2f);
                Zipline.DevForceChest = false;
                // Every item within 4 units of the suitcase counts as its contents, and none of
                // them may carry the shooter's id.
                var near = UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None).Where(it => Vector3.Distance(it.transform.position, at) < 4f).ToList();
                bool inside = near.Any(it => it.itemID == Zipline.ItemId);
                Result($"legendary suitcase '{legendary.name}' (forced): {(inside ? "BAD: a zipline shooter inside" : "no zipline shooter, ok")}; items: {string.Join(", ", near.Select(it => it.name.Replace("(Clone)", "")))}");
            }
            if (chest == null)
                Result("suitcase: no closed city suitcase");
            else
            {
                Vector3 at = chest.transform.position;
                DevTools.WarpLocal(at + chest.transform.forward * 1.6f + Vector3.up * 1.2f);
                yield return new WaitForSecondsRealtime(2.5f);
                Zipline.DevForceChest = true;
                chest.Interact_CastFinished(me);
                yield return new WaitForSecondsRealtime(2f);
                Zipline.DevForceChest = false;
                // The ordinary suitcase passes if an item with the shooter's id lies within 4
                // units after opening.
                var found = UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None).FirstOrDefault(it => it.itemID == Zipline.ItemId && Vector3.Distance(it.transform.position, at) < 4f);
                Result($"suitcase '{chest.name}' (forced): {(found != null ? $"zipline shooter inside, ok ({found.itemState})" : "BAD: none")}");
                if (found != null)
                {
                    Vector3 fc = found.Center();
                    DevTools.Shot("zipline_suitcase", fc + chest.transform.forward * 1.4f + Vector3.up * 1.1f, fc, 1600, 900);
                }
            }
        }
    }
}
