using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using LostCity.Core;
using LostCity.Gen;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;
using Object = UnityEngine.Object;

namespace LostCity.Game
{
    // Item vending machines in the city. Holding interact on one for half a second drops one
    // item from the configured pool, sometimes a legendary one, in front of the machine.
    //
    // Each machine carries a few snacks and, once the last is taken, stays empty for the rest
    // of the run. The stock is a room property shared by the whole team, counted by the master
    // when a request arrives, so every player sees the same machines.
    public static class Vending
    {
        public const byte RequestCode = 178;
        public const string StateKey = "LostCity.vend"; // "<runSeed>|<uses>|<slot counts>"

        static bool _registered;
        static string _run;
        static int[] _used;
        static int _uses;
        static object _seen;
        static string _seenRun;
        static Item[] _allItems;

        static readonly List<VendingMachine> Machines = new List<VendingMachine>();
        public static readonly List<string> Dispensed = new List<string>(); // prefab names, audit trail
        public static int Lowered, Removed;

        static readonly Dictionary<string, string> Resolved = new Dictionary<string, string>();
        static readonly System.Random Dice = new System.Random();
        static readonly Color32 White = new Color32(255, 255, 255, 255);
        // Material slot of each of the sixteen stock slots.
        static readonly int[] Stock = { 6, 4, 5, 6, 4, 6, 5, 4, 5, 5, 6, 4, 4, 5, 6, 5 };

        // Where a dispensed item appears, in the machine's local space.
        internal static readonly Vector3 Flap = new Vector3(0.19f, 0.45f, 0.70f);

        // Material slots of the model.
        const int Body = 0, Trim = 1, Dark = 2, Lit = 3, Red = 4, Blue = 5, Yellow = 6, Dirt = 7, Slots = 8;
        const int HalfStock = 0b1001_0110_0010_1101; // the slots still stocked on the partly taken stage
        const float Bleach = 0.4f; // what time and sunlight did to the brand colours
        const float Grime = 0.8f;  // it has been here a very long time

        // Snacks per machine from the config, clamped to 1..9.
        static int Uses { get { return Mathf.Clamp(Plugin.VendingUses.Value, 1, 9); } }

        static string Run()
        {
            return (PhotonNetwork.CurrentRoom?.CustomProperties[BridgeWear.RunKey] as string) ?? "";
        }

        public static void Register()
        {
            if (_registered) return;
            _registered = true;
            PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
        }

        // ---- the machines ---------------------------------------------------

        public static int Build(CityLayout layout, Transform root, MaterialLibrary materials,
            PhysicsMaterial physics, int layer, List<string> report)
        {
            Machines.Clear();
            _run = null;
            _used = null;
            _seen = null;
            _seenRun = null;
            Lowered = 0;
            Removed = 0;
            Dispensed.Clear();
            report.Add("vending items: " + DescribeItems());

            if (layout.Vending.Count == 0)
            {
                report.Add("vending: no machines");
                return 0;
            }

            var go = new GameObject("Vending");
            go.transform.SetParent(root, false);

            Mesh[] stages = Meshes();

            // Two faded paints, red and blue, both quieter than their catalogue colour.
            Material red = Faded(materials.For(Surface.SignRed), "LostCity_VendingRed");
            Material blue = Faded(materials.For(Surface.SignBlue), "LostCity_VendingBlue");
            // Body, trim, inner dark, bulb, and the colour lines (red, blue, yellow, dirt).
            Material[][] looks =
            {
                Look(materials, red),
                Look(materials, blue),
            };
            report.Add("vending paint: " + Colours(red) + "; " + Colours(blue));

            int uses = Uses;
            for (int i = 0; i < layout.Vending.Count; i++)
            {
                VendingPlan plan = layout.Vending[i];
                var m = new GameObject(string.Format("Vending_{0:000}", i)) { layer = layer };
                m.transform.SetParent(go.transform, false);
                m.transform.localPosition = plan.Position;
                m.transform.localRotation = Quaternion.LookRotation(plan.Facing, Vector3.up);

                m.AddComponent<MeshFilter>().sharedMesh = stages[0];
                m.AddComponent<MeshRenderer>().sharedMaterials = looks[Mathf.Clamp(plan.Variant, 0, looks.Length - 1)];

                var col = m.AddComponent<BoxCollider>();
                col.center = new Vector3(0f, 1.35f, 0f);
                col.size = new Vector3(1.4f, 2.7f, 1.1f);
                if (physics != null) col.sharedMaterial = physics;

                var machine = m.AddComponent<VendingMachine>();
                machine.Index = i;
                machine.Stages = stages;
                machine.Uses = uses;
                Machines.Add(machine);
            }

            go.AddComponent<VendingBank>();
            report.Add(string.Format("vending: {0} machines, {1} snacks each (requests: event {2} to the master; stock: room property '{3}')",
                Machines.Count, uses, RequestCode, StateKey));
            return Machines.Count;
        }

        // The interaction. The master serves the request itself; anyone else in a room sends
        // it to the master.
        internal static void Request(VendingMachine m)
        {
            if (m == null) return;
            if (PhotonNetwork.IsMasterClient)
            {
                Serve(Run(), m.Index); // local = we ARE the master; RaiseEvent wouldn't loop it back anyway
                return;
            }
            if (PhotonNetwork.InRoom) Send(m.Index);
        }

        // Dev: sends the request as an event, whoever is asking.
        public static void DevRequestByEvent(VendingMachine m) { Send(m.Index); }

        static void Send(int index)
        {
            PhotonNetwork.RaiseEvent(RequestCode, new object[] { Run(), index },
                new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient },
                SendOptions.SendReliable);
        }

        static void OnEvent(EventData e)
        {
            if (e.Code != RequestCode || !(e.CustomData is object[] args) || args.Length < 2) return;
            try
            {
                Serve(args[0] as string ?? "",
                    Convert.ToInt32(args[1], CultureInfo.InvariantCulture));
            }
            catch (Exception ex) { Plugin.Log.LogDebug("vending request: " + ex.Message); }
        }

        // Master only: spend one snack, spawn the item at the flap and publish the counts to the
        // room, so late joiners and the master's successor see the same stock.
        static void Serve(string run, int index)
        {
            if (!PhotonNetwork.IsMasterClient || run != Run()) return; // a late event of an old run
            if (_used == null || _run != run || _used.Length != Machines.Count) Load(run);
            if (index < 0 || index >= _used.Length || _used[index] >= _uses) return;
            VendingMachine m = Machines[index];
            if (m == null) return;

            string prefab = Roll();
            if (prefab == null)
            {
                Plugin.Log.LogWarning("Vending: none of [Vending] Items is an item in Resources/0_Items.");
                return;
            }

            _used[index]++;
            Spawn(m, prefab);
            Publish(run);
        }

        static void Load(string run)
        {
            _run = run;
            _used = new int[Machines.Count];
            _uses = Uses;
            if (Parse(PhotonNetwork.CurrentRoom?.CustomProperties[StateKey] as string, run,
                out int u, out string counts))
            {
                _uses = u;
                for (int i = 0; i < _used.Length && i < counts.Length; i++)
                    _used[i] = Mathf.Clamp(counts[i] - '0', 0, 9);
            }
        }

        static void Publish(string run)
        {
            var sb = new System.Text.StringBuilder(run.Length + 4 + _used.Length);
            sb.Append(run).Append('|').Append(_uses.ToString(CultureInfo.InvariantCulture)).Append('|');
            foreach (int u in _used) sb.Append((char)('0' + Mathf.Clamp(u, 0, 9)));
            string state = sb.ToString();
            PhotonNetwork.CurrentRoom?.SetCustomProperties(new Hashtable { [StateKey] = state });
            Apply(state, run); // our own machine must not wait for the echo to look spent
        }

        static void Spawn(VendingMachine m, string prefab)
        {
            Transform t = m.transform;
            Vector3 spigot = t.TransformPoint(Flap); // a little way in front of the bin
            Quaternion rot = t.rotation * Quaternion.Euler(0f, 90f + (float)(Dice.NextDouble() * 60 - 30), 0f);
            GameObject go = PhotonNetwork.InstantiateItemRoom(prefab, spigot, rot);
            var item = go != null ? go.GetComponent<Item>() : null;
            if (item == null)
            {
                Plugin.Log.LogWarning("Vending: could not spawn '" + prefab + "'.");
                return;
            }
            // Sync the first frames, make it physical in place for everyone, then push it out.
            item.ForceSyncForFrames(10);
            go.GetComponent<PhotonView>().RPC("SetKinematicRPC", RpcTarget.AllBuffered, false, spigot, rot);
            if (item.rig != null)
            {
                item.rig.linearVelocity = t.forward * 1.4f + Vector3.up * 0.8f;
                item.rig.angularVelocity = new Vector3((float)Dice.NextDouble() - 0.5f, (float)Dice.NextDouble() - 0.5f, (float)Dice.NextDouble() - 0.5f) * 4f;
            }
            Dispensed.Add(prefab);
            Plugin.Log.LogInfo(string.Format("Vending: machine {0} dropped a '{1}' ({2} left).", m.Index, prefab, _uses - _used[m.Index]));
        }

        // ---- joining: the snacks already taken stay taken ---------------------

        // Read the room's agreed state and show it; skipped when neither the state nor the run
        // changed since the last look, unless forced.
        internal static void Sync(bool force = false)
        {
            if (!PhotonNetwork.InRoom) return;
            object state = PhotonNetwork.CurrentRoom.CustomProperties[StateKey];
            string run = Run();
            if (!force && state == _seen && run == _seenRun) return;
            _seen = state;
            _seenRun = run;
            Apply(state as string, run);
        }

        static void Apply(string state, string run)
        {
            bool live = Parse(state, run, out int uses, out string counts);
            for (int i = 0; i < Machines.Count; i++)
            {
                VendingMachine m = Machines[i];
                if (m == null) continue;
                m.Show(live && i < counts.Length ? Mathf.Clamp(counts[i] - '0', 0, 9) : 0,
                    live ? uses : Uses);
            }
        }

        static bool Parse(string state, string run, out int uses, out string counts)
        {
            uses = 0;
            counts = "";
            if (string.IsNullOrEmpty(state)) return false;
            string[] parts = state.Split('|');
            if (parts.Length != 3 || parts[0] != run
                || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out uses)
                || uses < 1)
                return false;
            counts = parts[2];
            return true;
        }

        // ---- the item: configured, weighted, legendary on a roll ------------

        // name[:weight], comma or semicolon separated. Weight 0 takes a line out without deleting
        // it; a name that isn't an item in the bundle is set aside and reported in missing.
        static List<(string Prefab, float Weight)> Items(List<string> missing = null)
        {
            var list = new List<(string, float)>();
            string[] lines = (Plugin.VendingItems.Value ?? "").Split(',', ';');
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                int colon = line.LastIndexOf(':');
                string name = (colon >= 0 ? line.Substring(0, colon) : line).Trim();
                float weight = 1f;
                if (colon >= 0 && !float.TryParse(line.Substring(colon + 1).Trim(),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out weight))
                    weight = 0f;
                if (name.Length == 0 || weight <= 0f) continue;
                string prefab = Prefab(name);
                if (prefab != null) list.Add((prefab, weight));
                else missing?.Add(name);
            }
            return list;
        }

        // A prefab name, either spaced or not, case insensitive; null if it isn't an item in
        // the bundle. The Fortnite milk is ours, found by its own names once it is registered.
        static string Prefab(string want)
        {
            if (FortniteMilk.IsName(want)) return FortniteMilk.Ready ? FortniteMilk.ItemName : null;
            if (Resolved.TryGetValue(want, out string cached)) return cached;
            string result = null;
            GameObject asPrefab = Resources.Load<GameObject>("0_Items/" + want);
            if (asPrefab != null && asPrefab.GetComponent<Item>() != null)
            {
                result = asPrefab.name;
            }
            else
            {
                _allItems = _allItems ?? Resources.LoadAll<Item>("0_Items");
                string wanted = want.Replace(" ", "");
                foreach (Item i in _allItems)
                {
                    if (!string.Equals(i.name.Replace(" ", ""), wanted, StringComparison.OrdinalIgnoreCase)) continue;
                    result = i.name;
                    break;
                }
            }
            Resolved[want] = result;
            return result;
        }

        static string Roll()
        {
            if (Dice.NextDouble() < Mathf.Clamp01(Plugin.VendingLegendary.Value))
            {
                List<string> legends = Legendaries();
                if (legends.Count > 0) return legends[Dice.Next(legends.Count)];
            }
            var items = Items();
            float total = 0f;
            foreach ((string _, float w) in items) total += w;
            if (total <= 0f) return null;
            float r = (float)Dice.NextDouble() * total;
            foreach ((string name, float w) in items)
            {
                if ((r -= w) < 0f) return name;
            }
            return items[items.Count - 1].Prefab;
        }

        // Every legendary item the game can spawn somewhere, by prefab name.
        internal static List<string> Legendaries()
        {
            var found = new List<string>();
            ItemDatabase db = Zorro.Core.SingletonAsset<ItemDatabase>.Instance;
            if (db == null) return found;
            foreach (Item item in db.itemLookup.Values)
            {
                if (item == null) continue;
                LootData loot = item.GetComponent<LootData>();
                if (loot == null || loot.Rarity != Rarity.Legendary
                    || loot.spawnLocations == 0) continue;
                bool ok;
                try { ok = item.IsValidToSpawn(); }
                catch (Exception) { ok = false; }
                if (ok && Prefab(item.name) != null && !found.Contains(item.name)) found.Add(item.name);
            }
            found.Sort(StringComparer.Ordinal);
            return found;
        }

        public static string DevOdds(int n)
        {
            var tally = new Dictionary<string, int>();
            for (int i = 0; i < n; i++)
            {
                string pick = Roll() ?? "nothing";
                tally[pick] = tally.TryGetValue(pick, out int c) ? c + 1 : 1;
            }
            var parts = new List<string>();
            foreach (var kv in tally) parts.Add(string.Format("'{0}' {1:F1}%", kv.Key, kv.Value * 100f / n));
            return string.Join(", ", parts);
        }

        static string DescribeItems()
        {
            var missing = new List<string>();
            var items = Items(missing);
            float total = 0f;
            foreach ((string _, float w) in items) total += w;
            var parts = new List<string>();
            foreach ((string prefab, float w) in items) parts.Add(string.Format("'{0}' {1:F0}%", prefab, w / total * 100f));
            List<string> legends = Legendaries();
            return (parts.Count > 0 ? string.Join(", ", parts) : "none")
                + (missing.Count > 0 ? "; not in Resources/0_Items: " + string.Join(", ", missing) : "")
                + string.Format("; legendary {0:0.##}% of the rolls: {1}", Mathf.Clamp01(Plugin.VendingLegendary.Value) * 100f,
                    legends.Count > 0 ? string.Join(", ", legends) : "none");
        }

        static Material[] Look(MaterialLibrary lib, Material body)
        {
            return new[] { body, lib.For(Surface.Steel), lib.For(Surface.Window), lib.For(Surface.Paint),
                lib.For(Surface.SignRed), lib.For(Surface.SignBlue), lib.For(Surface.SignYellow), lib.For(Surface.Grime) };
        }

        // A bleached, dirtied copy of the brand material: every colour property is pulled toward
        // its grey, then the first base colour found is darkened.
        static Material Faded(Material src, string name)
        {
            var m = new Material(src) { name = name };
            Shader sh = m.shader;
            for (int i = 0; i < sh.GetPropertyCount(); i++)
            {
                if (sh.GetPropertyType(i) != UnityEngine.Rendering.ShaderPropertyType.Color) continue;
                string p = sh.GetPropertyName(i);
                Color c = m.GetColor(p);
                float luma = c.r * 0.30f + c.g * 0.59f + c.b * 0.11f;
                m.SetColor(p, new Color(
                    Mathf.Lerp(c.r, luma, Bleach),
                    Mathf.Lerp(c.g, luma, Bleach),
                    Mathf.Lerp(c.b, luma, Bleach), c.a));
            }

            // The dirt: darken the first base colour property the shader has
            foreach (string p in new[] { "_Tint", "_BaseColor", "_Color", "_Color1" })
            {
                if (!m.HasProperty(p)) continue;
                Color c = m.GetColor(p);
                m.SetColor(p, new Color(c.r * Grime, c.g * Grime, c.b * Grime, c.a));
                break;
            }
            return m;
        }

        static string Colours(Material m)
        {
            var parts = new List<string>();
            foreach (string p in new[] { "_Tint", "_BaseColor", "_Color1", "_Color21", "_Color3" })
            {
                if (!m.HasProperty(p)) continue;
                Color c = m.GetColor(p);
                parts.Add(string.Format("{0} ({1:F2}, {2:F2}, {3:F2})", p, c.r, c.g, c.b));
            }
            return m.name + ": " + string.Join(" ", parts);
        }

        // ---- models ---------------------------------------------------------

        static Mesh[] Meshes()
        {
            var result = new Mesh[3];
            for (int stage = 0; stage < 3; stage++)
            {
                var mb = new MeshBuilder();
                Model(mb, stage);
                result[stage] = mb.ToMesh("LostCity_Vending_" + stage, Slots);
            }
            return result;
        }

        static void Model(MeshBuilder mb, int stage)
        {
            const int Body = 0, Trim = 1, Dark = 2, Lit = 3, Red = 4, Blue = 5, Yellow = 6, Dirt = 7;

            void Box(int slot, float x0, float y0, float z0, float x1, float y1, float z1)
            {
                mb.Box(slot, new Vector3((x0 + x1) * 0.5f, (y0 + y1) * 0.5f, (z0 + z1) * 0.5f),
                    new Vector3(x1 - x0, y1 - y0, z1 - z0), Quaternion.identity, White, false, false);
            }

            bool empty = stage == 2;

            // --- the shell: plinth, back, front frame and the back panel of the stock window ---
            Box(Trim, -0.67f, +0.00f, -0.52f, 0.67f, 0.10f, 0.50f);      // plinth
            Box(Body, -0.70f, 0.10f, -0.55f, 0.70f, 2.70f, 0.27f);       // back
            Box(Body, -0.70f, 0.10f, 0.27f, 0.70f, 0.95f, 0.55f);        // lower front (trays live in +z)
            Box(Body, -0.70f, 2.45f, 0.27f, 0.70f, 2.70f, 0.55f);        // roof front
            Box(Body, -0.70f, 0.95f, 0.27f, -0.24f, 2.45f, 0.55f);       // outer front, glass column
            Box(Body, 0.62f, 0.95f, 0.27f, 0.70f, 2.45f, 0.55f);         // outer front, vend column
            Box(stage == 2 ? Dark : Lit, -0.24f, 0.95f, 0.27f, 0.62f, 2.45f, 0.285f); // back panel

            // The shelves: four ledges the stock sits on
            for (int row = 0; row < 4; row++)
            {
                float y = 1.00f + row * 0.36f;
                Box(Trim, -0.24f, y - 0.025f, 0.285f, 0.62f, y, 0.49f);
            }
            // Frame rails round the stock window
            Box(Trim, -0.27f, 0.92f, 0.55f, 0.65f, 0.96f, 0.57f);
            Box(Trim, -0.27f, 2.44f, 0.55f, 0.65f, 2.48f, 0.57f);
            Box(Trim, -0.27f, 0.96f, 0.55f, -0.23f, 2.44f, 0.57f);
            Box(Trim, 0.61f, 0.96f, 0.55f, 0.65f, 2.44f, 0.57f);

            // --- stock: sixteen visible slots, one snack each ------------------
            // The two lower rows are packets, the two upper rows cans.
            const float pitch = 0.215f;
            for (int slot = 0; slot < 16; slot++)
            {
                if (empty) continue; // the empty machine has no stock
                if (stage == 1 && (HalfStock & (1 << slot)) == 0) continue;
                int row = slot / 4;
                float y = 1.0f + row * 0.36f;
                float x = -0.24f + (slot % 4 + 0.5f) * pitch;
                float z = 0.38f;
                if (row >= 2)
                    Can(mb, Stock[slot], new Vector3(x, y, z), 0.065f, row == 2 ? 0.26f : 0.22f);
                else
                    Box(Stock[slot], x - 0.075f, y, z - 0.045f, x + 0.075f, y + (row == 0 ? 0.15f : 0.24f), z + 0.045f);
            }

            // --- the selection panel: a dark plate, a red strip and a grid of buttons ---
            Box(Dark, -0.62f, 1.5f, 0.55f, -0.30f, 2.28f, 0.562f);
            Box(stage == 2 ? Dark : Red, -0.58f, 2.14f, 0.562f, -0.34f, 2.23f, 0.57f);
            for (int row = 0; row < 4; row++)
                for (int col = 0; col < 2; col++)
                {
                    float x = -0.56f + col * 0.14f;
                    float y = 1.7f + row * 0.11f;
                    Box(stage == 2 ? Trim : Lit, x, y, 0.562f, x + 0.09f, y + 0.06f, 0.58f);
                }

            const float flat = 0.562f; // the front of the panel plate
            Box(Trim, -0.50f, 1.56f, flat, -0.42f, 1.62f, flat + 0.023f); // the keypad below the buttons
            Box(stage == 2 ? Dark : Lit, -0.64f, 2.49f, 0.45f + 0.10f, 0.64f, 2.65f, 0.45f + 0.11f); // lit base marquee

            // --- sign, the only legible colour ------------------------
            Box(Yellow, -0.40f, 2.54f, 0.45f + 0.11f, Bleach, 2.60f, 0.45f + 0.116f); // brand rule, below the marquee

            // --- coin slot + plate around the bin ---
            Box(Dark, -0.22f, 0.30f, 0.45f + 0.10f, 0.58f, 0.62f, 0.45f + 0.11f);
            Box(Trim, -0.24f, 0.57f, 0.45f + 0.11f, 0.60f, 0.62f, 0.59f);
            Box(Trim, -0.24f, 0.25f, 0.45f + 0.10f, 0.60f, 0.30f, 0.62f);

            // --- dirt: streaks on both sides of the shell ---
            foreach (float side in new float[] { -1f, 1f })
            {
                float x = side * 0.70f + side * 0.004f; // just proud of the side

                float s = side * 0.20f;
                Vector3 nx = new Vector3(side, 0f, 0f);
                Quad(mb, Dirt, new Vector3(x, 0.10f, -0.55f), new Vector3(x, 0.10f, 0.55f),
                    new Vector3(x, 0.45f, 0.55f), new Vector3(x, 0.45f, -0.55f), nx);
                Quad(mb, Dirt, new Vector3(x, 1.20f, s - 0.05f), new Vector3(x, 1.20f, s + 0.05f),
                    new Vector3(x, 2.68f, s + 0.08f), new Vector3(x, 2.68f, s - 0.08f), nx);
            }
            // crust along the plinth face and over the roof
            Quad(mb, Dirt, new Vector3(-0.70f, 0.10f, 0.554f), new Vector3(0.70f, 0.10f, 0.554f),
                new Vector3(0.70f, 0.24f, 0.554f), new Vector3(-0.70f, 0.24f, 0.554f), Vector3.forward);
            Quad(mb, Dirt, new Vector3(-0.70f, 2.704f, -0.55f), new Vector3(0.70f, 2.704f, -0.55f),
                new Vector3(0.70f, 2.704f, 0.55f), new Vector3(-0.70f, 2.704f, 0.55f), Vector3.up);
        }

        // A snack can: a six-sided cylinder with a lid, in the slot's material
        static void Can(MeshBuilder mb, int slot, Vector3 bottom, float radius, float height)
        {
            Vector3 top = bottom + Vector3.up * height;
            const int faces = 6;
            for (int i = 0; i < faces; i++)
            {
                float a = i * Mathf.PI * 2f / faces, b = (i + 1) * Mathf.PI * 2f / faces;
                Vector3 p = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius;
                Vector3 q = new Vector3(Mathf.Cos(b), 0f, Mathf.Sin(b)) * radius;
                Quad(mb, slot, bottom + p, bottom + q, top + q, top + p, (p + q).normalized);
                Quad(mb, slot, top, top + p, top + q, top + q, Vector3.up);
            }
        }

        // Winding-corrected: normal points where you expect (callers pass outward/up)
        static void Quad(MeshBuilder mb, int slot, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 facing)
        {
            if (Vector3.Dot(Vector3.Cross(d - a, b - a), facing) < 0f)
            {
                Vector3 t = b; b = d; d = t;
            }
            mb.Quad(slot, a, b, c, d, new Color32(255, 255, 255, 255));
        }
    }

    // One machine: a hold-to-interact prompt that asks for a snack. A machine out of snacks no
    // longer offers the prompt and stays that way until the city is built again.
    public sealed class VendingMachine : MonoBehaviour, IInteractibleConstant
    {
        public const float HoldSeconds = 0.5f;

        public int Index;
        public Mesh[] Stages;
        public int Used;        // snacks taken, read from the shared room count
        public int Uses = 2;    // snacks on the room's count
        public bool Empty { get { return Used >= Uses; } }

        // Shows the stage for the shared count: full, partly taken or empty (see Vending.Apply).
        internal void Show(int used, int uses)
        {
            Used = used;
            Uses = Mathf.Max(1, uses);
            if (Stages == null) return;
            Mesh want = Stages[used <= 0 ? 0 : Empty ? 2 : 1];
            var filter = GetComponent<MeshFilter>();
            if (filter != null && filter.sharedMesh != want) filter.sharedMesh = want;
        }

        // ---- Interaction ----
        public bool IsInteractible(Character interactor) { return !Empty; }
        public void Interact(Character interactor) { }
        public void HoverEnter() { Highlight(1f); }
        public void HoverExit() { Highlight(0f); }
        public Vector3 Center() { return transform.TransformPoint(new Vector3(0f, 1.62f, 0.55f)); }
        public Transform GetTransform() { return transform; }
        public string GetInteractionText() { return "GET A SNACK"; }
        public string GetName() { return "VENDING MACHINE"; }
        public bool holdOnFinish { get { return false; } }

        // Constant interactible: hold for HoldSeconds, then the request goes out
        public bool IsConstantlyInteractable(Character interactor) { return !Empty; }
        public float GetInteractTime(Character interactor) { return HoldSeconds; }
        public void Interact_CastFinished(Character interactor)
        {
            if (Empty || interactor == null || !interactor.IsLocal) return;
            Vending.Request(this);
        }
        public void CancelCast(Character interactor) { }
        public void ReleaseInteract(Character interactor) { }

        MeshRenderer _renderer;
        MaterialPropertyBlock _mpb;
        void Highlight(float on)
        {
            if (_renderer == null) _renderer = GetComponent<MeshRenderer>();
            if (_renderer == null) return;
            _mpb = _mpb ?? new MaterialPropertyBlock();
            _mpb.SetFloat(Item.PROPERTY_INTERACTABLE, on);
            _renderer.SetPropertyBlock(_mpb);
        }
    }
}
