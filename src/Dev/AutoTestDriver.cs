/*
 * Drives a whole game session from one coroutine: it waits for the title menu, starts a solo run,
 * loads the configured level through the airport kiosk RPC, then either hands control to the
 * player or walks through a fixed sequence of probes. Each probe warps the local character, waits
 * in real time, reads state back and records a line through Note, which logs it and appends it to
 * a shared report buffer. Run executes Body with its own stack of nested enumerators, so an
 * exception thrown at any depth ends the test with a FAILED line and still reaches Finish. Finish
 * writes the report file and may quit the game, except after play mode.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using LostCity.Game;
using LostCity.Gen;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using Zorro.Core;

namespace LostCity.Dev
{
    /// <summary>
    /// Starts a solo run from the main menu, loads the test level and walks the
    /// checks: the start, dock and end probes, the city's features, water,
    /// missiles, bridges, wear, vines, vending, fireplaces and night cold, with
    /// screenshots and a report at the end. Play mode only sets the scout up and
    /// leaves control to the player.
    /// </summary>
    public sealed class AutoTestDriver : MonoBehaviour
    {
        /// <summary>
        /// Cap for the ascent passed to the island load; PlayAscent uses it when the configured
        /// value is negative or larger than this.
        /// </summary>
        private const int HighestAscent = 8;

        /// <summary>
        /// Set only when play mode hands over control; Finish checks it so that a play session
        /// neither writes the report nor quits the game.
        /// </summary>
        private bool _playing;
        /// <summary>
        /// Shared by every probe through Note; Finish writes it out once as autotest.txt.
        /// </summary>
        private readonly StringBuilder _report = new StringBuilder();

        private void Start()
        {
            // The only coroutine started here; every wait and probe runs inside it.
            StartCoroutine(Run());
        }

        private void Note(string s)
        {
            // The log line carries only the prefix and text; the report line below also gets a
            // timestamp.
            Plugin.Log.LogInfo("[AutoTest] " + s);
            // The timestamp is realtime since startup, right-aligned to seven characters with one
            // decimal, so 12.34 becomes "   12.3s  " before the text.
            _report.AppendLine($"{Time.realtimeSinceStartup,7:F1}s  {s}");
        }

        private IEnumerator WaitFor(Func<bool> cond, float timeout, string what)
        {
            // Real time is used so the timeout keeps counting when the time scale is zero or the
            // game pauses.
            float t0 = Time.realtimeSinceStartup;
            // The condition is polled once per frame; if it already holds on the first check the
            // loop never yields and "ok" is noted with 0.0s.
            while (!cond())
            {
                if (Time.realtimeSinceStartup - t0 > timeout)
                {
                    Note("TIMEOUT waiting for " + what);
                    // The exception leaves this enumerator; Run catches it around MoveNext, notes
                    // FAILED with the message, and ends the test through Finish.
                    throw new TimeoutException(what);
                }
                yield return null;
            }
            Note($"ok: {what} ({Time.realtimeSinceStartup - t0:F1}s)");
        }

        /// <summary>
        /// Evaluated on every access, so the wait conditions always see the current scene name.
        /// </summary>
        private static string Scene => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;

        private IEnumerator Run()
        {
            // A manual stack is used because C# forbids yield return inside a try block with a
            // catch clause; driving MoveNext by hand lets one try/catch cover every nested probe.
            var stack = new Stack<IEnumerator>();
            stack.Push(Body());
            while (stack.Count > 0)
            {
                // Always advances the enumerator on top; when it finishes it is popped and the one
                // below resumes on the next loop pass without losing a frame.
                var body = stack.Peek();
                bool next;
                // Any exception from any depth lands here; the test stops at that point and the
                // report is written.
                try { next = body.MoveNext(); }
                catch (Exception ex) { Note("FAILED: " + ex.Message); Finish(); yield break; }
                if (!next) { stack.Pop(); continue; }
                // A yielded IEnumerator is pushed and run in place like a nested call;
                // CustomYieldInstruction also implements IEnumerator, so those values, such as
                // WaitForSecondsRealtime, are excluded and go to Unity instead.
                if (body.Current is IEnumerator nested && !(body.Current is CustomYieldInstruction)) { stack.Push(nested); continue; }
                // Everything else (null, WaitForSeconds, custom instructions) is handed to Unity,
                // so each wait keeps its usual timing.
                yield return body.Current;
            }
            // Reached only when Body and every nested enumerator finished normally; failures reach
            // Finish through the catch above.
            Finish();
        }

        private IEnumerator Body()
        {
            Note("start, scene " + Scene);
            // Outside play mode the automatic missile alerts are switched off before anything
            // loads; ProbeMissiles fires its own strike later.
            if (!Plugin.AutoPlay.Value) LostCity.Game.MissileStrikes.AutoAlerts = false;

            // Main menu first.
            yield return WaitFor(() => Scene == "Title" && UnityEngine.Object.FindFirstObjectByType<MainMenu>() != null
                && !LoadingScreenHandler.loading, 120f, "main menu");
            // Two seconds of slack after the menu appears before pressing solo.
            yield return new WaitForSecondsRealtime(2f);
            // Looked up again rather than kept from the wait; the condition above has just
            // confirmed that one exists.
            UnityEngine.Object.FindFirstObjectByType<MainMenu>().PlaySoloClicked();
            Note("solo clicked");

            // The airport counts as ready only when the scene, the Photon room, the local
            // character and GameUtils all exist and no loading screen is up.
            yield return WaitFor(() => Scene == "Airport" && PhotonNetwork.InRoom && Character.localCharacter != null
                && !LoadingScreenHandler.loading && GameUtils.instance != null, 120f, "airport");
            yield return new WaitForSecondsRealtime(2f);

            var kiosk = UnityEngine.Object.FindFirstObjectByType<AirportCheckInKiosk>();
            // Throwing here ends the test through Run's catch with "FAILED: no kiosk".
            if (kiosk == null) throw new InvalidOperationException("no kiosk");

            // Test runs load at ascent 0; only play mode picks an ascent, which may also switch a
            // custom run off.
            int ascent = Plugin.AutoPlay.Value ? PlayAscent() : 0;
            // Sent with RpcTarget.All so the island load also runs on this client; the level name
            // is "Level_" followed by the configured value, so a value of 3 loads "Level_3".
            kiosk.photonView.RPC("BeginIslandLoadRPC", RpcTarget.All,
                "Level_" + Plugin.AutoTestLevel.Value, ascent, RunSettings.GetSerializedRunSettings());
            Note("loading Level_" + Plugin.AutoTestLevel.Value + (Plugin.AutoPlay.Value ? $" at ascent {ascent}" : ""));

            // Up to 180 seconds for the gameplay scene, an initialised map and the local
            // character, with loading finished.
            yield return WaitFor(() => GameHandler.IsInGameplayScene && MapHandler.ExistsAndInitialized
                && Character.localCharacter != null && !LoadingScreenHandler.loading, 180f, "island");
            // Let the island settle.
            yield return new WaitForSecondsRealtime(3.5f);

            // Perf mode replaces every other probe, but play mode takes precedence over it.
            if (Plugin.AutoTestPerf.Value && !Plugin.AutoPlay.Value)
            {
                yield return new WaitForSecondsRealtime(5f);
                yield return PerfProbe.Run(Note);
                // Ending Body here makes Run pop it and call Finish, so the perf results are still
                // written to the report.
                yield break;
            }

            // The labs run with slot 2 active.
            if (Plugin.AutoTestLab.Value == "bridges" || Plugin.AutoTestLab.Value == "icon"
                || Plugin.AutoTestLab.Value == "zipline" || Plugin.AutoTestLab.Value == "sounds"
                || Plugin.AutoTestLab.Value == "end" || Plugin.AutoTestLab.Value == "falls"
                || Plugin.AutoTestLab.Value == "milk" || Plugin.AutoTestLab.Value == "milkuv"
                || Plugin.AutoTestLab.Value == "milkdump")
            {
                // In play mode the lab setting is ignored and control falls through to the play
                // block below.
                if (!Plugin.AutoPlay.Value)
                {
                    // Switches to the Tropics segment and waits until CurrentSegmentNumber
                    // matches, then six more seconds before the lab starts.
                    MapHandler.JumpToSegment(Segment.Tropics);
                    yield return WaitFor(() => MapHandler.CurrentSegmentNumber == Segment.Tropics,
                        30f, "slot 2 active");
                    yield return new WaitForSecondsRealtime(6f);
                    // Each lab returns an enumerator that Run executes in place; "falls" uses this
                    // class's own ProbeWaterFalls, and the remaining listed name, "bridges",
                    // reaches the final BridgeLab branch.
                    yield return Plugin.AutoTestLab.Value == "icon" ? IconLab.Run(Note)
                        : Plugin.AutoTestLab.Value == "zipline" ? ZiplineLab.Run(Note)
                        : Plugin.AutoTestLab.Value == "sounds" ? SoundLab.Run(Note)
                        : Plugin.AutoTestLab.Value == "end" ? EndLab.Run(Note)
                        : Plugin.AutoTestLab.Value == "falls" ? ProbeWaterFalls()
                        : Plugin.AutoTestLab.Value == "milk" ? MilkLab.Run(Note)
                        : Plugin.AutoTestLab.Value == "milkuv" ? MilkLab.RunUv(Note)
                        : Plugin.AutoTestLab.Value == "milkdump" ? MilkDump.Run(Note)
                        : BridgeLab.Run(Note);
                    yield break;
                }
            }

            // Play mode: hand out the kit and leave control.
            if (Plugin.AutoPlay.Value)
            {
                // One line with the ascent's title and the Ascents values as they stand after the
                // load, so the log shows what the chosen ascent changed.
                Note($"ascent {Ascents.currentAscent} '{AscentTitle(Ascents.currentAscent)}' (custom run {RunSettings.IsCustomRun}): "
                    + $"hunger x{Ascents.hungerRateMultiplier}, climb stamina x{Ascents.climbStaminaMultiplier}, fall damage x{Ascents.fallDamageMultiplier}, "
                    + $"heavier items {Ascents.itemWeightModifier}, no flare {!Ascents.shouldSpawnFlare}, cold nights {Ascents.isNightCold}, "
                    + $"starting curse {Ascents.startingCurse}, revival curse {Ascents.revivalCurse}, needs Nadir {Ascents.shouldRequireNadir}");
                // The items are handed out with 1.5 seconds of real time between batches, and the
                // chain launcher comes last.
                LostCity.Dev.PlayTools.GiveJetpack();
                yield return new WaitForSecondsRealtime(1.5f);
                LostCity.Dev.PlayTools.GiveLantern();
                LostCity.Dev.PlayTools.GiveFood();
                yield return new WaitForSecondsRealtime(1.5f);
                LostCity.Dev.PlayTools.GiveChainLauncher();
                Note("play mode: on the Shore, jetpack on the back, lantern and food in the slots, chain launcher in hand");
                // Marks play mode so Finish skips the report and the quit; Body ends here and the
                // scout is left to the player.
                _playing = true;
                yield break;
            }

            // Player-eye shots on the Shore first, while the player is still there.
            Note($"city built: {CityRuntime.Active}");
            // DevDump.Write is called at three stages of the test: "shore", "slot2" and "final".
            DevDump.Write("shore");
            ShotPlayer("shore_player");

            // The same segment switch as the labs use, followed by the same six-second settle.
            MapHandler.JumpToSegment(Segment.Tropics);
            yield return WaitFor(() => MapHandler.CurrentSegmentNumber == Segment.Tropics,
                30f, "slot 2 active");
            yield return new WaitForSecondsRealtime(6f);
            // Reports whether the city root is active in the hierarchy after the switch, or "no
            // city" when none exists.
            Note("city root active: " + (CityRuntime.Current != null ? CityRuntime.Current.Root.activeInHierarchy.ToString() : "no city"));
            DevDump.Write("slot2");
            // Counts are written once, after the segment switch.
            WriteCounts();

            DevTools.Overview("auto");
            ShotPlayer("slot2_player");

            // Both sheets are placed relative to the layout's end point in city space and
            // converted by Frame.ToWorld: the swatches 8 up and 10 along z, the props 30, 30 and
            // 40 off.
            if (CityRuntime.Current != null)
                Swatches.ContactSheet(CityRuntime.Current.Frame.ToWorld(
                    CityRuntime.Current.Layout.EndPoint + new Vector3(0f, 8f, 10f)), "island");
            if (CityRuntime.Current != null)
                LostCity.Dev.PropSheet.Run(CityRuntime.Current.VanillaParent,
                    CityRuntime.Current.Frame.ToWorld(CityRuntime.Current.Layout.EndPoint + new Vector3(30f, 30f, 40f)));

            // The probes run only when a city is active; otherwise Body goes straight to the final
            // dump. Each probe starts from wherever the previous one left the scout, so the order
            // matters.
            if (CityRuntime.Active)
            {
                yield return Probe("start", s => s.Layout.StartPoint);
                yield return Probe("dock", s => s.Layout.DockPoint);
                yield return Probe("end", s => s.Layout.EndPoint);
                yield return ProbeHostWarp();
                yield return ProbeCityFeatures();
                yield return ProbeWater();
                yield return ProbeMissiles();
                BridgeShapes();
                yield return ProbeBridges();
                yield return ProbeExtras();
                // The route probe is opt-in through config; it visits every distinct route node
                // with a 2.2 second wait each.
                if (Plugin.AutoTestRouteProbes.Value) yield return ProbeRoute();
                yield return ProbeWear();
                yield return ProbeEndBridges();
                yield return ProbeDescent();
                yield return ProbeVines();
                yield return ProbeVending();
                yield return ProbeFireplace();
                yield return ProbeNightCold();
                ShotBoulders();
                yield return ZiplineLab.Run(Note);
                yield return ProbeJetpack();
                yield return ProbeWaterFalls();
                // Called last; it switches the Alpine segment on and leaves it active.
                EndShotsWithNextBiome();
            }

            // Written whether or not a city was built.
            DevDump.Write("final");
        }

        private int PlayAscent()
        {
            // A negative setting means the highest ascent; larger values are clamped, so 12 gives
            // 8 while 5 stays 5.
            int ascent = Plugin.PlayAscent.Value < 0 ? HighestAscent : Mathf.Min(Plugin.PlayAscent.Value, HighestAscent);
            // A custom run is turned off before the load, and the change is noted.
            if (RunSettings.IsCustomRun)
            {
                RunSettings.IsCustomRun = false;
                Note("custom run switched off (its settings would override the ascent)");
            }
            return ascent;
        }

        private static string AscentTitle(int ascent)
        {
            try
            {
                // The ascents list is read with an offset of two, so ascent 0 reads entry 2 and
                // ascent -1 reads entry 1; an index outside the list gives "?".
                var ascents = SingletonAsset<AscentData>.Instance.ascents;
                return ascent + 2 >= 0 && ascent + 2 < ascents.Count ? ascents[ascent + 2].localizedTitle : "?";
            }
            catch (Exception ex) { return "? (" + ex.Message + ")"; }
        }

        private IEnumerator Probe(string name, Func<CityState, Vector3> local)
        {
            var s = CityRuntime.Current;
            // The layout point is chosen by the caller's selector and converted to world through
            // the city frame.
            Vector3 target = s.Frame.ToWorld(local(s));
            // Warped 1.5 above the target and given four seconds to land.
            DevTools.WarpLocal(target + Vector3.up * 1.5f);
            yield return new WaitForSecondsRealtime(4f);
            var c = Character.localCharacter;
            Vector3 center = c.Center;
            // City-local coordinates subtract Frame.Start and rotate by the inverse of
            // Frame.Rotation, the same conversion that ProbeWater and ProbeWaterFalls use for hit
            // points.
            Vector3 cityLocal = Quaternion.Inverse(s.Frame.Rotation) * (center - s.Frame.Start);
            // dy is the centre's height above the target; a value well below zero means the scout
            // ended up under the spot.
            Note($"probe {name}: target {target}, character center {center} (city-local {cityLocal}), grounded {c.data.isGrounded}, dy {center.y - target.y:F2}");
            ShotPlayer("probe_" + name);
        }

        private IEnumerator ProbeHostWarp()
        {
            var s = CityRuntime.Current;
            // WarpEveryone returns how many scouts were sent; the check afterwards only measures
            // this client's own character.
            int sent = LostCity.Game.HostWarp.WarpEveryone();
            yield return new WaitForSecondsRealtime(4f);
            var c = Character.localCharacter;
            float dist = Vector3.Distance(c.Center, s.Frame.ToWorld(s.Layout.StartPoint));
            // Passes when within 3 of the Shore start point and grounded; a distance of 2.4 while
            // grounded prints "ok", 3.5 prints "BAD".
            Note($"host warp (F6): {sent} scout(s) sent, this one {dist:F1} from the Shore campfire spot, grounded {c.data.isGrounded} ({(dist < 3f && c.data.isGrounded ? "ok" : "BAD")})");
        }

        /// <summary>
        /// Puts the scout on every route node in turn (near duplicates dropped)
        /// and checks that it ends up standing there; the first misses get a
        /// screenshot.
        /// </summary>
        private IEnumerator ProbeRoute()
        {
            var s = CityRuntime.Current;
            var nodes = new List<Vector3>();
            // Plan drops any node within 1 unit of a node already kept (squared distance under 1),
            // so nodes at (0,0,0) and (0.5,0,0) leave only the first.
            foreach (var node in s.Layout.RouteNodes) Plan(node);
            int ok = 0, bad = 0;
            for (int i = 0; i < nodes.Count; i++)
            {
                Vector3 world = s.Frame.ToWorld(nodes[i]);
                // Warped 1.2 above each node and given 2.2 seconds to land.
                DevTools.WarpLocal(world + Vector3.up * 1.2f);
                yield return new WaitForSecondsRealtime(2.2f);
                var c = Character.localCharacter;
                float dy = c.Center.y - world.y;
                // Standing means grounded with the centre between 0.5 and 2.2 above the node; dy
                // 1.1 while grounded passes, dy -0.3 is a miss below the node.
                bool stood = c.data.isGrounded && dy > 0.5f && dy < 2.2f;
                if (stood) ok++; else bad++;
                Note($"node {i,3} {(stood ? "ok " : "BAD")} local {nodes[i]} dy {dy:F2} grounded {c.data.isGrounded}");
                // Only the first six misses get a screenshot, named by the node index padded to
                // three digits.
                if (!stood && bad <= 6) ShotPlayer($"bad_node_{i:000}");
            }
            Note($"route nodes: {ok}/{nodes.Count} ok");

            // Local function declared after its use; it captures the nodes list above, which it
            // both reads and fills.
            void Plan(Vector3 p)
            {
                foreach (var q in nodes) if ((q - p).sqrMagnitude < 1f) return;
                nodes.Add(p);
            }
        }

        /// <summary>
        /// How many vending machines stand, were set down or removed after the
        /// host's roll, then one machine driven through a held interaction, an
        /// event to the host, a third request that must be refused, and a pickup
        /// of what it dropped.
        /// </summary>
        private IEnumerator ProbeVending()
        {
            var s = CityRuntime.Current;
            // Machines are looked up under the city root's "Vending" child; without it the list is
            // empty and the probe ends after its first note.
            var holder = s.Root.transform.Find("Vending");
            var machines = holder != null ? holder.GetComponentsInChildren<LostCity.Game.VendingMachine>() : new LostCity.Game.VendingMachine[0];
            Note($"vending: {s.Layout.Vending.Count} planned, {machines.Length} standing "
                + $"({LostCity.Game.Vending.Lowered} set down onto the floor, {LostCity.Game.Vending.Removed} removed); "
                + "the host's dice over 10000 rolls: " + LostCity.Game.Vending.DevOdds(10000));
            if (machines.Length == 0) yield break;

            var m = machines[0];
            Transform t = m.transform;
            // m.Index indexes the layout's Vending list, giving this machine's plan entry.
            var empty = s.Layout.Vending[m.Index];
            // Depth of the front face in machine space; the camera spots, the standing spot and
            // the floor check below all count from it.
            float front = 0.55f;
            // Converts a point given in the machine's own space to world, so every offset below
            // follows the machine's rotation.
            Vector3 local(float x, float y, float z) => t.TransformPoint(new Vector3(x, y, z));
            void shot(string name) => DevTools.Shot(name, local(1.2f, 1.8f, front + 2.2f), local(0f, 1.3f, 0f), 1600, 900);
            void close(string name) => DevTools.Shot(name, local(1.1f, 2.4f, front + 2.4f), local(0f, 0.2f, front + 0.7f), 1600, 900);
            shot("auto_vending_full");
            // Finds one other machine whose planned variant differs and photographs it from the
            // opposite side; only the first match is shot.
            foreach (var other in machines) if (s.Layout.Vending[other.Index].Variant != empty.Variant)
            {
                DevTools.Shot("auto_vending_other", other.transform.TransformPoint(new Vector3(-1.2f, 1.8f, front + 2.2f)),
                    other.transform.TransformPoint(new Vector3(0f, 1.3f, 0f)), 1600, 900);
                break;
            }

            // Holds the instance IDs of every Item already seen; bunch adds to it and returns only
            // the new items, so each call yields what appeared since the previous call.
            var seen = new HashSet<int>();
            // Every item that was not there before.
            Item[] bunch()
            {
                var found = new List<Item>();
                foreach (var item in UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None))
                    if (seen.Add(item.GetInstanceID())) found.Add(item);
                return found.ToArray();
            }
            // The first call only fills the set with every item already in the scene; its result
            // is discarded.
            bunch();
            Character c = Character.localCharacter;
            // Counts non-empty item slots; compared before and after the pickup below.
            int pocketed()
            {
                int n = 0;
                foreach (var slot in c.player.itemSlots) if (slot != null && !slot.IsEmpty()) n++;
                return n;
            }
            string describe(Item it)
            {
                var rel = t.InverseTransformPoint(it.Center());
                // An item passes when its centre in machine space is under 0.6 high and between
                // 0.45 and 3.05 in front (front minus 0.1 to front plus 2.5).
                bool ok = rel.y < 0.6f && rel.z > front - 0.1f && rel.z < front + 2.5f;
                return $"'{it.name}' ({it.GetItemName()}) at x {rel.x:F2} y {rel.y:F2} z {rel.z:F2} ({(ok ? "on the floor in front, ok" : "BAD: not on the floor in front")})";
            }
            // The scout stands 1 in front of the front face at 1.2 high and looks at the face at
            // 1.6 high.
            Vector3 standAt = local(0f, 1.2f, front + 1f);
            Vector3 lookAt = local(0f, 1.6f, front);
            DevTools.WarpLocal(standAt);
            yield return new WaitForSecondsRealtime(3f);
            // The look is held for half a second so the interaction system settles on the hovered
            // object before it is compared with the machine.
            yield return LookAt(c, lookAt, 0.5f);
            // The cast to object makes this a plain reference comparison between the hovered
            // interactable and the machine.
            bool showed = Interaction.instance != null && Interaction.instance.bestInteractable == (object)m;
            HudShot("auto_vending_prompt");

            // Resolution 1: a held interaction.
            yield return HoldInteract(c, lookAt, 0.9f);
            yield return new WaitForSecondsRealtime(2.5f);
            var first = bunch();
            string describedFirst = string.Join(", ", first.Select(describe));
            // Uses left after the first dispense, computed as Uses minus Used.
            int uses1 = m.Uses - m.Used;
            // Step away to the start point.
            DevTools.WarpLocal(s.Frame.ToWorld(s.Layout.StartPoint + Vector3.up * 1.5f));
            yield return new WaitForSecondsRealtime(2.5f);
            shot("auto_vending_half");
            close("auto_vending_snack1");

            // Resolution 2: an event to the host, which performs it.
            LostCity.Game.Vending.DevRequestByEvent(m);
            yield return new WaitForSecondsRealtime(2.5f);
            var second = bunch();
            string describedSecond = string.Join(", ", second.Select(describe));
            // Read before the third attempt; after two dispenses the machine is expected to be
            // empty.
            bool empty1 = m.Empty;
            shot("auto_vending_empty");
            close("auto_vending_items");

            // A third interaction on the same machine (no snacks left) and a
            // pickup of a dropped snack.
            DevTools.WarpLocal(standAt);
            yield return new WaitForSecondsRealtime(3f);
            yield return LookAt(c, lookAt, 0.5f);
            // With the machine empty the prompt should no longer be offered; stillShown being true
            // is reported as BAD.
            bool stillShown = Interaction.instance != null && Interaction.instance.bestInteractable == (object)m;
            yield return HoldInteract(c, lookAt, 0.9f);
            // Both a held interaction and a direct Request are tried; any item that appears from
            // either counts against the refusal.
            LostCity.Game.Vending.Request(m);
            yield return new WaitForSecondsRealtime(2.5f);
            var third = bunch();
            string pick = "no snack to pick up";
            // The pickup target is the first item from the first dispense, otherwise the first
            // from the second, otherwise nothing.
            var target = first.Length > 0 && first[0] != null ? first[0] : (second.Length > 0 ? second[0] : null);
            if (target != null)
            {
                int before = pocketed();
                target.Interact(c);      // straight onto the item, no hover needed
                yield return new WaitForSecondsRealtime(1.5f);
                // The pickup counts only when the number of filled slots rose above the count
                // taken before the interaction.
                pick = pocketed() > before ? "into a pocket, ok" : "BAD: not picked up";
            }

            // All results go into one report line, each judged by its own rule: exactly one item
            // per dispense, the prompt gone once empty, and no item on the third try.
            Note($"vending: {((UnityEngine.Object)m).name} (building {empty.Building} floor {empty.Floor}) prompt {(showed ? "shown, ok" : "BAD: not hovered")}; "
                + $"1st (held interact): {(first.Length == 1 ? "ok" : $"BAD: {first.Length} items")} {describedFirst}, {uses1} left; "
                + $"2nd (event to the host): {(second.Length == 1 ? "ok" : $"BAD: {second.Length} items")} {describedSecond}; "
                + $"then empty {empty1}, prompt {(stillShown ? "BAD: still shown" : "gone, ok")}; 3rd: {(third.Length == 0 ? "refused, ok" : $"BAD: {third.Length} items")}; "
                + $"picked up: {pick}; host dropped: " + string.Join(", ", LostCity.Game.Vending.Dispensed));
        }

        private void WriteCounts()
        {
            var s = CityRuntime.Current;
            if (s == null) return;
            // Starts from a sorted copy of the layout's own stats, so the file lists keys
            // alphabetically and the layout's dictionary stays unchanged.
            var stats = new SortedDictionary<string, double>(s.Layout.Stats);
            // The built entries count what actually stands under each holder, inactive children
            // included; a missing holder counts as 0.
            stats["built.vending"] = Built("Vending", t => t.GetComponentsInChildren<LostCity.Game.VendingMachine>(true).Length);
            stats["built.fireplaces"] = Built("Fireplaces", t => t.GetComponentsInChildren<FireplaceFire>(true).Length);
            stats["built.boulders"] = Built("Boulders", t => t.childCount);
            // Values use invariant culture with up to three decimals, so 2.5 prints as "2.5" and
            // 12 as "12" on any locale.
            var lines = stats.Select(kv => kv.Key + " " + kv.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)).ToList();
            // counts.txt holds every key; the note below leaves out the keys starting with
            // "plan.".
            System.IO.File.WriteAllLines(System.IO.Path.Combine(DevDump.Folder, "counts.txt"), lines);
            Note("counts: " + string.Join(", ", lines.Where(l => !l.StartsWith("plan.", StringComparison.Ordinal))));

            int Built(string holder, Func<Transform, int> count)
            {
                var found = s.Root.transform.Find(holder);
                return found != null ? count(found) : 0;
            }
        }

        /// <summary>
        /// The fireplaces: shots of the first few, heat near a lit fire, and
        /// cooking a held food one stage.
        /// </summary>
        private IEnumerator ProbeFireplace()
        {
            var s = CityRuntime.Current;
            var holder = s.Root.transform.Find("Fireplaces");
            // Inactive fires are included through the true argument.
            var fires = holder != null ? holder.GetComponentsInChildren<FireplaceFire>(true)
                : new FireplaceFire[0];
            Note($"fireplaces: {s.Layout.Fireplaces.Count} planned, {fires.Length} built");
            if (fires.Length == 0) yield break;

            var fire = fires[0];
            Transform t = fire.transform;
            Vector3 local(float x, float y, float z) => t.TransformPoint(new Vector3(x, y, z));
            // Building and floor in the note come from the first planned fireplace.
            var plan0 = s.Layout.Fireplaces[0];
            var c = Character.localCharacter;
            // The scout stands 2.4 in front of the first fire at 1.4 high; grounding is read after
            // three seconds.
            DevTools.WarpLocal(local(0f, 1.4f, 2.4f));
            yield return new WaitForSecondsRealtime(3f);
            bool grounded = c.data.isGrounded;

            Transform firstHolder = null;
            // Up to three fires are visited; the first gets a wide and a close shot from spots in
            // its own space, later ones one shot each placed from their own transform.
            for (int i = 0; i < Mathf.Min(3, fires.Length); i++)
            {
                firstHolder = fires[i].transform;
                DevTools.WarpLocal(firstHolder.TransformPoint(new Vector3(-2.6f, 1.4f, 1.6f)));
                yield return new WaitForSecondsRealtime(3f);
                if (i == 0) DevTools.Shot("auto_fireplace", local(1.8f, 2.2f, 4.6f), local(0f, 0.9f, 0f), 1600, 900);
                if (i == 0) DevTools.Shot("auto_fireplace_close", local(0.5f, 1.1f, 2.1f), local(0f, 0.45f, 0f), 1600, 900);
                else DevTools.Shot($"auto_fireplace_{i}", firstHolder.TransformPoint(new Vector3(1.6f, 2.2f, 4.4f)), firstHolder.TransformPoint(new Vector3(0f, 0.9f, 0f)), 1600, 900);
                firstHolder = null;
            }
            DevTools.WarpLocal(local(0f, 1.4f, 2.4f));
            yield return new WaitForSecondsRealtime(2f);

            // Warmth: 0.3 cold, four seconds in front.
            var a = c.refs.afflictions;
            // Cold is set to 0.3 with the scout in front of the fire and read after four seconds;
            // the probe passes when it has dropped below 0.26, and the rise of
            // FireplaceFire.Warmed is reported alongside.
            a.SetStatus(CharacterAfflictions.STATUSTYPE.Cold, 0.3f, true);
            float warmed0 = FireplaceFire.Warmed;
            yield return new WaitForSecondsRealtime(4f);
            float after = a.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Cold);
            // Cold is reset to zero so it does not carry into later probes.
            a.SetStatus(CharacterAfflictions.STATUSTYPE.Cold, 0f, true);

            // Cooking: a held airplane food (or granola) goes one stage further
            // when the interaction on the fire is held for its cook time.
            var fireFood = Resources.LoadAll<Item>("0_Items");
            var cookFood = fireFood.FirstOrDefault(i => i.name.Replace(" ", "").IndexOf("AirplaneFood", StringComparison.OrdinalIgnoreCase) >= 0)
                ?? fireFood.FirstOrDefault(i => i.name.IndexOf("Granola", StringComparison.OrdinalIgnoreCase) >= 0);
            string cook = "no food item found";
            if (cookFood != null)
            {
                c.refs.items.SpawnItemInHand(cookFood.name);
                yield return new WaitForSecondsRealtime(2.5f);
                var cookItem = c.data.currentItem;
                // CookedAmount is read before and after; -1 marks that nothing was in hand.
                int before = cookItem != null ? cookItem.GetData<IntItemData>(DataEntryKey.CookedAmount).Value : -1;
                Vector3 hover = local(0f, 0.45f, 0f);
                yield return LookAt(c, hover, 0.5f);
                bool hovering = Interaction.instance != null && Interaction.instance.bestInteractable == (object)fire;
                HudShot("auto_fireplace_prompt");
                // The hold lasts the fire's CookTime plus 0.6 seconds, so the cook can finish
                // before release.
                yield return HoldInteract(c, hover, fire.CookTime + 0.6f);
                yield return new WaitForSecondsRealtime(1f);
                int cooked = cookItem != null ? cookItem.GetData<IntItemData>(DataEntryKey.CookedAmount).Value : -1;
                // Passes only when CookedAmount rose by exactly one, such as 0 to 1; a jump of two
                // is BAD as well.
                cook = $"'{(cookItem != null ? cookItem.name : "nothing")}' in hand, prompt {(hovering ? "shown, ok" : "BAD: not hovered")}, cooked {before} -> {cooked} ({(cooked == before + 1 ? "ok" : "BAD")})";
                // Unequip and empty the slot the food was in, so the scout is
                // empty-handed for whatever shots follow.
                var back = c.refs.items.currentSelectedSlot;
                // The slot is deselected first, then the slot that had been selected is emptied,
                // if there was one.
                c.refs.items.EquipSlot(Optionable<byte>.None);
                yield return new WaitForSecondsRealtime(1f);
                if (back.IsSome) c.player.EmptySlot(back, true);
                yield return new WaitForSecondsRealtime(0.5f);
            }
            Note($"fireplace: {((UnityEngine.Object)fire).name} (building {plan0.Building} floor {plan0.Floor}), scout in front grounded {grounded}; "
                + $"warmth: cold 0.30 -> {after:F2} after 4 s ({(after < 0.26f ? "ok" : "BAD")}, warmed {FireplaceFire.Warmed - warmed0:F2}); cooking: {cook}");
        }

        /// <summary>
        /// Night cold: under a shelter the rate is the vanilla rate times the
        /// configured factor, outside it is the vanilla rate, and exactly one
        /// call was swapped.
        /// </summary>
        private IEnumerator ProbeNightCold()
        {
            var s = CityRuntime.Current;
            // Without a shelter spot the probe logs BAD and ends.
            if (s.Layout.ShelterSpots.Count == 0) { Note("night cold: BAD no shelter spot"); yield break; }
            DevTools.WarpLocal(s.Frame.ToWorld(s.Layout.ShelterSpots[0] + Vector3.up * 1.2f));
            yield return new WaitForSecondsRealtime(2.5f);
            // The rate is read 1.2 above the first shelter spot, then again 1.5 above the start
            // point.
            float inside = LostCity.Game.NightCold.RateNow();
            bool inFlag = LostCity.Game.NightCold.Inside;
            DevTools.WarpLocal(s.Frame.ToWorld(s.Layout.StartPoint + Vector3.up * 1.5f));
            yield return new WaitForSecondsRealtime(2.5f);
            float outside = LostCity.Game.NightCold.RateNow();
            float vanilla = Ascents.nightColdRate;
            // Passes when exactly one call was swapped, Inside was set at the shelter, the inside
            // rate equals the vanilla rate times NightColdInside within 1e-6, and the outside rate
            // equals the vanilla rate; a rate of 0.01 with a factor of 0.5 needs 0.005 inside.
            bool ok = LostCity.Game.NightCold.Patched == 1 & inFlag
                && Mathf.Abs(inside - vanilla * LostCity.Plugin.NightColdInside.Value) < 1e-6f
                && Mathf.Abs(outside - vanilla) < 1e-6f;
            Note($"night cold: {LostCity.Game.NightCold.Patched} call swapped; rate inside {inside:0.#####} (inside {inFlag}), outside {outside:0.#####}, vanilla {vanilla:0.#####} ({(ok ? "ok" : "BAD")})");
        }

        private void ShotBoulders()
        {
            var s = CityRuntime.Current;
            // Only boulders whose Dry value exceeds Base are considered, highest top first.
            var cand = s.Layout.Boulders.Where(b => b.Dry > b.Base).OrderByDescending(b => b.Top.y).ToList();
            // A hit on a collider named "Boulder_..." still counts as a clear view, since a
            // boulder is what the shot looks at.
            bool isRock(Collider col) => col != null && col.transform.name.StartsWith("Boulder_", StringComparison.Ordinal);
            float floodWater = s.Layout.Water.Level;
            float bedWater = s.Layout.Water.BedY;
            // Syncs transforms so the physics queries below see current positions.
            Physics.SyncTransforms();
            // Up to three boulders are taken, stepping through the sorted list by a fifth of its
            // length and at least 1: with 12 candidates the step is 2, giving indexes 0, 2 and 4.
            for (int i = 0, n = 0; n < cand.Count && i < 3; i++, n += Math.Max(1, cand.Count / 5))
            {
                var b = cand[n];
                float far = Mathf.Max(b.Half.x, b.Half.y) + 8f;
                // One look with the water at flood level, then one at the lagoon
                // bed, from the first clear spot around the boulder
                foreach (var (suffix, eyeY, seaY, slim) in new[] { ("", floodWater + 1.4f, floodWater + 0.6f, 1.0f),
                    ("_under", bedWater + 1.6f, bedWater + 1.2f, 1.25f) })
                {
                    var look = s.Frame.ToWorld(new Vector3(b.Top.x, seaY, b.Top.z));
                    // Eight spots around the boulder at 45° steps on a ring whose radius is far
                    // times slim, where far is the larger half extent plus 8.
                    for (int k = 0; k < 8; k++)
                    {
                        float ang = k * Mathf.PI * 0.25f;
                        var eyeL = new Vector3(b.Top.x + Mathf.Cos(ang) * far * slim, eyeY, b.Top.z + Mathf.Sin(ang) * far * slim);
                        var eye = s.Frame.ToWorld(eyeL);
                        // Layer 2 is excluded from both checks; a spot whose 0.6 sphere overlaps a
                        // collider is skipped, and so is one whose line of sight hits something
                        // that is not a boulder.
                        if (Physics.CheckSphere(eye, 0.6f, ~(1 << 2), QueryTriggerInteraction.Ignore)) continue;
                        if (Physics.Linecast(eye, look, out var hit, ~(1 << 2), QueryTriggerInteraction.Ignore) && !isRock(hit.collider)) continue;
                        // Only the first clear spot is shot; if none of the eight is clear, no
                        // picture is taken at that height.
                        DevTools.Shot($"auto_boulder_{i}{suffix}", eye, look, 1600, 900);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Looks at a world point each step for the given seconds (one-frame
        /// look writes don't survive the next movement pass).
        /// </summary>
        private static IEnumerator LookAt(Character c, Vector3 target, float seconds)
        {
            // Real time, so the duration holds whatever the time scale is.
            float t0 = Time.realtimeSinceStartup;
            while (Time.realtimeSinceStartup - t0 < seconds)
            {
                Aim(c, target);
                yield return null;
            }
        }

        private static void Aim(Character c, Vector3 target)
        {
            var cam = Camera.main;
            // The look direction is taken from the main camera when there is one, otherwise from
            // the character's head.
            c.data.lookValues = HelperFunctions.DirectionToLook(target - (cam != null ? cam.transform.position : c.Head));
        }

        /// <summary>
        /// Holds the interact button down for a while, the way an in-game hold
        /// does, then lets go long enough for the release to count.
        /// </summary>
        private static IEnumerator HoldInteract(Character c, Vector3 target, float seconds)
        {
            // interactWasPressed is true only on the first frame, like a real press;
            // interactIsPressed stays true on every frame of the hold.
            bool first = true;
            float t0 = Time.realtimeSinceStartup;
            while (Time.realtimeSinceStartup - t0 < seconds)
            {
                Aim(c, target);
                c.input.interactWasPressed = first;
                c.input.interactIsPressed = true;
                c.input.interactWasReleased = false;
                first = false;
                yield return null;
            }
            // After the hold, one frame reports the release, then the flag is cleared so later
            // frames see no release.
            c.input.interactIsPressed = false;
            c.input.interactWasReleased = true;
            yield return null;
            c.input.interactWasReleased = false;
        }

        private IEnumerator ProbeJetpack()
        {
            // The jetpack as play mode hands it out: in the backpack slot with a
            // full tank.
            LostCity.Dev.PlayTools.GiveJetpack();
            yield return new WaitForSecondsRealtime(3f);
            var c = Character.localCharacter;
            var slot = c.player.backpackSlot;
            // Worn comes from the movement's hasJetpack; fuel comes from the backpack slot's Fuel
            // data when present and otherwise stays -1.
            bool worn = c.refs.movement.hasJetpack;
            float fuel = -1f;
            FloatItemData fuelData = null;
            if (slot != null && !slot.IsEmpty() && slot.data != null && slot.data.TryGetDataEntry<FloatItemData>(DataEntryKey.Fuel, out fuelData))
                fuel = fuelData.Value;
            // Passes when the jetpack is worn and its fuel is at least 99.
            Note($"jetpack: in the backpack slot {worn}, fuel {fuel:F0} ({(worn && fuel >= 99f ? "ok" : "BAD")})");
        }

        private static void HudShot(string name)
        {
            try
            {
                var hud = System.IO.Path.Combine(DevDump.Folder, "shots");
                System.IO.Directory.CreateDirectory(hud);
                // Unlike DevTools.Shot this captures the screen itself, HUD included; Unity writes
                // the file at the end of the frame, not when the call returns.
                UnityEngine.ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(hud, name + ".png"));
            }
            catch (Exception ex) { Plugin.Log.LogWarning("hud shot failed: " + ex.Message); }
        }

        /// <summary>
        /// Wear on a bridge that holds one scout: the player stands at its
        /// midpoint, a second scout's touch makes it shake and give way, and the
        /// player must fall.
        /// </summary>
        private IEnumerator ProbeWear()
        {
            var s = CityRuntime.Current;
            // The first bridge with a capacity of 1 is used.
            int idx = s.Layout.Bridges.FindIndex(b => b.Capacity == 1);
            if (idx < 0) { Note("bridge wear: no bridge that holds one scout"); yield break; }
            var bridge = s.Layout.Bridges[idx];
            float len = Vector3.Distance(bridge.From, bridge.To);
            // The target sags below the straight midpoint by 4% of the length, so a 25 long bridge
            // is aimed 1 below its chord; the other bridge probes use the same sag.
            var target = s.Frame.ToWorld((bridge.From + bridge.To) * 0.5f + Vector3.down * len * 0.04f);
            DevTools.WarpLocal(target + Vector3.up * 1.6f);
            yield return new WaitForSecondsRealtime(2f);
            var c = Character.localCharacter;
            bool stood = c.data.isGrounded;
            // Injury is saved here and restored at the end, so the fall does not carry into later
            // probes.
            float hurt = c.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury);
            // The touch under id 9999 acts as the second scout; 0.8 seconds later a shot catches
            // the shaking, then 2.5 more for the fall.
            LostCity.Game.BridgeWear.DevTouch(idx, 9999);
            yield return new WaitForSecondsRealtime(0.8f);
            ShotPlayer("wear_shaking");
            yield return new WaitForSecondsRealtime(2.5f);
            float dy = c.Center.y - target.y;
            // The fall counts when the centre ended more than 3 below the walkway target.
            Note($"bridge wear: bridge {idx} ({len:F0} long, holds 1): stood {stood}, after a second scout the player is {dy:F1} from the walkway ({(dy < -3f ? "fell, ok" : "BAD: still up")})");
            c.refs.afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Injury, hurt, true);
        }

        /// <summary>
        /// The finale's bridges: each built without a wear or break part,
        /// walkable at its midpoint, and still holding after five more scouts
        /// touch it.
        /// </summary>
        private IEnumerator ProbeEndBridges()
        {
            var s = CityRuntime.Current;
            var ends = new List<int>();
            // Finale bridges are found by the layout flag; their built vines are matched by the
            // name "RopeBridge_NN_end" with the index padded to two digits, such as
            // "RopeBridge_07_end".
            for (int i = 0; i < s.Layout.Bridges.Count; i++)
                if (s.Layout.Bridges[i].Finale) ends.Add(i);
            int ok = 0;
            foreach (int idx in ends)
            {
                var b = s.Layout.Bridges[idx];
                var vine = s.Root.GetComponentsInChildren<JungleVine>(true)
                    .FirstOrDefault(v => v.name == $"RopeBridge_{idx:00}_end");
                // Plain requires the vine to exist and to have neither a BridgeWear nor a
                // BreakableBridge anywhere below it.
                bool plain = vine != null && vine.GetComponentInChildren<LostCity.Game.BridgeWear>(true) == null
                    && vine.GetComponentInChildren<BreakableBridge>(true) == null;
                float len = Vector3.Distance(b.From, b.To);
                var target = s.Frame.ToWorld((b.From + b.To) * 0.5f + Vector3.down * len * 0.04f);
                DevTools.WarpLocal(target + Vector3.up * 1.6f);
                yield return new WaitForSecondsRealtime(2.5f);
                var c = Character.localCharacter;
                float dy = c.Center.y - target.y;
                bool stood = c.data.isGrounded && dy > 0.3f && dy < 2.5f;
                // Five touches with ids 9100 to 9104.
                for (int h = 0; h < 5; h++) LostCity.Game.BridgeWear.DevTouch(idx, 9100 + h);
                yield return new WaitForSecondsRealtime(3.5f);
                float dy2 = c.Center.y - target.y;
                bool stood2 = c.data.isGrounded && dy2 > 0.3f && dy2 < 2.5f;
                // A bridge counts only when it is plain and the scout stood on it both before and
                // after the touches.
                if (plain && stood && stood2) ok++;
                Note($"end bridge {idx} ({len:F0} long, {(b.Chain ? "the route's" : "the second tower's")}): {(vine != null ? vine.name : "NOT BUILT")}, "
                    + $"{(plain ? "no wear or break part" : "BAD: breakable")}, walkable {stood} (dy {dy:F2}), after five more scouts {(stood2 ? "still holds" : "BAD: gone")} (dy {dy2:F2})");
                ShotPlayer($"end_bridge_{idx}");
            }
            // Fewer than two finale bridges is flagged in the summary line.
            Note($"end bridges: {ok}/{ends.Count} unbreakable and walkable" + (ends.Count < 2 ? " (BAD: fewer than two)" : ""));
        }

        /// <summary>
        /// The final rock: the end lift and fire, the descent's boulders standable,
        /// and the bird flocks by the island.
        /// </summary>
        private IEnumerator ProbeDescent()
        {
            var s = CityRuntime.Current;
            // The end fire's position is converted to city-local space; the shots below are placed
            // around it in city space.
            Vector3 endL = s.ToLocal(s.EndFire.transform.position);
            Note($"end lift: {s.EndLift:F1}, fire at local {endL}, {s.Descent?.Count ?? 0} descent boulders");
            DevTools.Shot("auto_end_side", s.Frame.ToWorld(new Vector3(260f, endL.y + 30f, endL.z - 20f)),
                s.Frame.ToWorld(new Vector3(0f, endL.y - 60f, endL.z - 20f)), 1600, 900);
            // Without descent boulders the probe ends after the side shot, so the bird flocks are
            // skipped as well.
            if (s.Descent == null || s.Descent.Count == 0) yield break;

            // The pile from above at an angle, aimed at its middle.
            var mid = Vector3.zero;
            // The aim point is the average of all descent tops.
            foreach (var d in s.Descent) mid += d.Top;
            mid /= s.Descent.Count;
            DevTools.Shot("auto_end_descent", s.Frame.ToWorld(new Vector3(mid.x + 50f, endL.y + 10f, mid.z + 110f)),
                s.Frame.ToWorld(mid), 1600, 900);

            int ok = 0, n = 0;
            // Checks the first, middle and last descent boulders; with one boulder all three are
            // index 0, with two they are 0, 1 and 1.
            foreach (int i in new[] { 0, s.Descent.Count / 2, s.Descent.Count - 1 })
            {
                Vector3 top = s.Descent[i].Top;
                DevTools.WarpLocal(s.Frame.ToWorld(top) + Vector3.up * 1.6f);
                yield return new WaitForSecondsRealtime(2.2f);
                var c = Character.localCharacter;
                float dy = c.Center.y - s.Frame.ToWorld(top).y;
                // Standable means grounded with dy between -1.5 and 3 above the boulder's top.
                bool good = c.data.isGrounded && dy > -1.5f && dy < 3f;
                if (good) ok++;
                n++;
                Note($"descent boulder {i} at local {top}: {(good ? "ok " : "BAD")} dy {dy:F2} grounded {c.data.isGrounded}");
                ShotPlayer($"descent_{i:00}");
            }
            Note($"descent: {ok}/{n} boulders standable");

            // DevShow is on for one frame before the shots and then cleared; at most two flocks
            // are photographed.
            Birds.DevShow = true;
            yield return null;
            for (int i = 0; i < Birds.Centers.Count && i < 2; i++)
            {
                Vector3 c = Birds.Centers[i];
                DevTools.Shot($"auto_birds_{i}", s.Frame.ToWorld(c + new Vector3(55f, -14f, -40f)), s.Frame.ToWorld(c), 1600, 900);
            }
            Birds.DevShow = false;
            Note($"birds: {Birds.Centers.Count} flocks");
        }

        /// <summary>
        /// The end chamber against the next segment: the Alpine segment is
        /// switched on past the fire for shots that show both.
        /// </summary>
        private void EndShotsWithNextBiome()
        {
            var s = CityRuntime.Current;
            // The Alpine segment's parent is looked up by the enum's index into MapHandler's
            // segments, only when the array is long enough.
            var alpine = MapHandler.Instance != null && MapHandler.Instance.segments.Length > (int)Segment.Alpine
                ? MapHandler.Instance.segments[(int)Segment.Alpine].segmentParent : null;
            if (s == null || alpine == null) return;
            // Activated and left active; nothing in this class turns it off again.
            alpine.SetActive(true);
            Vector3 c = s.ToLocal(s.EndFire.transform.position);
            DevTools.Shot("auto_end_alpine_side", s.Frame.ToWorld(new Vector3(300f, c.y + 20f, c.z + 60f)),
                s.Frame.ToWorld(new Vector3(0f, c.y - 50f, c.z + 60f)), 1600, 900);
            DevTools.Shot("auto_end_alpine_back", s.Frame.ToWorld(new Vector3(c.x + 40f, c.y - 30f, c.z + 190f)),
                s.Frame.ToWorld(new Vector3(c.x, c.y - 40f, c.z + 60f)), 1600, 900);
            DevTools.Shot("auto_end_alpine_from_fire", s.Frame.ToWorld(c + new Vector3(0f, 12f, -10f)),
                s.Frame.ToWorld(c + new Vector3(0f, -45f, 100f)), 1600, 900);
            Note("end shots with the next segment switched on");
        }

        private void BridgeShapes()
        {
            var root = CityRuntime.Current?.Root;
            if (root == null) return;
            var lines = new List<string>();
            // Each minimum starts at float.MaxValue and each maximum at 0, so with no bridges the
            // summary prints those starting values.
            float minU = float.MaxValue, maxU = 0f;
            float minH = float.MaxValue, maxH = 0f;
            float minLs = float.MaxValue, maxLs = 0f;
            float minCw = float.MaxValue, maxCw = 0f;
            foreach (var v in root.GetComponentsInChildren<JungleVine>(true))
            {
                // Only vines named "RopeBridge_..." that have a "Mesh" child are measured.
                if (!v.name.StartsWith("RopeBridge_", StringComparison.Ordinal)) continue;
                var mesh = v.transform.Find("Mesh");
                if (mesh == null) continue;
                // Width across the deck as the player sees it, over every mesh
                // under the bridge's Mesh
                var f = mesh.forward;
                // across is the horizontal direction perpendicular to the Mesh's forward; every
                // mesh bounds corner is projected onto it and the spread hi minus lo is the deck's
                // drawn width.
                var across = Vector3.Cross(Vector3.up, f).normalized;
                float lo = float.MaxValue, hi = float.MinValue;
                foreach (var mf in mesh.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (mf.sharedMesh == null) continue;
                    var bb = mf.sharedMesh.bounds;
                    for (int k = 0; k < 8; k++)
                    {
                        // The three low bits of k pick min or max on each axis, covering all eight
                        // corners of the local bounds.
                        var c = new Vector3((k & 1) == 0 ? bb.min.x : bb.max.x, (k & 2) == 0 ? bb.min.y : bb.max.y, (k & 4) == 0 ? bb.min.z : bb.max.z);
                        float d = Vector3.Dot(mf.transform.TransformPoint(c), across);
                        lo = Mathf.Min(lo, d); hi = Mathf.Max(hi, d);
                    }
                }
                var rend = v.GetComponentInChildren<Renderer>(true);
                // _LengthScale comes from the first renderer's shared material, 1 when absent; the
                // range is recorded before the value is clamped to at least 0.01 for the
                // divisions.
                float ls = rend != null && rend.sharedMaterial != null && rend.sharedMaterial.HasProperty("_LengthScale")
                    ? rend.sharedMaterial.GetFloat("_LengthScale") : 1f;
                minLs = Mathf.Min(minLs, ls); maxLs = Mathf.Max(maxLs, ls);
                ls = Mathf.Max(0.01f, ls);
                // Width and height scale are divided by the length scale, so a drawn width of 3
                // with a scale of 1.5 gives 2.00.
                float u = (hi - lo) / ls;
                float h = mesh.lossyScale.y / ls;
                float cw = 0f;
                // The collider strip is the largest box size.x times its transform's x scale.
                if (v.colliderRoot != null)
                    foreach (var col in v.colliderRoot.GetComponentsInChildren<BoxCollider>(true))
                        cw = Mathf.Max(cw, col.size.x * col.transform.lossyScale.x);
                minU = Mathf.Min(minU, u); maxU = Mathf.Max(maxU, u);
                minH = Mathf.Min(minH, h); maxH = Mathf.Max(maxH, h);
                minCw = Mathf.Min(minCw, cw); maxCw = Mathf.Max(maxCw, cw);
                // Length is the Mesh's z scale times meshLength.
                lines.Add($"{v.name}: length {mesh.lossyScale.z * v.meshLength:F0}, deck {u:F2} across as drawn (whole mesh), height scale {h:F2}, shader length scale {ls:F2}, collider strip {cw:F2}");
            }
            Note($"bridge shapes: {lines.Count} bridges; deck across {minU:F2}..{maxU:F2}, height scale {minH:F2}..{maxH:F2}, shader length scale {minLs:F2}..{maxLs:F2}, collider strip {minCw:F2}..{maxCw:F2}");
            // At most 200 bridge lines go to the log; they are not added to the report.
            foreach (var l in lines.Take(200)) Plugin.Log.LogInfo("  " + l);
        }

        /// <summary>
        /// Drops into open water near the dock from four heights: the low ones
        /// must do no harm, the highest must hurt.
        /// </summary>
        private IEnumerator ProbeWaterFalls()
        {
            var s = CityRuntime.Current;
            Vector3 dock = s.Layout.DockPoint;
            Vector3? spot = null;
            // 24 directions at 15° steps on a ring of radius 14 around the dock; the first where a
            // 1.5 sphere cast from 95 above the water hits within 0.6 of the lagoon bed is used.
            for (int i = 0; i < 24 && spot == null; i++)
            {
                float ang = i * Mathf.PI / 12f;
                var pl = dock + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * 14f;
                var src = s.Frame.ToWorld(new Vector3(pl.x, s.Layout.Water.Level + 95f, pl.z));
                if (Physics.SphereCast(src, 1.5f, Vector3.down, out var hit, 160f, ~0, QueryTriggerInteraction.Ignore))
                {
                    // The hit point is converted to a city-local height to compare with BedY.
                    float bed = (Quaternion.Inverse(s.Frame.Rotation) * (hit.point - s.Frame.Start)).y;
                    if (Mathf.Abs(bed - s.Layout.Water.BedY) < 0.6f)
                        spot = new Vector3(pl.x, s.Layout.Water.Level, pl.z);
                }
            }
            if (spot == null) { Note("water falls: no open water found"); yield break; }
            var af = Character.localCharacter.refs.afflictions;
            // Every status is cleared first so the injury differences start from zero.
            foreach (var k in (CharacterAfflictions.STATUSTYPE[])System.Enum.GetValues(typeof(CharacterAfflictions.STATUSTYPE)))
                af.SetStatus(k, 0f, true);
            yield return new WaitForSecondsRealtime(0.5f);
            var parts = new List<string>();
            var injury = new Dictionary<float, float>();
            // Drops from 12, 20, 35 and 90 above the water; the 90 drop gets 9 seconds to land,
            // the others 6.
            foreach (float h in new[] { 12f, 20f, 35f, 90f })
            {
                float before = af.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury);
                DevTools.WarpLocal(s.Frame.ToWorld(spot.Value + Vector3.up * h));
                yield return new WaitForSecondsRealtime(h > 50f ? 9f : 6f);
                float after = af.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury);
                // Keyed by height; the 35 drop is recorded and printed but not part of the pass
                // check.
                injury[h] = after - before;
                parts.Add($"from {h:F0}: injury +{after - before:F3} (in at {LostCity.Game.WaterFalls.EntrySpeed:F1} u/s, landed at {LostCity.Game.WaterFalls.LandSpeed:F1} u/s {LostCity.Game.WaterFalls.LandDepth:F1} under)");
                // Injury is restored after each drop under 50 so they do not add up; the 90 drop's
                // injury is kept.
                if (h < 50f) af.SetStatus(CharacterAfflictions.STATUSTYPE.Injury, before, true);
                DevTools.WarpLocal(s.Frame.ToWorld(dock + Vector3.up * 1.6f));
                yield return new WaitForSecondsRealtime(2f);
            }
            // Passes when the 12 and 20 drops each add under 0.025 injury and the 90 drop adds at
            // least 0.5.
            bool ok = injury[12f] < 0.025f && injury[20f] < 0.025f && injury[90f] >= 0.5f;
            Note("water falls: " + string.Join("; ", parts) + (ok ? " -> ok" : " -> CHECK (12 and 20 should do no harm, 90 at least 0.5)"));
        }

        /// <summary>
        /// A few vines (the first, the middle one and the first chain): the scout
        /// is put beside each, grabs it through its interaction and must be
        /// holding it.
        /// </summary>
        private IEnumerator ProbeVines()
        {
            var s = CityRuntime.Current;
            var holder = s.Root.transform.Find("Vines");
            if (holder == null || holder.childCount == 0) { Note("vines: none built"); yield break; }
            var picks = new List<int>();
            int chain = -1;
            // The first child whose name starts with "Chain" becomes the chain pick.
            for (int i = 0; i < holder.childCount; i++)
                if (holder.GetChild(i).name.StartsWith("Chain", StringComparison.Ordinal)) { chain = i; break; }
            picks.Add(0);
            // The middle index is added only with more than two vines, and the chain only when not
            // already picked; five vines with the chain at 0 give picks 0 and 2.
            if (holder.childCount > 2) picks.Add(holder.childCount / 2);
            if (chain >= 0 && !picks.Contains(chain)) picks.Add(chain);
            int ok = 0;
            foreach (int i in picks)
            {
                var t = holder.GetChild(i);
                var jv = t.GetComponent<JungleVine>();
                // The child index doubles as the index into the layout's Vines list, so built
                // children and plan entries are paired by order.
                var plan = s.Layout.Vines[i];
                // The scout is put 15% along the vine from its From end and 0.6 below the line.
                var spot = s.Frame.ToWorld(Vector3.Lerp(plan.From, plan.To, 0.15f) + Vector3.down * 0.6f);
                DevTools.WarpLocal(spot);
                yield return new WaitForSecondsRealtime(0.15f);
                var c = Character.localCharacter;
                // Interact is called directly, without aiming or hover.
                jv.Interact(c);
                yield return new WaitForSecondsRealtime(1.5f);
                // Holding means vine climbing with heldVine being this same component.
                bool holding = c.data.isVineClimbing && c.data.heldVine == jv;
                if (holding) ok++;
                Note($"vine {t.name} ({Vector3.Distance(plan.From, plan.To):F0} long, view {jv.photonView?.ViewID}): "
                    + $"{(holding ? "grabbed, ok" : "BAD: not holding it")}, colliders {(jv.colliderRoot != null ? jv.colliderRoot.childCount : 0)}");
                ShotPlayer("vine_" + t.name);
                // Climbing is stopped so the next pick starts free.
                c.refs.vineClimbing.Stop();
                yield return new WaitForSecondsRealtime(0.5f);
            }
            Note($"vines: {ok}/{picks.Count} grabbed");
        }

        /// <summary>
        /// Aims at a point each frame until the given game time.
        /// </summary>
        private static IEnumerator Hold(Character c, Vector3 target, float until)
        {
            // Game time here, unlike LookAt; ProbeMissiles passes absolute deadlines counted from
            // Time.time at the strike.
            while (Time.time < until)
            {
                Aim(c, target);
                yield return null;
            }
        }

        private IEnumerator ProbeMissiles()
        {
            var s = CityRuntime.Current;
            // Defaults to the dock point when no bridge fits.
            Vector3 under = s.Layout.DockPoint;
            foreach (var b in s.Layout.Bridges)
            {
                // The midpoint of a bridge of middling length whose height
                // reading lies between 0.1 and 0.5
                var p = (b.From + b.To) * 0.5f + Vector3.down * Vector3.Distance(b.From, b.To) * 0.04f;
                float roof = Vector3.Distance(b.From, b.To);
                // Only bridges between 14 and 40 long, whose Height at the sagged midpoint lies
                // within 0.1 to 0.5, are considered; the first such bridge is used.
                if (roof < 14f || roof > 40f) continue;
                if (LostCity.Game.MissileStrikes.Height(s, p) > 0.5f) continue;
                if (LostCity.Game.MissileStrikes.Height(s, p) < 0.1f) continue;
                under = p;
                break;
            }
            // Each run holds a label, a city-local spot and whether cover is expected there.
            var runs = new List<(string label, Vector3 at, bool cover)> { ("open", under, false) };
            // One alert's phone screen as a picture
            try
            {
                var pngDir = System.IO.Path.Combine(DevDump.Folder, "shots");
                System.IO.Directory.CreateDirectory(pngDir);
                // Attempted once; a failure is noted and the probe continues.
                LostCity.Game.AlertScreen.DevPng(System.IO.Path.Combine(pngDir, "phone_screen.png"));
            }
            catch (Exception pngEx) { Note("phone screen png failed: " + pngEx.Message); }
            if (s.Layout.ShelterSpots.Count > 0)
                runs.Add(("shelter", s.Layout.ShelterSpots[0], true));
            else
                Note("missiles: BAD no shelter floor in the layout");
            int good = 0;
            foreach (var (name, at, cover) in runs)
            {
                var c = Character.localCharacter;
                var af = c.refs.afflictions;
                // Every status is cleared before each run so the reading after the strike shows
                // only the strike.
                foreach (var k in (CharacterAfflictions.STATUSTYPE[])System.Enum.GetValues(typeof(CharacterAfflictions.STATUSTYPE)))
                    af.SetStatus(k, 0f, true);
                DevTools.WarpLocal(s.Frame.ToWorld(at + Vector3.up * 1.2f));
                yield return new WaitForSecondsRealtime(2.5f);
                // The phone is held only in the shelter run; it is put away again after the loop.
                LostCity.Game.AlertPhone.DevInHand = cover;
                int shelter = LostCity.Game.MissileStrikes.ShelterIndex(s, s.ToLocal(c.Center));
                Vector3 look;
                // In a found shelter the scout looks at the shelter box's centre; otherwise at the
                // middle of the layout's x range and of z from start to wall, both 1.6 above the
                // spot.
                if (cover && shelter >= 0)
                {
                    var box = s.Layout.Shelters[shelter];
                    look = s.Frame.ToWorld(new Vector3((box.Min.x + box.Max.x) * 0.5f, at.y + 1.6f, (box.Min.z + box.Max.z) * 0.5f));
                }
                else look = s.Frame.ToWorld(new Vector3((s.Layout.XMin + s.Layout.XMax) * 0.5f, at.y + 1.6f, (s.Layout.ZStart + s.Layout.WallZ) * 0.5f));
                // Cover is read before firing, then compared with the expected value.
                bool under_ = LostCity.Game.MissileStrikes.UnderCover(s, c);
                float t0 = Time.time;
                LostCity.Game.MissileStrikes.Fire(true);
                // LastWarning is the time until impact; every shot below is timed from t0 against
                // it.
                float warning = LostCity.Game.MissileStrikes.LastWarning;
                Note($"missiles ({name}): alert with {warning:F0} s warning");
                // Aim is held until 1.1 seconds, then a phone shot and two camera shots from the
                // head, then aim held until 1.4 seconds for the flash shot.
                yield return Hold(c, look, t0 + 1.1f);
                // The phone as the player holds it.
                HudShot("missile_" + name + "_phone");
                var pos1 = c.Head;
                var dir1 = c.data.lookDirection;
                var side = Vector3.Cross(Vector3.up, dir1).normalized;
                DevTools.Shot("missile_" + name + "_scout", pos1 + dir1 * 2.2f + Vector3.up * 0.2f, pos1 - Vector3.up * 0.25f, 1280, 720);
                DevTools.Shot("missile_" + name + "_scout_side", pos1 + dir1 * 1.3f - side * 1.6f + Vector3.up * 0.2f, pos1 + dir1 * 0.3f - Vector3.up * 0.2f, 1280, 720);
                yield return Hold(c, look, t0 + 1.4f);
                HudShot("missile_" + name + "_phone_flash");
                // Aim is held until 0.45 seconds before impact, then the first Missile in the
                // scene is looked for.
                yield return Hold(c, look, t0 + warning - 0.45f);
                // The missile in the air just before the impact, seen from beside
                // the scout
                var inAir = UnityEngine.Object.FindFirstObjectByType<Missile>();
                if (inAir != null)
                {
                    var mp = inAir.transform.position;
                    var mf = inAir.transform.forward;
                    var missileSide = Vector3.Cross(mf, Vector3.up).normalized;
                    DevTools.Shot("missile_" + name + "_incoming", c.Head + missileSide * 7f + Vector3.up * 1.5f, mp, 1280, 720);
                    Note($"missiles ({name}): a missile {Vector3.Distance(mp, c.Center):F0} from the scout 0.45 s before the impact");
                }
                else Note($"missiles ({name}): BAD no missile in the air 0.45 s before the impact");
                // 0.15 seconds after impact the blast is shot from behind and to the side, plus a
                // screen capture.
                yield return Hold(c, look, t0 + warning + 0.15f);
                DevTools.Shot("missile_" + name + "_blast", c.Head - dir1 * 9f + side * 5f + Vector3.up * 5f, c.Head, 1280, 720);
                HudShot("missile_" + name + "_blast_fp");
                // WaitForSeconds uses scaled game time, unlike the real-time waits elsewhere.
                yield return new WaitForSeconds(1.6f);
                // Under cover nothing is charged, in the open the configured damage.
                float hp = af.GetCurrentStatus(LostCity.Plugin.MissileStatus.Value);
                // Passes when the cover reading matches; under cover the configured status must
                // stay below 0.05, in the open it must lie within 0.06 of MissileDamage, so a
                // damage of 0.3 passes from 0.24 to 0.36.
                bool ok = under_ == cover && (cover ? hp < 0.05f : Mathf.Abs(hp - LostCity.Plugin.MissileDamage.Value) < 0.06f);
                if (ok) good++;
                Note($"missiles ({name}): under cover {under_} (expected {cover}), {LostCity.Plugin.MissileStatus.Value} after the strike {hp:F2} ({(ok ? "ok" : "BAD")})");
            }
            LostCity.Game.AlertPhone.DevInHand = false;
            Note($"missiles: {good}/{runs.Count} as expected; blast: {LostCity.Game.Blast.Described}");
            // Every MissileStrikes log line is copied into the report.
            foreach (var l in LostCity.Game.MissileStrikes.Log) Note("  " + l);
            var aff = Character.localCharacter.refs.afflictions;
            // All statuses are cleared once more after the last run.
            foreach (var k in (CharacterAfflictions.STATUSTYPE[])System.Enum.GetValues(typeof(CharacterAfflictions.STATUSTYPE)))
                aff.SetStatus(k, 0f, true);
        }

        private IEnumerator ProbeWater()
        {
            var s = CityRuntime.Current;
            Vector3 dock = s.Layout.DockPoint;
            Vector3? openL = null;
            // 16 directions at 22.5° on a ring of radius 9 around the dock, each a ray cast from 5
            // above water level down to 40.
            for (int i = 0; i < 16 && openL == null; i++)
            {
                float ang = i * Mathf.PI / 8f;
                var pl = dock + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * 9f;
                var src = s.Frame.ToWorld(new Vector3(pl.x, s.Layout.Water.Level + 5f, pl.z));
                if (Physics.Raycast(src, Vector3.down, out var hit, 40f, ~0, QueryTriggerInteraction.Ignore))
                {
                    float y = (Quaternion.Inverse(s.Frame.Rotation) * (hit.point - s.Frame.Start)).y;
                    // This spot keeps the bed height, so the warp below puts the scout 1.2 above
                    // the bed.
                    if (Mathf.Abs(y - s.Layout.Water.BedY) < 0.6f) openL = new Vector3(pl.x, y, pl.z);
                }
            }
            if (openL == null) { Note("water: no open water found near the dock"); yield break; }
            var c = Character.localCharacter;
            var af = c.refs.afflictions;
            var stat = LostCity.Plugin.WaterStatus.Value;
            // The status named by WaterStatus is read before the dive, after 4 seconds and after
            // the breath budget.
            float before = af.GetCurrentStatus(stat);
            DevTools.WarpLocal(s.Frame.ToWorld(openL.Value + Vector3.up * 1.2f));
            yield return new WaitForSecondsRealtime(4f);
            float meterMid = LostCity.Game.Drowning.Level;
            float statusMid = af.GetCurrentStatus(stat);
            HudShot("hud_drown_half");
            // The total time in the water is BreathSeconds plus 4 seconds, as the note prints.
            yield return new WaitForSecondsRealtime(LostCity.Plugin.BreathSeconds.Value - 4f + 4f);
            // Past the breath budget
            float meterFull = LostCity.Game.Drowning.Level;
            float statusFull = af.GetCurrentStatus(stat);
            HudShot("hud_drown_full");
            try
            {
                var hudDir = System.IO.Path.Combine(LostCity.Dev.DevDump.Folder, "hud.txt");
                // hud.txt holds Drowning.DescribeHud's text; a failure only logs a warning.
                System.IO.File.WriteAllText(hudDir, LostCity.Game.Drowning.DescribeHud());
            }
            catch (Exception hudEx) { LostCity.Plugin.Log.LogWarning("hud dump failed: " + hudEx.Message); }
            ShotPlayer("water_under");
            DevTools.WarpLocal(s.Frame.ToWorld(dock + Vector3.up * 1.6f));
            yield return new WaitForSecondsRealtime(2f);
            // The drown bar is read after 2 seconds back on the dock.
            float meterDry = LostCity.Game.Drowning.Level;
            Note($"water: drown bar {meterMid:F2} after 4 s under (head under: {LostCity.Game.Drowning.Under}), {meterFull:F2} after {LostCity.Plugin.BreathSeconds.Value + 4f:F0} s; "
                + $"{stat} {before:F3} -> {statusMid:F3} -> {statusFull:F3}; 2 s on the dock: bar {meterDry:F2}");
            // The status is restored to its value from before the dive.
            af.SetStatus(stat, before, true);
        }

        private IEnumerator ProbeCityFeatures()
        {
            var s = CityRuntime.Current;
            // Beehives: how many hang at their planned spots, and berries up on
            // the roofs above the flood line.
            var hives = UnityEngine.Object.FindObjectsByType<Beehive>(FindObjectsSortMode.None);
            var swarmsOnIt = UnityEngine.Object.FindObjectsByType<BeeSwarm>(FindObjectsSortMode.None);
            // A hive counts as placed when it is within 2.5 of any planned hive position.
            int underGoodVent = hives.Count(h => s.Layout.Hives.Any(p => Vector3.Distance(s.Frame.ToWorld(p), h.transform.position) < 2.5f));
            Note($"beehives: {s.Layout.Hives.Count} planned, {underGoodVent} hanging at their pergolas ({hives.Length} hives, {swarmsOnIt.Length} swarms in all)");
            float flood = s.Layout.Water.Level;
            // Berries are items with "berr" in the name whose city-local height is more than 10
            // above the flood level.
            var berries = UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None)
                .Where(i => i.name.IndexOf("berr", StringComparison.OrdinalIgnoreCase) >= 0 && s.ToLocal(i.transform.position).y > flood + 10f)
                .ToList();
            // Up to six distinct names, with "(Clone)" removed.
            Note($"berries up on the roofs: {berries.Count} ({string.Join(", ", berries.Select(i => i.name.Replace("(Clone)", "")).Distinct().Take(6))})");
            Note("ambience: " + LostCity.Game.CityAmbience.Status);

            var plan = s.Layout.Statue;
            // Without a planned roof or a found statue this is BAD and the probe ends, skipping
            // the amulet.
            if (plan == null || s.Statue == null || s.Statue.Statue == null) { Note("statue: BAD " + (s.Statue == null ? "none found in the vanilla slot" : "no roof planned")); yield break; }
            var statue = s.Statue.Statue;
            var fake = statue.GetComponentInChildren<FakeItem>(true);
            Note($"statue: under '{(statue.parent != null ? statue.parent.name : "-")}', active {statue.gameObject.activeInHierarchy}, local {s.ToLocal(statue.position)}, "
                + $"planned footprint middle {plan.Position}, amulet {(fake != null ? $"{s.Statue.Amulet} (index {fake.index}, picked up {fake.pickedUp})" : "none")}");
            var c = Character.localCharacter;
            var size = s.Statue.Size;
            // The first spot beside the footprint that lies on a shelter's roof
            Vector3 standAt = plan.Position;
            // Three candidate spots 1.6 past the footprint's front, right and left edges; the
            // first lying inside a shelter box with a 0.5 margin and within 1 of its top is used,
            // otherwise the footprint middle.
            foreach (var off in new[] { new Vector3(0f, 0f, size.z / 2f + 1.6f), new Vector3(size.x / 2f + 1.6f, 0f, 0f), new Vector3(-size.x / 2f - 1.6f, 0f, 0f) })
            {
                Vector3 mid = plan.Position + off;
                bool boxed = s.Layout.Shelters.Any(b => mid.x > b.Min.x + 0.5f && mid.x < b.Max.x - 0.5f
                    && mid.z > b.Min.z + 0.5f && mid.z < b.Max.z - 0.5f && Mathf.Abs(b.Max.y - mid.y) < 1f);
                if (boxed) { standAt = mid; break; }
            }
            DevTools.WarpLocal(s.Frame.ToWorld(standAt) + Vector3.up * 1.5f);
            yield return new WaitForSecondsRealtime(3.5f);
            // Look at the amulet on the statue
            Vector3 aim = fake != null ? fake.transform.position : statue.position + Vector3.up * size.y;
            yield return LookAt(c, aim, 0.6f);
            ShotPlayer("statue_near");
            Note($"statue: scout beside it at local {s.ToLocal(c.Center)}, grounded {c.data.isGrounded}, {Vector3.Distance(c.Center, aim):F1} from the amulet");

            if (fake == null) yield break;
            // Moved to 1.8 from the amulet, along the line toward the scout's current centre.
            DevTools.WarpLocal(aim - (aim - c.Center).normalized * 1.8f);
            yield return new WaitForSecondsRealtime(1.5f);
            yield return HoldInteract(c, fake.Center(), 0.5f);
            yield return new WaitForSecondsRealtime(1.5f);
            string how = "interact";
            // Fallback when the held interaction left the amulet in place.
            if (!fake.pickedUp && fake.gameObject.activeSelf)
            {
                fake.Interact(c);   // hold did not pick it in this run: take the same one-shot path
                how = "a direct FakeItem.Interact (the hover did not pick it)";
                yield return new WaitForSecondsRealtime(1.5f);
            }
            string names = string.Join(", ", c.player.itemSlots.Where(sl => sl != null && sl.prefab != null).Select(sl => sl.prefab.name));
            // The amulet counts as taken when any slot's prefab name contains "Amulet".
            bool inInventory = names.IndexOf("Amulet", StringComparison.OrdinalIgnoreCase) >= 0;
            Note($"statue: amulet {(inInventory ? "ok, in the inventory" : "BAD, not in the inventory")} after {how}; slots: {names}");
        }

        /// <summary>
        /// The layout's extra probe spots: the scout is put on each and must
        /// stand there.
        /// </summary>
        private IEnumerator ProbeExtras()
        {
            var s = CityRuntime.Current;
            int ok = 0, n = 0;
            // Each probe is a name and a city-local point from the layout.
            foreach (var (name, local) in s.Layout.Probes)
            {
                // Clear every status so none carries over into the next spot
                var a = Character.localCharacter.refs.afflictions;
                foreach (var k in (CharacterAfflictions.STATUSTYPE[])System.Enum.GetValues(typeof(CharacterAfflictions.STATUSTYPE)))
                    a.SetStatus(k, 0f, true);
                Vector3 target = s.Frame.ToWorld(local);
                DevTools.WarpLocal(target + Vector3.up * 1.2f);
                yield return new WaitForSecondsRealtime(2.2f);
                var c = Character.localCharacter;
                float dy = c.Center.y - target.y;
                // Standing means grounded with dy between 0.4 and 2.3.
                bool good = c.data.isGrounded && dy > 0.4f && dy < 2.3f;
                if (good) ok++;
                n++;
                Note($"probe {name}: {(good ? "ok " : "BAD")} dy {dy:F2} grounded {c.data.isGrounded}");
                // Named by a running two-digit count and the name with spaces turned into
                // underscores, so the third probe named "a b" gives "probe_03_a_b".
                ShotPlayer($"probe_{n:00}_{name.Replace(' ', '_')}");
            }
            Note($"extra probes: {ok}/{n} standable");
        }

        private IEnumerator ProbeBridges()
        {
            var s = CityRuntime.Current;
            // At most the first six bridges are checked.
            int n = Mathf.Min(6, s.Layout.Bridges.Count);
            int ok = 0;
            for (int i = 0; i < n; i++)
            {
                var b = s.Layout.Bridges[i];
                float len = Vector3.Distance(b.From, b.To);
                Vector3 mid = (b.From + b.To) * 0.5f + Vector3.down * len * 0.04f;
                Vector3 target = s.Frame.ToWorld(mid);
                DevTools.WarpLocal(target + Vector3.up * 1.6f);
                yield return new WaitForSecondsRealtime(2.5f);
                var c = Character.localCharacter;
                float dy = c.Center.y - target.y;
                bool good = c.data.isGrounded && dy > 0.3f && dy < 2.5f;
                if (good) ok++;
                Note($"bridge {i} ({len:F0} long) {(good ? "ok " : "BAD")}: dy {dy:F2} grounded {c.data.isGrounded}");
                // Only misses among the first three bridges get a screenshot.
                if (!good && i < 3) ShotPlayer($"bad_bridge_{i}");
            }
            Note($"bridges: {ok}/{n} walkable at midpoint");
        }

        private static void ShotPlayer(string name)
        {
            var cam = Camera.main;
            if (cam == null) return;
            // Shoots from the main camera along its forward, aimed 10 ahead; nothing is shot when
            // there is no main camera.
            DevTools.Shot(name, cam.transform.position, cam.transform.position + cam.transform.forward * 10f, 1600, 900);
        }

        private void Finish()
        {
            // After play mode nothing is written and the game keeps running.
            if (_playing) return;
            try
            {
                System.IO.Directory.CreateDirectory(DevDump.Folder);
                // The whole report is written at once; a failure is only logged as a warning.
                System.IO.File.WriteAllText(System.IO.Path.Combine(DevDump.Folder, "autotest.txt"), _report.ToString());
            }
            catch (Exception ex) { Plugin.Log.LogWarning("autotest report failed: " + ex.Message); }
            if (Plugin.AutoTestQuit.Value)
            {
                Note("quitting");
                // The "quitting" note reaches the log but not the file, which was already written.
                Application.Quit();
            }
        }
    }
}
