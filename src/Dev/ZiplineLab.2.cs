/*
 * Runs a scripted in-game check of the zipline item as a coroutine, sending pass/fail lines to a
 * caller's callback and a shared summary, and saving screenshots and a text dump under the dev
 * dump folder. Run steps Body by hand so that an exception in any step ends the pass with a
 * failure note, then resets the lab flags, the forced suitcase loot and the scout's health in
 * every case. Body runs its checks in a fixed order, and later steps reuse what earlier ones
 * found: the launch spot and direction from the sweep, the cable from the first shot, and the
 * hotbar slot. Grab, LookAt and Sweep are the shared helpers, and HoldPrimaryUntil and TapInteract
 * are flags that this class only sets and resets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;
using LostCity.Game;

namespace LostCity.Dev
{
    /// <summary>
    /// In-game pass over the zipline: registration, a shot sweep for a
    /// launch spot, the shooter in hand, stowed and on the floor, the first
    /// shot and the ride (stamina), letting go, the F6 warp while riding,
    /// the aim rules, the remaining shots and the suitcase loot. Results go
    /// to the summary, screenshots to DevDump/shots.
    /// </summary>
    public static class ZiplineLab
    {
        /// <summary>
        /// Runs the whole pass for a caller that yields on it. Every progress and result line goes
        /// to note, and the final summary joins all Result lines with semicolons.
        /// </summary>
        public static IEnumerator Run(Action<string> note)
        {
            // Kept in a static field so Note and Result, called from the nested iterators, reach
            // the same callback without it being passed down.
            _note = note;
            // Cleared first, so the summary lists only this run's results.
            Summary.Clear();
            var body = Body();
            while (true)
            {
                bool next;
                // Body is stepped by hand rather than yielded whole, because C# forbids a yield
                // return inside a try block that has a catch. Only MoveNext is guarded, so an
                // exception from any step ends the loop with a FAILED note.
                try { next = body.MoveNext(); }
                catch (Exception ex)
                {
                    note("zipline: FAILED: " + ex);
                    break;
                }
                if (!next) break;
                // Passes on whatever Body yields (real-time waits, null frames or nested iterators
                // such as LookAt), so the caller's coroutine runner does the waiting.
                yield return body.Current;
            }

            // This cleanup runs after a normal end, an early yield break or an exception alike. A
            // held primary action, a pending interact tap or forced suitcase loot therefore never
            // outlives the pass.
            HoldPrimaryUntil = -1f;
            TapInteract = false;
            Zipline.DevForceChest = false;
            PlayTools.Heal();
            note("zipline summary: " + string.Join("; ", Summary));
        }

        /// <summary>
        /// Prefixes each line with "zipline: " and does nothing until Run has stored a callback.
        /// </summary>
        static void Note(string s) => _note?.Invoke("zipline: " + s);

        /// <summary>
        /// Result lines go both to the summary and to the running notes. Plain Note lines reach
        /// only the notes.
        /// </summary>
        static void Result(string s)
        {
            Summary.Add(s);
            Note(s);
        }

        static IEnumerator Body()
        {
            // The dump runs first, and a failure there is only noted, so a broken reflection pass
            // cannot stop the live checks.
            try { Dump(_note); }
            catch (Exception ex) { Note("dump failed: " + ex.Message); }

            Zipline.EnsureRegistered();
            var db = Zorro.Core.SingletonAsset<ItemDatabase>.Instance;
            // Checks that ID 52760 maps to the registered prefab object itself, not merely that
            // some item holds that ID.
            bool inDb = db != null && db.itemLookup.TryGetValue((ushort)52760, out var first)
                        && first == Zipline.ItemPrefab;
            // The pattern "is var pool" matches even a null result, so the explicit null check is
            // what rejects a prefab pool that is not a DefaultPool. Both the item path and the
            // cable name must be in its cache.
            bool inPool = Photon.Pun.PhotonNetwork.PrefabPool as DefaultPool is var pool
                          && pool != null && pool.ResourceCache.ContainsKey("0_Items/LostCityZipline")
                          && pool.ResourceCache.ContainsKey("LostCityZiplineRope");
            Result($"registered {Zipline.Ready}, in the item database {inDb}, in the prefab pool {inPool}, name '{(Zipline.ItemPrefab != null ? Zipline.ItemPrefab.GetName() : "-")}', cable '{LocalizedText.GetText("LOSTCITY ZIPLINE", true)}', prompt '{LocalizedText.GetText("LOSTCITY RIDE", true)}'");
            // Without registration nothing else can run, so the summary then holds only this one
            // line.
            if (!Zipline.Ready) yield break;
            SaveIcon(Zipline.ItemPrefab.UIData.icon, "zipline_icon");

            var city = CityRuntime.Current;
            var c = Character.localCharacter;
            if (city == null || c == null) { Result("no city or no scout"); yield break; }
            PlayTools.Heal();

            // 1. Shot sweep from the highest route nodes: the best direction
            // found while standing on the ground picks the launch spot.
            Vector3 standPoint = default, bestDir = default;
            Zipline.Shot bestShot = default;
            float best = 0f;
            // Takes the 14 highest route nodes, highest first. OrderByDescending is stable, so
            // nodes of equal height keep their layout order.
            var spots = city.Layout.RouteNodes.OrderByDescending(n => n.y).Take(14).ToList();
            foreach (var node in spots)
            {
                // Warps 1.5 above the node and allows 2.5 s of real time to land. A spot where the
                // scout is not grounded by then is skipped, because the sweep is meant to be taken
                // standing.
                DevTools.WarpLocal(city.Frame.ToWorld(node) + Vector3.up * 1.5f);
                yield return new WaitForSecondsRealtime(2.5f);
                if (!c.data.isGrounded) continue;

                var sweep = Sweep(c);
                // Only the top entry of each sweep counts, and best starts at 0, so a spot must
                // score above zero to be chosen. For example, a shot of length 40 with a 20° drop
                // scores 40, but with a 5° drop it scores 20.
                if (sweep.Count > 0 && sweep[0].Item3 > best)
                {
                    (bestDir, bestShot, best) = sweep[0];
                    // The scout's centre after landing becomes the launch spot, not the node
                    // itself. Every later warp returns to this point.
                    standPoint = c.Center;
                }
                // The search stops once a score of 90 is reached. That takes a length of 90 inside
                // the 8 to 35° band, or 180 outside it.
                if (best >= 90f) break;
            }
            PlayTools.Heal();
            if (best <= 0f)
            {
                Result("BAD: no launch spot found");
                yield break;
            }
            // Warps just above the recorded centre and waits for the landing before the shooter is
            // handed over.
            DevTools.WarpLocal(standPoint + Vector3.up * 0.6f);
            yield return new WaitForSecondsRealtime(2.5f);
            Note($"launch spot {standPoint}, shot {bestShot.Length:F1} long, {bestShot.Drop:F0}° down");
            PlayTools.GiveZipline();
            yield return new WaitForSecondsRealtime(2.5f);

            // 2. In hand: aim view, hotbar and third person shots.
            var hand = c.data.currentItem;
            // Same ID as the database check above.
            bool inHand = hand != null && hand.itemID == 52760;
            var probe = hand != null ? hand.GetComponent<ZiplineShooter>() : null;
            // -9 marks a missing shooter component, so it cannot pass for a real count. A fresh
            // shooter must report exactly 3.
            int left = probe != null ? probe.UsesLeft() : -9;
            Result($"in hand {inHand} ('{(hand != null ? hand.GetItemName() : "-")}'), shots {left} ({(left == 3 ? "ok" : "BAD")})");
            if (!inHand || probe == null) yield break;
            // Holds the view along the best swept direction for 0.8 s, so the aim view has settled
            // before the capture.
            yield return LookAt(c, MainCamera.instance.transform.position + bestDir * 30f, 0.8f);
            HudShot("zipline_in_hand_aim");
            yield return HotbarCrop("zipline_in_hand_hotbar");
            // Looks level ahead and 2 down at a distance of 10, giving a first-person capture that
            // differs from the aim view.
            yield return LookAt(c, MainCamera.instance.transform.position + c.data.lookDirection_Flat * 10f + Vector3.down * 2f, 0.8f);
            HudShot("zipline_in_hand");
            var handPos = hand.transform.position;
            var look = c.data.lookDirection_Flat;
            // Crossing up with the flat look direction gives a horizontal sideways vector. The two
            // third-person cameras are offset along it, away from the hand and the body.
            var side = Vector3.Cross(Vector3.up, look).normalized;
            DevTools.Shot("zipline_in_hand_3p", handPos + look * 1.6f + side * 0.9f + Vector3.up * 0.35f, handPos, 1600, 900);
            DevTools.Shot("zipline_scout_3p", c.Center + look * 3.2f + side * 1.4f
                + Vector3.up * 0.8f, c.Center + Vector3.up * 0.2f, 1600, 900);

            // 3. Stowed in the inventory, and a spare dropped on the floor.
            byte slot = SlotOf(c);
            // SlotOf returns 255 when no slot holds the shooter. Equipping None empties the hand,
            // so the next captures show the shooter stowed.
            c.refs.items.EquipSlot(Zorro.Core.Optionable<byte>.None);
            yield return LookAt(c, MainCamera.instance.transform.position + c.data.lookDirection_Flat * 10f + Vector3.up * 1.5f, 2.5f);
            HudShot("zipline_inventory");
            yield return HotbarCrop("zipline_inventory_hotbar");
            var drop = c.Center + c.data.lookDirection_Flat * 1.8f + Vector3.up * 0.5f;
            // Spawns a second shooter 1.8 ahead and 0.5 up at 70° yaw, used only for the floor
            // pictures and the height report. The 3 s wait lets it settle.
            var dropped = PhotonNetwork.InstantiateItemRoom("LostCityZipline", drop, Quaternion.Euler(0, 70, 0), true);
            yield return new WaitForSecondsRealtime(3f);
            if (dropped != null)
            {
                var di = dropped.GetComponent<Item>();
                var at = di.Center();
                var fwd = c.data.lookDirection_Flat;
                var right = Vector3.Cross(Vector3.up, fwd).normalized;
                DevTools.Shot("zipline_on_floor", at - fwd * 1.3f + right * 0.8f + Vector3.up * 1.0f, at, 1600, 900);
                DevTools.Shot("zipline_on_floor_wide", at - fwd * 3.2f + right * 2f + Vector3.up * 2.2f, at, 1600, 900);
                // Reports the resting height relative to the launch centre. For example, -0.90
                // means the item lies 0.9 below the scout's centre.
                Result($"on the floor: '{di.name}' state {di.itemState}, {di.Center().y - standPoint.y:F2} from the scout's centre");
            }
            // Re-equips the slot found before stowing. Hand and probe are then read afresh rather
            // than reused.
            c.refs.items.EquipSlot(Zorro.Core.Optionable<byte>.Some(slot));
            yield return new WaitForSecondsRealtime(1.5f);
            hand = c.data.currentItem;
            probe = hand != null ? hand.GetComponent<ZiplineShooter>() : null;
            if (probe == null) { Result("BAD: could not take it back into the hand"); yield break; }

            // 4. 1st shot in the swept direction.
            var sweep2 = Sweep(c);
            // The sweep is repeated from where the scout stands now, and its top direction
            // replaces bestDir for the first shot.
            if (sweep2.Count == 0)
            {
                Result($"BAD: no shot from where the scout stands ({c.Center})");
                yield break;
            }
            bestDir = sweep2[0].Item1;
            Note($"aiming: {sweep2[0].Item2.Length:F1} long, {sweep2[0].Item2.Drop:F0}° down ({sweep2.Count} good directions)");
            // Records every existing cable, so the new one can be found afterwards as the only one
            // missing from this set.
            var before = new HashSet<ZiplineRope>(UnityEngine.Object.FindObjectsByType<ZiplineRope>(FindObjectsSortMode.None));
            yield return LookAt(c, MainCamera.instance.transform.position + bestDir * 30f, 0.6f);
            // Usability is read once after aiming. A false result is only noted with the shooter's
            // reason, and the shot is still tried.
            bool usable = hand.CanUsePrimary();
            if (!usable) Note("aim not usable: " + probe.LastWhy);
            HudShot("zipline_aim");
            // The hold lasts the item's primary use time plus 0.35 s. The LookAt after it runs
            // 0.55 s longer than the hold, so the aim stays fixed through the release and a little
            // after.
            HoldPrimaryUntil = Time.time + hand.usingTimePrimary + 0.35f;
            yield return LookAt(c, MainCamera.instance.transform.position + bestDir * 30f, hand.usingTimePrimary + 0.9f);
            var rope = UnityEngine.Object.FindObjectsByType<ZiplineRope>(FindObjectsSortMode.None).FirstOrDefault(r => !before.Contains(r));
            // The drop angle is the arcsine of the height difference over the straight length. For
            // example, From 10 above To over a length of 40 gives asin(0.25), about 14°. The angle
            // is negative when To is higher.
            Result($"1st shot: usable {usable}, cable {(rope != null ? $"{Vector3.Distance(rope.From, rope.To):F1} long, {Mathf.Asin((rope.From.y - rope.To.y) / Vector3.Distance(rope.From, rope.To)) * Mathf.Rad2Deg:F0}° down, built {rope.Built}" : "BAD: none")}, shots left {probe.UsesLeft()}");
            if (rope == null) yield break;

            // 5. The cable from the side, from the top and at its end.
            var vineComp = rope.GetComponent<JungleVine>();
            // The midpoint, axis and horizontal across vector place three cameras: beside the
            // middle at 0.6 of the span, behind the start looking along the cable, and short of
            // the end looking at it.
            var mid = (rope.From + rope.To) * 0.5f;
            var axis = (rope.To - rope.From).normalized;
            var across = Vector3.Cross(Vector3.up, axis).normalized;
            float span = Vector3.Distance(rope.From, rope.To);
            DevTools.Shot("zipline_cable_side", mid + across * span * 0.6f + Vector3.up * 4f, mid, 1600, 900);
            DevTools.Shot("zipline_cable_top", rope.From - axis * 3f + across * 1.5f + Vector3.up * 2.5f, rope.From + axis * 6f, 1600, 900);
            DevTools.Shot("zipline_cable_end", rope.To - axis * 4f + across * 2f + Vector3.up * 1.2f, rope.To, 1600, 900);

            // 6. Riding the fresh cable, prompt recorded.
            yield return Grab(c, rope, vineComp, "zipline_prompt");
            // The grab records the prompt capture. A grab that fails even with the direct fallback
            // ends the pass.
            if (!Riding(c, vineComp)) { Result("BAD: could not grab the cable"); yield break; }

            // Stamina must not drop while riding; shots once the rider has
            // gone a good way along the cable.
            float t0 = Time.time, pos0 = c.data.vinePercent;
            // Progress at the grab is kept so the riding pictures wait for a 0.35 change. Stamina
            // is set to 0.6 so that any loss shows, and the ride passes only if the lowest value
            // seen stays at or above 0.599.
            c.data.currentStamina = 0.6f;
            float low = 1f, high = 0f;
            // Injury before the ride, compared after the manual let-go at the end.
            float injury0 = c.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury);
            bool rideShot = false;
            // Samples each frame until the scout is off the cable, 30 s have passed, or the ride
            // reports an end starting with "arrived".
            while (Riding(c, vineComp) && Time.time - t0 < 30f && !ZiplineRide.DevEnd.StartsWith("arrived", StringComparison.Ordinal))
            {
                low = Mathf.Min(low, c.data.currentStamina);
                high = Mathf.Max(high, c.data.currentStamina);
                // Uses the absolute change, so progress counts in either direction along the vine.
                // The pictures are taken once.
                if (!rideShot && Mathf.Abs(c.data.vinePercent - pos0) > 0.35f)
                {
                    rideShot = true;
                    var along = (rope.To - rope.From).normalized;
                    var sideways = Vector3.Cross(Vector3.up, along).normalized;
                    DevTools.Shot("zipline_riding_side", c.Center + sideways * 6f + along * 2f + Vector3.up * 1.5f, c.Center, 1600, 900);
                    DevTools.Shot("zipline_riding_behind", c.Center - along * 6f + sideways * 1.5f + Vector3.up * 2.5f, c.Center + along * 4f, 1600, 900);
                    HudShot("zipline_riding_fp");
                }
                yield return null;
            }
            float dt = Time.time - t0;
            // The sign of Downhill picks the end the rider should reach: To when positive,
            // otherwise From.
            var riderEnd = rope.Downhill > 0f ? rope.To : rope.From;
            bool arrived = ZiplineRide.DevEnd.StartsWith("arrived", StringComparison.Ordinal);
            // Waits 2 s to see whether the scout stays hanging at the end. Stamina is sampled
            // again, so a loss during that time also fails the check.
            yield return new WaitForSecondsRealtime(2f);
            low = Mathf.Min(low, c.data.currentStamina);
            bool stillOn = Riding(c, vineComp);
            var endAxis = (rope.To - rope.From).normalized;
            var endSide = Vector3.Cross(Vector3.up, endAxis).normalized;
            DevTools.Shot("zipline_at_end", c.Center + endSide * 5f - endAxis * 3f + Vector3.up * 1.5f, c.Center, 1600, 900);
            HudShot("zipline_at_end_fp");
            string fate = stillOn
                ? $"still hanging at the end, ok ({Vector3.Distance(c.Center, riderEnd):F1} from the cable's end, moving {c.data.avarageVelocity.magnitude:F1})"
                : $"off the cable ({ZiplineRide.DevEnd}), grounded {c.data.isGrounded}";
            Result($"ride: {ZiplineRide.DevEnd} after {dt:F1} s ({(arrived ? "ok" : "BAD")}), top speed {ZiplineRide.DevTopSpeed:F1}, max lag {ZiplineRide.DevMaxLag:F2}; " +
                $"2 s later {fate}; stamina {low:F3}..{high:F3} (set 0.600: {(low >= 0.599f ? "no loss, ok" : "BAD: lost stamina")})");
            if (stillOn)
            {
                // The manual way off at the end: the interact prompt, not a walk.
                TapInteract = true;
                // Taps interact and allows 0.5 s for the scout to let go, then warps back to the
                // launch spot so the injury can be compared with the value before the ride.
                yield return new WaitForSecondsRealtime(0.5f);
                Note("at the end, interact: " + (!Riding(c, vineComp) ? "let go, ok" : "BAD: still hanging") + $" ({ZiplineRide.DevEnd})");
                DevTools.WarpLocal(standPoint + Vector3.up * 0.6f);
                yield return new WaitForSecondsRealtime(2f);
                float injuryAfter = c.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury);
                Note($"after letting go at the end: back at the launch spot, injury {injury0:F2} -> {injuryAfter:F2}, grounded {c.data.isGrounded}");
            }
            PlayTools.Heal();
            yield return new WaitForSecondsRealtime(1f);
            // Heals every 0.5 s for up to 15 s of real time until the scout is fully conscious, so
            // a knock-out at the end does not spoil the next grab.
            float deadline = Time.realtimeSinceStartup + 15f;
            while (!c.data.fullyConscious && Time.realtimeSinceStartup < deadline)
            {
                PlayTools.Heal();
                yield return new WaitForSecondsRealtime(0.5f);
            }
            yield return new WaitForSecondsRealtime(1f);
            ShotPlayer("zipline_after_ride");

            // 7. Grab the cable again and let go halfway with the interact prompt.
            DevTools.WarpLocal(standPoint + Vector3.up * 0.6f);
            yield return new WaitForSecondsRealtime(2.5f);
            yield return Grab(c, rope, vineComp, null);
            if (!Riding(c, vineComp)) Result("BAD: second grab failed");
            else
            {
                // Rides 1.2 s before letting go, so the release happens partway along rather than
                // at the grab point.
                yield return new WaitForSecondsRealtime(1.2f);
                // Progress at the release point.
                float percentAtRelease = c.data.vinePercent;
                // Progress at the release goes into the result. Afterwards only the climbing flag
                // is checked, not which vine is held.
                TapInteract = true;
                yield return new WaitForSecondsRealtime(0.4f);
                bool letButton = !c.data.isVineClimbing;
                Result($"let go with interact: {(letButton ? "ok" : "BAD: still riding")} ({ZiplineRide.DevEnd}, was at {percentAtRelease:F2})");
                yield return new WaitForSecondsRealtime(3f);
                PlayTools.Heal();
            }

            // 8. F6 while riding: the warp must take the scout off the cable
            // and to the start point.
            DevTools.WarpLocal(standPoint + Vector3.up * 0.6f);
            yield return new WaitForSecondsRealtime(2.5f);
            yield return Grab(c, rope, vineComp, null);
            if (!Riding(c, vineComp)) Result("BAD: grab for the F6 check failed");
            else
            {
                yield return new WaitForSecondsRealtime(1.2f);
                // WarpEveryone's return value is reported as the number of scouts sent.
                int before3 = HostWarp.WarpEveryone();
                yield return new WaitForSecondsRealtime(4f);
                // Passes only when the scout is off the cable and within 3 of the layout's start
                // point, converted to world space.
                float backGap = Vector3.Distance(c.Center, city.Frame.ToWorld(city.Layout.StartPoint));
                bool backOk = !c.data.isVineClimbing && backGap < 3f;
                Result($"F6 while riding: {before3} scout(s) sent, {(!c.data.isVineClimbing ? "off the cable" : "still on the cable")}, {backGap:F1} from the Shore campfire spot, grounded {c.data.isGrounded} ({(backOk ? "ok" : "BAD")})");
            }
            PlayTools.Heal();

            // 9. Aim rules from the launch spot.
            DevTools.WarpLocal(standPoint + Vector3.up * 0.6f);
            yield return new WaitForSecondsRealtime(2.5f);
            // A fresh sweep from the launch spot. If it finds nothing, bestDir keeps the direction
            // from the first shot.
            var sweep3 = Sweep(c);
            if (sweep3.Count > 0) bestDir = sweep3[0].Item1;
            var eye = MainCamera.instance.transform.position;
            // The horizontal part of bestDir is the base for the level, upward and downward
            // probes.
            var flat = new Vector3(bestDir.x, 0f, bestDir.z).normalized;
            var rules = new List<string>();
            // Each probe runs the real aim test and records ok or the test's reason, adding length
            // and drop whenever the test measured a length.
            void Check(string what, Vector3 dir)
            {
                bool ok = Zipline.Aim(c, eye, dir.normalized, out var found);
                rules.Add(what + ": " + (ok ? "ok" : found.Why) + (found.Length > 0f ? $" ({found.Length:F0} long, {found.Drop:F0}°)" : ""));
            }
            Check("the found shot", bestDir);
            Check("level", flat);
            // Adding 0.27 up to a unit horizontal vector tilts it by about atan(0.27), roughly
            // 15°.
            Check("15° up", flat + Vector3.up * 0.27f);
            // The small horizontal part keeps this direction from being exactly vertical.
            Check("straight down", Vector3.down + flat * 0.05f);
            Check("into the sky", Vector3.up);
            Result("aim rules: " + string.Join(", ", rules));

            // 10. Shots 2 and 3, each in a direction not used yet, after
            // which the shooter must be used up.
            hand = c.data.currentItem;
            // The shooter may have left the hand during the earlier steps, so it is re-equipped
            // from the slot found before stowing.
            if (hand == null || hand.itemID != 52760)
            {
                c.refs.items.EquipSlot(Zorro.Core.Optionable<byte>.Some(slot));
                yield return new WaitForSecondsRealtime(1.5f);
                hand = c.data.currentItem;
            }
            probe = hand != null ? hand.GetComponent<ZiplineShooter>() : null;
            if (c.data.passedOut || c.data.dead)
                Note("BAD: the scout is " + (c.data.dead ? "dead" : "passed out"));
            if (probe == null) Result("BAD: not in the hand for the last shots");
            else
            {
                int fired = 0;
                // The two shots must avoid bestDir and each other. A swept direction counts as new
                // only if it is more than 8° from every direction already used.
                var aimed = new List<Vector3> { bestDir };
                for (int shotNo = 0; shotNo < 2; shotNo++)
                {
                    // Up to two attempts per shot. A shot counts as fired when the number of
                    // cables rises.
                    for (int attempt = 0; attempt < 2; attempt++)
                    {
                        yield return new WaitForSecondsRealtime(0.8f);
                        var shotEye = MainCamera.instance.transform.position;
                        // Falls back to bestDir when every swept direction lies within 8° of one
                        // already used.
                        var aim = bestDir;
                        foreach (var option in Sweep(c))
                        {
                            if (aimed.All(u => Vector3.Angle(u, option.Item1) > 8f))
                            {
                                aim = option.Item1;
                                break;
                            }
                        }
                        int ropesBefore = UnityEngine.Object.FindObjectsByType<ZiplineRope>(FindObjectsSortMode.None).Length;
                        yield return LookAt(c, shotEye + aim * 30f, 0.5f);
                        bool usableBefore = hand != null && hand.CanUsePrimary();
                        string why = probe != null ? probe.LastWhy : "-";
                        // The hold here is a fixed 0.8 + 0.35 s rather than the item's use time.
                        // The following 1.7 s LookAt outlasts it by 0.55 s.
                        HoldPrimaryUntil = Time.time + 0.8f + 0.35f;
                        yield return LookAt(c, shotEye + aim * 30f, 1.7f);
                        if (UnityEngine.Object.FindObjectsByType<ZiplineRope>(FindObjectsSortMode.None).Length > ropesBefore)
                        {
                            fired++;
                            aimed.Add(aim);
                            break;
                        }
                        Note($"shot {shotNo + 2} attempt {attempt + 1} did not fire: usable before {usableBefore} ({why}), now '{(probe != null ? probe.LastWhy : "-")}', " +
                            $"grounded {c.data.isGrounded}, shots left {(probe != null ? probe.UsesLeft() : -9)}");
                    }
                }
                yield return new WaitForSecondsRealtime(2f);
                // Used up means no slot holds ID 52760 and the hand does not hold it either.
                bool usedUp = SlotOf(c) == 255 && (c.data.currentItem == null || c.data.currentItem.itemID != 52760);
                Result($"shots 2 and 3: {fired}/2 fired; then used up: {(usedUp ? "ok" : "BAD: still there")}");
                DevTools.Shot("zipline_three_cables", standPoint + Vector3.up * 6f - bestDir * 8f, standPoint + bestDir * 30f, 1600, 900);
            }

            // 11. A closed city suitcase, forced to hold a zipline shooter.
            var loot = city.Root.transform.Find("Loot");
            // Takes the first unopened suitcase under the city root's Loot child, in hierarchy
            // order.
            var lugg = loot != null ? loot.GetComponentsInChildren<Luggage>().FirstOrDefault(l => !l.IsOpen) : null;
            if (lugg == null) { Result("suitcase: no closed city suitcase"); yield break; }
            var was = lugg.transform.position;
            // Stands 1.6 in front of the suitcase and 1.2 up before opening it.
            DevTools.WarpLocal(was + lugg.transform.forward * 1.6f + Vector3.up * 1.2f);
            yield return new WaitForSecondsRealtime(2.5f);
            // The loot is forced only around the open call and its 2 s wait, then switched off
            // again.
            Zipline.DevForceChest = true;
            lugg.Interact_CastFinished(c);
            yield return new WaitForSecondsRealtime(2f);
            Zipline.DevForceChest = false;
            // Any item with ID 52760 within 4 of the suitcase's position counts as what it
            // produced.
            var spare = UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None).FirstOrDefault(it =>
                it.itemID == 52760 && Vector3.Distance(it.transform.position, was) < 4f);
            Result($"suitcase '{lugg.name}' (forced): " + (spare != null ? $"zipline shooter inside, ok ({spare.itemState})" : "BAD: none"));
            if (spare != null)
            {
                var at = spare.Center();
                DevTools.Shot("zipline_suitcase", at + lugg.transform.forward * 1.4f + Vector3.up * 1.1f, at, 1600, 900);
            }
        }

        /// <summary>
        /// Looks at a point on the cable near its start, grabs it with the
        /// interact prompt and falls back to a direct grab if that fails.
        /// </summary>
        static IEnumerator Grab(Character c, ZiplineRope rope, JungleVine vine, string promptShot)
        {
            var axis = (rope.To - rope.From).normalized;
            // Aims 1.8 vine-length units from the start, clamped to the vine. When Downhill is
            // negative the point is measured back from the far end instead.
            var stand = vine.GetPosition(Mathf.Clamp01(1.8f * vine.LengthFactor()), 1, 1);
            if (rope.Downhill < 0f) stand = vine.GetPosition(1f - 1.8f * vine.LengthFactor(), 1, 1);
            yield return LookAt(c, stand, 0.6f);
            // Notes whether the interaction system's best target is this vine, and if so records
            // its prompt text.
            var hovered = Interaction.instance != null ? Interaction.instance.bestInteractable : null;
            bool hover = hovered == vine;
            string text = hover ? vine.GetInteractionText() + " / " + vine.GetName() : "-";
            if (promptShot != null) HudShot(promptShot);
            // Two frames plus 0.2 s give the tap time to be handled before riding is checked.
            TapInteract = true;
            yield return null;
            yield return null;
            yield return new WaitForSecondsRealtime(0.2f);
            bool viaInteract = Riding(c, vine);
            // If the tap did not attach the scout, Interact is called directly so the later steps
            // can still run. The note says which way worked.
            if (!viaInteract)
            {
                vine.Interact(c);
                yield return new WaitForSecondsRealtime(0.3f);
            }
            Note($"grab: hovered {hover} ('{text}'), {(viaInteract ? "grabbed with interact" : Riding(c, vine) ? "grabbed directly (interact did not)" : "BAD: not holding")}");
        }

        /// <summary>
        /// True only while climbing this cable's vine, so holding any other vine does not count.
        /// </summary>
        static bool Riding(Character c, JungleVine v) => c.data.isVineClimbing && c.data.heldVine == v;

        /// <summary>
        /// Keeps the scout's view on a world point for a while.
        /// </summary>
        static IEnumerator LookAt(Character c, Vector3 target, float seconds)
        {
            // Uses real time, so a changed time scale does not stretch the wait.
            float t0 = Time.realtimeSinceStartup;
            while (Time.realtimeSinceStartup - t0 < seconds)
            {
                var cam = Camera.main;
                // Rewrites the look values every frame, aimed from the main camera, or from the
                // head when there is no camera.
                c.data.lookValues = HelperFunctions.DirectionToLook(target - (cam != null ? cam.transform.position : c.Head));
                yield return null;
            }
        }

        /// <summary>
        /// Returns the lowest slot index whose non-empty item prefab has ID 52760, or 255 when none
        /// does.
        /// </summary>
        static byte SlotOf(Character c)
        {
            byte slot = 255;
            var slots = c.player.itemSlots;
            for (int i = 0; i < slots.Length; i++)
                if (slots[i] != null && !slots[i].IsEmpty() && slots[i].prefab != null && slots[i].prefab.itemID == 52760)
                    { slot = (byte)i; break; }
            return slot;
        }

        static IEnumerator HotbarCrop(string name)
        {
            // Waits for the end of the frame, so the capture includes the rendered UI.
            yield return new WaitForEndOfFrame();
            Texture2D shot = null, crop = null;
            try
            {
                shot = ScreenCapture.CaptureScreenshotAsTexture();
                // The crop starts at 74% of the width, is 20% wide and covers the bottom 24%,
                // since GetPixels counts y from the bottom. For a 1920×1080 screen that is x 1420,
                // 384 wide and 259 high.
                int cx = (int)(shot.width * 0.74f), cw = (int)(shot.width * 0.2f), ch = (int)(shot.height * 0.24f);
                crop = new Texture2D(cw, ch, TextureFormat.RGB24, false);
                crop.SetPixels(shot.GetPixels(cx, 0, cw, ch));
                crop.Apply();
                string folder = Path.Combine(DevDump.Folder, "shots");
                Directory.CreateDirectory(folder);
                File.WriteAllBytes(Path.Combine(folder, name + ".png"), crop.EncodeToPNG());
            }
            catch (Exception ex) { Plugin.Log.LogWarning("hotbar crop failed: " + ex.Message); }
            finally
            {
                // Both textures are destroyed even when reading or writing failed.
                if (shot != null) UnityEngine.Object.Destroy(shot);
                if (crop != null) UnityEngine.Object.Destroy(crop);
            }
        }

        static void HudShot(string name)
        {
            try
            {
                string folder = Path.Combine(DevDump.Folder, "shots");
                Directory.CreateDirectory(folder);
                // The engine captures this screenshot at the end of the frame, so the file is
                // written after this call returns.
                ScreenCapture.CaptureScreenshot(Path.Combine(folder, name + ".png"));
            }
            catch (Exception ex) { Plugin.Log.LogWarning("hud shot failed: " + ex.Message); }
        }

        static void ShotPlayer(string name)
        {
            var cam = Camera.main;
            if (cam == null) return;
            // Photographs what the camera faces, looking at a point 10 ahead.
            DevTools.Shot(name, cam.transform.position, cam.transform.position + cam.transform.forward * 10f, 1600, 900);
        }

        /// <summary>
        /// Angle grid from the eye: every direction where the real shot test
        /// passes, also 1.5 degrees below and above, scored by length (halved
        /// outside an 8 to 35 degree drop), best first.
        /// </summary>
        static List<(Vector3, Zipline.Shot, float)> Sweep(Character c)
        {
            var found = new List<(Vector3, Zipline.Shot, float)>();
            // Returns an empty list when there is no camera.
            if (MainCamera.instance == null) return found;
            var eye = MainCamera.instance.transform.position;
            // Tries 36 yaws in 10° steps and 13 downward pitches from 3 to 39°, 468 directions in
            // all. A positive x rotation tilts forward downward.
            for (int yaw = 0; yaw < 360; yaw += 10)
                for (int pitch = 3; pitch <= 40; pitch += 3)
                {
                    var dir = Quaternion.Euler(pitch, yaw, 0f) * Vector3.forward;
                    if (!Zipline.Aim(c, eye, dir, out var fast)) continue;
                    // The neighbours 1.5° shallower and 1.5° steeper must pass too, which drops
                    // directions lying on the edge of the valid area.
                    var sides = Quaternion.Euler(pitch - 1.5f, yaw, 0f) * Vector3.forward;
                    var up = Quaternion.Euler(pitch + 1.5f, yaw, 0f) * Vector3.forward;
                    if (!Zipline.Aim(c, eye, sides, out _)
                        || !Zipline.Aim(c, eye, up, out _)) continue;
                    // The score is the shot length, halved when the drop lies outside 8 to 35°.
                    found.Add((dir, fast,
                        fast.Length * (fast.Drop >= 8f && fast.Drop <= 35f ? 1f : 0.5f)));
                }
            // Sorts by score, highest first.
            found.Sort((a, b) => b.Item3.CompareTo(a.Item3));
            return found;
        }

        /// <summary>
        /// Compared against Time.time. A value of -1 means no hold.
        /// </summary>
        internal static float HoldPrimaryUntil = -1f;

        static readonly List<string> Summary = new List<string>();

        static Action<string> _note;

        /// <summary>
        /// Set by the lab to request an interact tap. Run's cleanup clears it.
        /// </summary>
        internal static bool TapInteract;

        public static void Dump(Action<string> note)
        {
            var sb = new StringBuilder();

            // Every vine item that carries the shooter pieces.
            Item chain = null;
            // Lists every item under 0_Items with a VineShooter, inactive children included. The
            // last one whose vine prefab name contains "Chain" becomes the launcher described
            // below.
            foreach (var item in Resources.LoadAll<Item>("0_Items"))
            {
                var shooter = item.GetComponentInChildren<VineShooter>(true);
                if (shooter == null) continue;
                sb.AppendLine($"VineShooter item: {item.name} id {item.itemID} vinePrefab {(shooter.vinePrefab != null ? shooter.vinePrefab.name : "null")}");
                if (shooter.vinePrefab != null && shooter.vinePrefab.name.IndexOf("Chain", StringComparison.OrdinalIgnoreCase) >= 0)
                    chain = item;
            }

            if (chain != null)
            {
                sb.AppendLine();
                sb.AppendLine("==== chain launcher item " + chain.name);
                Hierarchy(chain.transform, "", sb);
                sb.AppendLine("UIData:");
                Fields(chain.UIData, sb, "  ");
                SaveIcon(chain.UIData.icon, "icon_launcher");
            }

            if (Zipline.ItemPrefab != null)
            {
                sb.AppendLine();
                sb.AppendLine("==== zipline shooter item " + Zipline.ItemPrefab.name);
                Hierarchy(Zipline.ItemPrefab.transform, "", sb);
            }
            if (Zipline.RopePrefab != null)
            {
                sb.AppendLine();
                sb.AppendLine("==== zipline cable " + Zipline.RopePrefab.name);
                Hierarchy(Zipline.RopePrefab.transform, "", sb);
            }

            var db = Zorro.Core.SingletonAsset<ItemDatabase>.Instance;
            if (db != null)
            {
                // Reports the object count, the lookup count and the range of IDs in use.
                var ids = db.itemLookup.Keys.ToList();
                sb.AppendLine();
                sb.AppendLine($"==== ItemDatabase: {db.Objects.Count} objects, {ids.Count} lookup entries, ids {ids.Min()}..{ids.Max()}");
            }

            Directory.CreateDirectory(DevDump.Folder);
            // Overwrites the previous dump on each run.
            File.WriteAllText(Path.Combine(DevDump.Folder, "zipline_dump.txt"), sb.ToString());
            note($"zipline lab: dump written ({sb.Length} chars)");
        }

        static void Hierarchy(Transform t, string indent, StringBuilder sb)
        {
            // One line per transform, indented two spaces for each level of depth.
            sb.AppendLine($"{indent}{t.name} (active {t.gameObject.activeSelf}, layer {LayerMask.LayerToName(t.gameObject.layer)}, local pos {t.localPosition} rot {t.localEulerAngles} scale {t.localScale})");
            foreach (var comp in t.GetComponents<Component>())
            {
                // Null component entries and the Transform itself are skipped. Renderers, mesh
                // filters and scripts each get their own detail.
                if (comp == null || comp is Transform) continue;
                sb.AppendLine(indent + "  [" + comp.GetType().Name + "]");
                if (comp is Renderer r) Renderer(r, sb, indent + "    ");
                else if (comp is MeshFilter mf)
                    sb.AppendLine(indent + "    mesh " + (mf.sharedMesh != null ? $"{mf.sharedMesh.name} {mf.sharedMesh.vertexCount} verts bounds {mf.sharedMesh.bounds}" : "null"));
                else if (comp is MonoBehaviour) Fields(comp, sb, indent + "    ");
            }
            // Recurses into the children depth first, in their hierarchy order.
            foreach (Transform child in t) Hierarchy(child, indent + "  ", sb);
        }

        static void Renderer(Renderer r, StringBuilder sb, string indent)
        {
            sb.AppendLine($"{indent}{r.GetType().Name} on {r.name} enabled {r.enabled} shadows {r.shadowCastingMode}");
            foreach (var m in r.sharedMaterials)
            {
                if (m == null) { sb.AppendLine(indent + "  material null"); continue; }
                sb.AppendLine(indent + "  material " + m.name + " [" + m.shader.name + "]");
                // Colours are printed only for the listed properties that the material has.
                string[] props = { "_Tint", "_BaseColor", "_Color1", "_Color21", "_Color3" };
                foreach (var p in props)
                    if (m.HasProperty(p)) sb.AppendLine($"{indent}    {p} = {m.GetColor(p)}");
            }
        }

        static void Fields(object o, StringBuilder sb, string indent)
        {
            if (o == null) return;
            // Walks up the type chain, stopping before MonoBehaviour or object. DeclaredOnly lists
            // each field once, at the type that declares it.
            for (var type = o.GetType(); type != null && type != typeof(MonoBehaviour) && type != typeof(object); type = type.BaseType)
            {
                foreach (var f in type.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly))
                {
                    // Keeps only fields that are public or carry SerializeField, and skips
                    // delegates.
                    if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    if (typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    object v;
                    // A field whose read throws is skipped.
                    try { v = f.GetValue(o); } catch { continue; }
                    string text;
                    // Unity objects use the engine's null check, so a destroyed object prints as
                    // null. Other values are printed by value, as a list count, or by type name.
                    if (v == null) text = "null";
                    else if (v is UnityEngine.Object uo) text = uo != null ? uo.name + " (" + uo.GetType().Name + ")" : "null";
                    else if (v is string || v.GetType().IsPrimitive || v.GetType().IsEnum || v is Vector3 || v is Vector2 || v is Color) text = v.ToString();
                    else if (v is System.Collections.IList list) text = $"list[{list.Count}]";
                    else text = v.GetType().Name;
                    sb.AppendLine(indent + type.Name + "." + f.Name + " = " + text);
                }
            }
        }

        static void SaveIcon(Texture tex, string name)
        {
            // No icon means no file.
            if (tex == null) return;
            // Read the pixels back through a render texture, since the icon
            // itself may not be readable for EncodeToPNG.
            var temp = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.sRGB);
            // Blits into a temporary sRGB ARGB32 render texture and reads it back while that
            // texture is active. The previous active texture is then restored before the temporary
            // one is released.
            var prev = RenderTexture.active;
            Graphics.Blit(tex, temp);
            RenderTexture.active = temp;
            var readback = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
            readback.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0);
            readback.Apply();
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(temp);
            string folder = Path.Combine(DevDump.Folder, "shots");
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, name + ".png"), readback.EncodeToPNG());
            UnityEngine.Object.Destroy(readback);
        }
    }
}
