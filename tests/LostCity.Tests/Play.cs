/*
 * Runs the mod as the game runs it, on the stand-ins: a fresh engine and working folder (BepInEx's root is
 * ./BepInEx under it), the settings files a test writes, then the stand-in chainloader loads the plug-in
 * (Plugin.Awake) and the test loads scenes and runs frames. The engine and the patches are process-wide,
 * so tests run one at a time.
 */
using System;
using System.IO;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LostCity.Tests;

static class Play
{
    public static string Folder { get; private set; }

    // What the plug-in, BepInEx and the engine wrote to the console since Start.
    public static string Log => _log.ToString();
    private static StringWriter _log = new();

    // settings and dev are the text of BepInEx/config/<Id>.cfg and of the dev file; null writes none.
    // The [BepInPlugin] classes of others (if given) load before the mod, as the chainloader meets them first.
    public static void Start(string settings = null, string dev = null, System.Reflection.Assembly others = null)
    {
        _log = new StringWriter();
        Console.SetOut(_log);
        Console.SetError(_log);
        // What a process keeps for its whole life: a new process starts without it.
        Plugin.ConflictingPlugin = null;
        LostCity.Game.MissileStrikes.AutoAlerts = true;
        new Harmony(Plugin.Id).UnpatchAll(Plugin.Id);
        PhotonNetwork.LeaveRoom();
        Engine.Reset();
        GameWorld.Install();
        Folder = Path.Combine(Path.GetTempPath(), "lostcity-tests", Guid.NewGuid().ToString("N"));
        string config = Path.Combine(Folder, "BepInEx", "config");
        Directory.CreateDirectory(config);
        Directory.SetCurrentDirectory(Folder);
        if (settings != null) File.WriteAllText(Path.Combine(config, Plugin.Id + ".cfg"), settings);
        if (dev != null) File.WriteAllText(Path.Combine(config, Plugin.Id + ".Dev.cfg"), dev);
        if (others != null) BepInEx.Bootstrap.Chainloader.Load(others);
        BepInEx.Bootstrap.Chainloader.Load(typeof(Plugin).Assembly);
    }

    // An island or other scene, in an offline room as the main menu's solo play makes it.
    public static void Load(string scene)
    {
        if (scene != "Title" && !PhotonNetwork.InRoom)
        {
            PhotonNetwork.OfflineMode = true;
            PhotonNetwork.CreateRoom("solo");
        }
        SceneManager.LoadScene(scene);
        Frames(2);
    }

    public static void Frames(int n)
    {
        for (int i = 0; i < n; i++) Engine.Step(1f / 60f);
    }

    public static void Seconds(float s) => Frames(Mathf.CeilToInt(s * 60f));

    public static Character Scout => Character.localCharacter;

    public static void Warp(Vector3 to)
    {
        Scout.photonView.RPC("WarpPlayerRPC", RpcTarget.All, to, false);
        Frames(1);
    }
}
