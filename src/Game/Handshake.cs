using System.Text;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using LostCity.Core;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LostCity.Game;

/// <summary>
/// Everyone in a room has to see the same map. Each client announces a hash of its mod version, and a
/// warning is shown when someone's differs or the host doesn't have the mod. Off the islands the warning
/// stays up; on an island it shows for 30 seconds after it changes.
/// </summary>
public sealed class Handshake : MonoBehaviour
{
    public const string Key = "LostCity.h";
    static string _notice;
    static float _noticeUntil;
    float _nextCheck;
    string _warning;
    string _scene;
    float _warningUntil;
    bool _island;
    GUIStyle _style;

    public static string LocalHash()
    {
        var running = new Hash.Running();
        running.Add(Plugin.Version);
        running.Add(7);
        return running.Value.ToString("X16");
    }

    /// <summary>
    /// Shows a notice for the given number of seconds; a new notice replaces the old one.
    /// </summary>
    public static void Notice(string text, float seconds)
    {
        _notice = text;
        _noticeUntil = Time.unscaledTime + seconds;
    }

    void Update()
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.OfflineMode)
        {
            _warning = null;
            return;
        }
        if (Time.unscaledTime < _nextCheck)
        {
            return;
        }
        _nextCheck = Time.unscaledTime + 3f;
        string mine = LocalHash();
        var me = PhotonNetwork.LocalPlayer;
        var stored = me.CustomProperties[Key] as string;
        if (stored == null || stored != mine)
        {
            me.SetCustomProperties(new Hashtable { [Key] = mine });
        }
        // The host publishes the session rules while off the islands; everyone reads them from the room.
        string scene = SceneManager.GetActiveScene().name;
        bool island = CityRuntime.IsIsland(scene);
        _island = island;
        if (!island)
        {
            SessionRules.PublishIfHost();
        }
        var rules = SessionRules.FromRoom();
        var notes = new List<string>();
        // No rules in the room and we're not the host: the host doesn't have the mod.
        if (rules == null && !PhotonNetwork.IsMasterClient)
        {
            if (!island)
            {
                notes.Add("Lost City: the host doesn't have this mod, so you will all play the vanilla island.");
            }
        }
        else if (rules == null || rules.Enabled)
        {
            var disagree = new List<string>();
            foreach (var other in PhotonNetwork.PlayerListOthers)
            {
                var version = other.CustomProperties[Key];
                var theirs = version as string;
                if (theirs == null || theirs != mine)
                {
                    disagree.Add($"{other.NickName} ({(version == null ? "no Lost City" : "another version")})");
                }
            }
            if (disagree.Count > 0)
            {
                notes.Add("Lost City: these players will see a different map: " + string.Join(", ", disagree)
                    + ". Everyone needs the same version of the mod (install it the same way, e.g. from Thunderstore).");
            }
        }
        string now = notes.Count > 0 ? string.Join("\n", notes) : null;
        if (now != null)
        {
            if (now != _warning || scene != _scene)
            {
                if (now != _warning)
                {
                    Plugin.Log.LogWarning(now);
                }
                _warningUntil = Time.unscaledTime + 30f;
            }
        }
        _warning = now;
        _scene = scene;
    }

    void OnGUI()
    {
        var sb = new System.Text.StringBuilder();
        if (_warning != null && (!_island || Time.unscaledTime < _warningUntil))
        {
            sb.Append(_warning);
        }
        if (_notice != null && Time.unscaledTime < _noticeUntil)
        {
            sb.Append(sb.Length > 0 ? "\n" : "").Append(_notice);
        }
        if (sb.Length == 0)
        {
            return;
        }
        if (_style == null)
        {
            _style = new GUIStyle(GUI.skin.box)
            {
                fontSize = 18,
                wordWrap = true,
                alignment = TextAnchor.MiddleCenter,
            };
            _style.normal.textColor = new Color(1f, 0.85f, 0.4f);
        }
        var content = new GUIContent(sb.ToString());
        float width = Screen.width * 0.6f;
        float height = Mathf.Max(48f, _style.CalcHeight(content, width) + 12f);
        GUI.Box(new Rect(Screen.width * 0.2f, 20f, width, height), content, _style);
    }
}
