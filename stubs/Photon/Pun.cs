// Stand-in for Photon.Pun (PUN 2): the RPC attribute and message info, the Pun base classes, the prefab pool and the enums the project uses.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun;

[AttributeUsage(AttributeTargets.Method)]
public sealed class PunRPC : Attribute
{
}

public struct PhotonMessageInfo
{
    public readonly Player Sender;
    public readonly PhotonView photonView;
    public readonly int SentServerTimestamp;

    public PhotonMessageInfo(Player player, int timestamp, PhotonView view)
    {
        Sender = player;
        SentServerTimestamp = timestamp;
        photonView = view;
    }

    public double SentServerTime => (uint)SentServerTimestamp / 1000.0;
}

public enum RpcTarget
{
    All,
    Others,
    MasterClient,
    AllBuffered,
    OthersBuffered,
    AllViaServer,
    AllBufferedViaServer,
}

public enum ViewSynchronization
{
    Off,
    ReliableDeltaCompressed,
    Unreliable,
    UnreliableOnChange,
}

public enum OwnershipOption
{
    Fixed,
    Takeover,
    Request,
}

public interface IPunInstantiateMagicCallback
{
    void OnPhotonInstantiate(PhotonMessageInfo info);
}

public class MonoBehaviourPun : MonoBehaviour
{
    [NonSerialized]
    private PhotonView _photonView;

    /// <summary>The PhotonView on this object or its nearest parent.</summary>
    public PhotonView photonView
    {
        get
        {
            if (_photonView == null)
            {
                _photonView = PhotonView.Get(this);
            }
            return _photonView;
        }
    }
}

/// <summary>Receives the room's callbacks while enabled.</summary>
public class MonoBehaviourPunCallbacks : MonoBehaviourPun, IInRoomCallbacks, IMatchmakingCallbacks
{
    /// <summary>
    /// This stub answers only room and matchmaking callbacks, while PUN's MonoBehaviourPunCallbacks
    /// also implements the connection, lobby, web RPC and error info callback interfaces with empty
    /// virtual methods for each.
    /// </summary>
    public virtual void OnEnable() => PhotonNetwork.AddCallbackTarget(this);

    public virtual void OnDisable() => PhotonNetwork.RemoveCallbackTarget(this);

    public virtual void OnCreatedRoom()
    {
    }

    public virtual void OnJoinedRoom()
    {
    }

    public virtual void OnLeftRoom()
    {
    }

    public virtual void OnPlayerEnteredRoom(Player newPlayer)
    {
    }

    public virtual void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged)
    {
    }

    public virtual void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps)
    {
    }
}

public interface IPunPrefabPool
{
    GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation);
    void Destroy(GameObject gameObject);
}

/// <summary>Prefabs by name: first the ResourceCache, else Resources.Load (which is then cached).</summary>
public class DefaultPool : IPunPrefabPool
{
    public readonly Dictionary<string, GameObject> ResourceCache = new();

    /// <summary>An inactive copy of the prefab at the given place.</summary>
    public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
    {
        if (!ResourceCache.TryGetValue(prefabId, out GameObject prefab) || prefab == null)
        {
            prefab = Resources.Load<GameObject>(prefabId);
            if (prefab == null)
            {
                Debug.LogError($"DefaultPool failed to load \"{prefabId}\": it is neither in the ResourceCache nor in Resources.");
                return null;
            }
            ResourceCache[prefabId] = prefab;
        }
        bool wasActive = prefab.activeSelf;
        if (wasActive)
        {
            prefab.SetActive(false);
        }
        GameObject instance = UnityEngine.Object.Instantiate(prefab, position, rotation, (Transform)null);
        if (wasActive)
        {
            prefab.SetActive(true);
        }
        return instance;
    }

    public void Destroy(GameObject gameObject) => UnityEngine.Object.Destroy(gameObject);
}
