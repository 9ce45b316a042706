// Stand-in for Photon.Pun (PUN 2): PhotonNetwork as one local client that is master of an offline room. Nothing leaves the process.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun;

public static class PhotonNetwork
{
    private const int ViewsPerActor = 1000;
    private static readonly List<object> Targets = new();
    private static readonly Player Local = new(-1, "", true);

    /// <summary>Every registered view by its ViewID.</summary>
    internal static readonly Dictionary<int, PhotonView> Views = new();

    /// <summary>Non-null from the start, so plug-ins can subscribe to its events in Awake.</summary>
    public static LoadBalancingClient NetworkingClient { get; } = new();
    public static IPunPrefabPool PrefabPool { get; set; } = new DefaultPool();

    /// <summary>Only offline mode connects: no server is ever contacted.</summary>
    public static bool OfflineMode { get; set; }
    public static bool IsConnected => OfflineMode;
    public static bool IsConnectedAndReady => OfflineMode;

    public static Room CurrentRoom { get; private set; }
    public static bool InRoom => CurrentRoom != null;
    public static Player LocalPlayer => Local;
    public static string NickName
    {
        get => Local.NickName;
        set => Local.NickName = value;
    }

    /// <summary>Offline the local client is always the master.</summary>
    public static bool IsMasterClient => OfflineMode || (CurrentRoom != null && CurrentRoom.MasterClientId == Local.ActorNumber);
    public static Player MasterClient => CurrentRoom?.GetPlayer(CurrentRoom.MasterClientId);
    public static Player[] PlayerList => CurrentRoom == null
        ? Array.Empty<Player>()
        : CurrentRoom.Players.Values.OrderBy(p => p.ActorNumber).ToArray();
    public static Player[] PlayerListOthers => PlayerList.Where(p => !p.IsLocal).ToArray();

    /// <summary>Milliseconds, from the machine's tick count as an offline client has no server clock.</summary>
    public static int ServerTimestamp => Environment.TickCount;
    public static double Time => (uint)ServerTimestamp / 1000.0;

    /// <summary>Offline only: the local client makes the room, joins it as actor 1 and is its master.</summary>
    public static bool CreateRoom(string roomName, RoomOptions roomOptions = null)
    {
        if (!OfflineMode || CurrentRoom != null)
        {
            Debug.LogError("CreateRoom failed: " + (CurrentRoom != null ? "already in a room." : "not in offline mode (nothing here connects to a server)."));
            return false;
        }
        CurrentRoom = new Room(roomName ?? Guid.NewGuid().ToString(), roomOptions?.MaxPlayers ?? 0);
        Local.ActorNumber = 1;
        CurrentRoom.Players[Local.ActorNumber] = Local;
        CurrentRoom.MasterClientId = Local.ActorNumber;
        Callbacks<IMatchmakingCallbacks>(c => c.OnCreatedRoom());
        Callbacks<IMatchmakingCallbacks>(c => c.OnJoinedRoom());
        return true;
    }

    /// <summary>Offline there is no room to find, so this makes one.</summary>
    public static bool JoinRandomRoom() => CreateRoom(null);

    public static bool LeaveRoom(bool becomeInactive = true)
    {
        if (CurrentRoom == null)
        {
            return false;
        }
        CurrentRoom = null;
        Local.ActorNumber = -1;
        Callbacks<IMatchmakingCallbacks>(c => c.OnLeftRoom());
        return true;
    }

    /// <summary>The master hands its role to another player of the room.</summary>
    public static bool SetMasterClient(Player masterClientPlayer)
    {
        if (!IsMasterClient || CurrentRoom == null || !CurrentRoom.Players.ContainsKey(masterClientPlayer.ActorNumber))
        {
            return false;
        }
        CurrentRoom.MasterClientId = masterClientPlayer.ActorNumber;
        return true;
    }

    /// <summary>
    /// The stand-in's own (tests call it): a second, remote player joins the room with its own
    /// properties. It sends nothing; it is there to be listed and read.
    /// </summary>
    public static Player AddRemotePlayer(string nickName, Hashtable properties = null)
    {
        if (CurrentRoom == null)
        {
            throw new InvalidOperationException("AddRemotePlayer needs a room.");
        }
        var player = new Player(CurrentRoom.Players.Keys.Max() + 1, nickName, false);
        if (properties != null)
        {
            Room.Merge(player.CustomProperties, properties);
        }
        CurrentRoom.Players[player.ActorNumber] = player;
        Callbacks<IInRoomCallbacks>(c => c.OnPlayerEnteredRoom(player));
        return player;
    }

    /// <summary>
    /// The stand-in's own (tests call it): an event a remote player in the room raises, as it reaches
    /// this client (receivers Others or All, or MasterClient when this client is the master).
    /// </summary>
    public static void RaiseEventFrom(Player sender, byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions)
    {
        var options = raiseEventOptions ?? new RaiseEventOptions();
        if (CurrentRoom == null || !CurrentRoom.Players.ContainsKey(sender.ActorNumber) || sender.IsLocal
            || options.CachingOption == EventCaching.RemoveFromRoomCache
            || (options.Receivers == ReceiverGroup.MasterClient && !IsMasterClient))
        {
            return;
        }
        NetworkingClient.Deliver(new EventData { Code = eventCode, CustomData = eventContent, Sender = sender.ActorNumber });
    }

    /// <summary>
    /// Delivers the event at once to this client's EventReceived and IOnEventCallback targets when
    /// the receivers include it (All, or MasterClient on the master); Others reach nobody here.
    /// </summary>
    public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
    {
        if (CurrentRoom == null)
        {
            return false;
        }
        var options = raiseEventOptions ?? new RaiseEventOptions();
        // Removing from the room's cache reaches no one.
        if (options.CachingOption == EventCaching.RemoveFromRoomCache)
        {
            return true;
        }
        if (options.Receivers == ReceiverGroup.All || (options.Receivers == ReceiverGroup.MasterClient && IsMasterClient))
        {
            NetworkingClient.Deliver(new EventData { Code = eventCode, CustomData = eventContent, Sender = Local.ActorNumber });
        }
        return true;
    }

    public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null) =>
        Spawn(prefabName, position, rotation, data, Local.ActorNumber);

    /// <summary>Master only: an object that belongs to the room, not to a player.</summary>
    public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
    {
        if (!IsMasterClient)
        {
            Debug.LogError($"Failed to InstantiateRoomObject prefab: {prefabName}. Only the master client may.");
            return null;
        }
        return Spawn(prefabName, position, rotation, data, 0);
    }

    /// <summary>
    /// The game's own addition to PUN: a room object of the item prefab at 0_Items/&lt;itemName&gt;.
    /// The flag's meaning is the game's; this stand-in does not use it.
    /// </summary>
    public static GameObject InstantiateItemRoom(string itemName, Vector3 position, Quaternion rotation, bool flag = false) =>
        InstantiateRoomObject("0_Items/" + itemName, position, rotation);

    public static void Destroy(GameObject targetGo)
    {
        if (targetGo != null)
        {
            PrefabPool.Destroy(targetGo);
        }
    }

    public static void Destroy(PhotonView targetView)
    {
        if (targetView != null)
        {
            Destroy(targetView.gameObject);
        }
    }

    /// <summary>The first free ViewID in the owner's block (owner 0: the room's objects); a destroyed view holds none.</summary>
    public static int AllocateViewID(int ownerId)
    {
        int first = Math.Max(ownerId, 0) * ViewsPerActor;
        for (int id = first + 1; id < first + ViewsPerActor; id++)
        {
            if (!Views.TryGetValue(id, out PhotonView view) || view == null)
            {
                return id;
            }
        }
        throw new InvalidOperationException($"No ViewID left for owner {ownerId}.");
    }

    public static bool AllocateViewID(PhotonView view)
    {
        view.ViewID = AllocateViewID(Local.ActorNumber);
        return true;
    }

    public static void AddCallbackTarget(object target)
    {
        if (!Targets.Contains(target))
        {
            Targets.Add(target);
        }
    }

    public static void RemoveCallbackTarget(object target)
    {
        Targets.Remove(target);
    }

    internal static void Callbacks<T>(Action<T> call)
    {
        foreach (object target in Targets.ToArray())
        {
            if (target is T callbacks && !(target is UnityEngine.Object o && o == null))
            {
                call(callbacks);
            }
        }
    }

    /// <summary>
    /// The pool hands back an inactive instance; its views get their owner, ids and data before it
    /// is activated, then OnPhotonInstantiate runs on the components of its root.
    /// </summary>
    private static GameObject Spawn(string prefabName, Vector3 position, Quaternion rotation, object[] data, int owner)
    {
        if (CurrentRoom == null)
        {
            Debug.LogError($"Failed to Instantiate prefab: {prefabName}. Client should be in a room.");
            return null;
        }
        GameObject go = PrefabPool.Instantiate(prefabName, position, rotation);
        if (go == null)
        {
            return null;
        }
        PhotonView[] views = go.GetComponentsInChildren<PhotonView>(true);
        foreach (PhotonView view in views)
        {
            view.OwnerActorNr = owner;
            view.InstantiationData = data;
            view.ViewID = AllocateViewID(owner);
        }
        if (!go.activeSelf)
        {
            go.SetActive(true);
        }
        var info = new PhotonMessageInfo(Local, ServerTimestamp, views.Length > 0 ? views[0] : null);
        foreach (MonoBehaviour component in go.GetComponents<MonoBehaviour>())
        {
            if (component is IPunInstantiateMagicCallback callback)
            {
                callback.OnPhotonInstantiate(info);
            }
        }
        return go;
    }
}
