// Stand-in for Photon.Realtime (Photon's room and player layer): players, the room, event options and the callback interfaces, all local.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;

namespace Photon.Realtime;

public class Player
{
    public int ActorNumber { get; internal set; }
    public string NickName { get; set; }
    public string UserId { get; internal set; }
    public bool IsLocal { get; }
    public Hashtable CustomProperties { get; } = new();

    public bool IsMasterClient => PhotonNetwork.CurrentRoom is Room room && room.Players.ContainsKey(ActorNumber)
        && room.MasterClientId == ActorNumber;

    internal Player(int actorNumber, string nickName, bool isLocal)
    {
        ActorNumber = actorNumber;
        NickName = nickName;
        UserId = Guid.NewGuid().ToString();
        IsLocal = isLocal;
    }

    /// <summary>
    /// Merges the given properties (a null value removes its key) and tells every in-room callback
    /// target. With expected values, nothing is set unless each of them matches the current one.
    /// </summary>
    public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedValues = null)
    {
        if (!Room.Matches(CustomProperties, expectedValues))
        {
            return false;
        }
        Room.Merge(CustomProperties, propertiesToSet);
        if (PhotonNetwork.CurrentRoom is Room room && room.Players.ContainsKey(ActorNumber))
        {
            PhotonNetwork.Callbacks<IInRoomCallbacks>(c => c.OnPlayerPropertiesUpdate(this, propertiesToSet));
        }
        return true;
    }

    public override string ToString() => $"#{ActorNumber:00} '{NickName}'";
}

public class RoomOptions
{
    public int MaxPlayers;
}

public class Room
{
    public string Name { get; }
    public int MaxPlayers { get; }
    public int MasterClientId { get; internal set; }
    public Hashtable CustomProperties { get; } = new();
    public Dictionary<int, Player> Players { get; } = new();
    public int PlayerCount => Players.Count;

    internal Room(string name, int maxPlayers)
    {
        Name = name;
        MaxPlayers = maxPlayers;
    }

    public Player GetPlayer(int id) => Players.TryGetValue(id, out Player player) ? player : null;

    /// <summary>
    /// Merges the given properties (a null value removes its key) and tells every in-room callback
    /// target. With expected values, nothing is set unless each of them matches the current one.
    /// </summary>
    public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null)
    {
        if (!Matches(CustomProperties, expectedProperties))
        {
            return false;
        }
        Merge(CustomProperties, propertiesToSet);
        if (PhotonNetwork.CurrentRoom == this)
        {
            PhotonNetwork.Callbacks<IInRoomCallbacks>(c => c.OnRoomPropertiesUpdate(propertiesToSet));
        }
        return true;
    }

    internal static bool Matches(Hashtable current, Hashtable expected)
    {
        if (expected == null)
        {
            return true;
        }
        foreach (var pair in expected)
        {
            if (!Equals(current[pair.Key], pair.Value))
            {
                return false;
            }
        }
        return true;
    }

    internal static void Merge(Hashtable target, Hashtable changes)
    {
        foreach (var pair in changes)
        {
            if (pair.Value == null)
            {
                target.Remove(pair.Key);
            }
            else
            {
                target[pair.Key] = pair.Value;
            }
        }
    }

    public override string ToString() => $"Room: '{Name}' {PlayerCount}/{MaxPlayers} players";
}

/// <summary>The client behind PhotonNetwork; events raised in the room arrive through EventReceived.</summary>
public class LoadBalancingClient
{
    public event Action<EventData> EventReceived;

    internal void Deliver(EventData data)
    {
        EventReceived?.Invoke(data);
        PhotonNetwork.Callbacks<IOnEventCallback>(c => c.OnEvent(data));
    }
}

public enum ReceiverGroup : byte
{
    Others = 0,
    All = 1,
    MasterClient = 2,
}

public enum EventCaching : byte
{
    DoNotCache = 0,
    AddToRoomCache = 4,
    AddToRoomCacheGlobal = 5,
    RemoveFromRoomCache = 6,
}

public class RaiseEventOptions
{
    public ReceiverGroup Receivers;
    public EventCaching CachingOption;
}

public interface IInRoomCallbacks
{
    void OnPlayerEnteredRoom(Player newPlayer);
    void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged);
    void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);
}

public interface IMatchmakingCallbacks
{
    void OnCreatedRoom();
    void OnJoinedRoom();
    void OnLeftRoom();
}

public interface IOnEventCallback
{
    void OnEvent(EventData photonEvent);
}
