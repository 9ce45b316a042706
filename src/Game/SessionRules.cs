using System;
using System.Collections.Generic;
using System.Globalization;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LostCity.Game;

// The generator's outcome depends on the seed and every tuning value below, so host and
// guests derive the same city as long as they carry the same rules. The host publishes them
// on its room; guests use what the host publishes.
//
// Bump the generator number when a generator change alters the city produced by existing
// settings, so mixed-version parties are flagged.
public sealed class SessionRules
{
    public const string Key = "LostCity.rules";
    public string ModVersion;
    public int Generator;

    // City-shape rules: generation-changing
    public bool Enabled;
    public int Seed;
    public float FloodBelowStart;
    public float FloodDepth;
    public float MaxClimb;
    public float ShortcutClimb;
    public float WallStamina;
    public float FacadeStamina;
    public float VendingChance;

    // Weather rules: not generation-changing
    public bool Missiles;
    public bool Storms;
    public float MissileStart;
    public float MissileStop;

    public static SessionRules Local() => new()
    {
        ModVersion = Plugin.Version,
        Generator = 7,
        Enabled = Plugin.Enabled.Value,
        Seed = Plugin.FixedSeed.Value,
        FloodBelowStart = Plugin.FloodBelowStart.Value,
        FloodDepth = Plugin.WaterDepth.Value,
        MaxClimb = Plugin.MaxClimb.Value,
        ShortcutClimb = Plugin.ShortcutClimb.Value,
        WallStamina = Plugin.WallStamina.Value,
        FacadeStamina = Plugin.FacadeStamina.Value,
        VendingChance = Plugin.VendingChance.Value,
        Missiles = Plugin.Missiles.Value,
        Storms = Plugin.Storms.Value,
        MissileStart = Plugin.MissileStartProgress.Value,
        MissileStop = Plugin.MissileStopHeight.Value
    };

    // Clamped, so a corrupt or hostile published value can never put the generator into an
    // unfinished state.
    public LostCity.Gen.GenSettings ToGenSettings()
    {
        float climb = Mathf.Clamp(MaxClimb, 12f, 36f);
        return new LostCity.Gen.GenSettings
        {
            FloodBelowStart = Mathf.Clamp(FloodBelowStart, 20f, 80f),
            WaterDepth = Mathf.Clamp(FloodDepth, 2f, 30f),
            MaxClimb = climb,
            ShortcutBudget = Mathf.Max(climb + 2f, Mathf.Clamp(ShortcutClimb, 14f, 40f)),
            WallStaminaMultiplier = Mathf.Clamp(WallStamina, 1f, 4f),
            FacadeStaminaMultiplier = Mathf.Clamp(FacadeStamina, 1f, 3f),
            VendingChance = Mathf.Clamp01(VendingChance)
        };
    }

    public override string ToString()
    {
        var sb = new System.Text.StringBuilder();
        void Add(string k, string v) => sb.Append(sb.Length > 0 ? ";" : "").Append(k).Append('=').Append(v);
        void F(string k, float v) => Add(k, v.ToString("R", CultureInfo.InvariantCulture));
        Add("v", ModVersion);
        Add("g", Generator.ToString(CultureInfo.InvariantCulture));
        Add("on", Enabled ? "1" : "0");
        Add("seed", Seed.ToString(CultureInfo.InvariantCulture));
        F("flood", FloodBelowStart);
        F("depth", FloodDepth);
        F("climb", MaxClimb);
        F("short", ShortcutClimb);
        F("wall", WallStamina);
        F("facade", FacadeStamina);
        F("vend", VendingChance);
        Add("mis", Missiles ? "1" : "0");
        F("mstart", MissileStart);
        F("mstop", MissileStop);
        Add("storms", Storms ? "1" : "0");
        return sb.ToString();
    }

    // Unknown fields are ignored; missing fields keep the local value, so a shorter or newer
    // string still parses.
    public static SessionRules Parse(string text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        var kv = new Dictionary<string, string>();
        foreach (var pair in text.Split(';'))
        {
            int i = pair.IndexOf('=');
            if (i > 0) kv[pair.Substring(0, i)] = pair.Substring(i + 1);
        }
        if (!kv.ContainsKey("v") || !kv.ContainsKey("on")) return null;

        float F(string k, float fallback) =>
            kv.TryGetValue(k, out var s) && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : fallback;
        int I(string k, int fallback) =>
            kv.TryGetValue(k, out var s) && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : fallback;
        bool B(string k, bool fallback) => kv.TryGetValue(k, out var s) ? s == "1" : fallback;

        var r = Local();
        r.ModVersion = kv["v"];
        r.Generator = I("g", -1);
        r.Enabled = B("on", r.Enabled);
        r.Seed = I("seed", r.Seed);
        r.FloodBelowStart = F("flood", r.FloodBelowStart);
        r.FloodDepth = F("depth", r.FloodDepth);
        r.MaxClimb = F("climb", r.MaxClimb);
        r.ShortcutClimb = F("short", r.ShortcutClimb);
        r.WallStamina = F("wall", r.WallStamina);
        r.FacadeStamina = F("facade", r.FacadeStamina);
        r.VendingChance = F("vend", r.VendingChance);
        r.Missiles = B("mis", r.Missiles);
        r.MissileStart = F("mstart", r.MissileStart);
        r.MissileStop = F("mstop", r.MissileStop);
        r.Storms = B("storms", r.Storms);
        return r;
    }

    static bool Online => PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode;

    public static SessionRules FromRoom() =>
        Online ? Parse(PhotonNetwork.CurrentRoom.CustomProperties[Key] as string) : null;

    public static void PublishIfHost()
    {
        if (!Online || !PhotonNetwork.IsMasterClient) return;
        var text = Local().ToString();
        if (PhotonNetwork.CurrentRoom.CustomProperties[Key] as string == text) return;
        PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { [Key] = text });
        Plugin.Log.LogInfo("Lobby rules published: " + text);
    }

    // The rules for the next city: the local ones offline, the host's online. Reports anything
    // that could make this machine's city differ from the host's.
    public static SessionRules ForNewCity(out string note)
    {
        note = null;
        if (!Online) return Local();
        var shared = FromRoom();
        if (shared == null && PhotonNetwork.IsMasterClient)
        {
            PublishIfHost(); // nothing published yet: the host publishes its own
            shared = Local();
        }
        if (shared == null)
        {
            note = "The host doesn't have Lost City, so this island stays vanilla for you too (everyone sees the same map).";
            return null;
        }
        if (shared.ModVersion != Plugin.Version || shared.Generator != 7) // a different mod or generator version may build a different city
            note = $"The host has Lost City {shared.ModVersion}, you have {Plugin.Version}: your city may differ from theirs. Everyone should update to the same version.";
        if (!PhotonNetwork.IsMasterClient && shared.ToString() != Local().ToString())
            Plugin.Log.LogInfo($"Using the host's rules for this city: {shared} (own config: {Local()}).");
        return shared;
    }
}
