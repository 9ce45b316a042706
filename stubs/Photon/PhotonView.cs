// Stand-in for Photon.Pun (PUN 2): PhotonView, a networked object's identity; its RPCs reach the [PunRPC] methods on its GameObject.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun;

public class PhotonView : MonoBehaviour
{
    /// <summary>The id a view placed in a scene takes when it wakes; 0 means it does not register.</summary>
    public int sceneViewId;
    public ViewSynchronization Synchronization;
    public OwnershipOption OwnershipTransfer;
    public List<Component> ObservedComponents;

    [NonSerialized]
    private int _viewId;

    public object[] InstantiationData { get; set; }

    /// <summary>0 for scene and room objects: the master controls them.</summary>
    public int OwnerActorNr { get; set; }

    /// <summary>Setting it registers the view under the new id, so PhotonView.Find finds it.</summary>
    public int ViewID
    {
        get => _viewId;
        set
        {
            Unregister();
            _viewId = value;
            if (value != 0)
            {
                PhotonNetwork.Views[value] = this;
            }
        }
    }

    public Player Owner => PhotonNetwork.CurrentRoom?.GetPlayer(OwnerActorNr);
    public Player Controller => Owner ?? PhotonNetwork.MasterClient ?? PhotonNetwork.LocalPlayer;
    public int ControllerActorNr => Controller.ActorNumber;
    public bool IsMine => Controller.IsLocal;

    /// <summary>The view on the object or its nearest parent, active or not.</summary>
    public static PhotonView Get(Component component) => component.GetComponentInParent<PhotonView>(true);

    public static PhotonView Get(GameObject gameObj) => gameObj.GetComponentInParent<PhotonView>(true);

    public static PhotonView Find(int viewID) =>
        PhotonNetwork.Views.TryGetValue(viewID, out PhotonView view) && view != null ? view : null;

    private void Awake() => RegisterSceneView();

    private void OnEnable() => RegisterSceneView();

    private void OnDestroy() => Unregister();

    private void RegisterSceneView()
    {
        if (_viewId == 0 && sceneViewId != 0)
        {
            ViewID = sceneViewId;
        }
    }

    private void Unregister()
    {
        if (_viewId != 0 && PhotonNetwork.Views.TryGetValue(_viewId, out PhotonView view) && view == this)
        {
            PhotonNetwork.Views.Remove(_viewId);
        }
    }

    /// <summary>
    /// Runs the call here at once when the target includes this client (everyone, or the master
    /// when this client is master); Others reach nobody, as no other client exists.
    /// </summary>
    public void RPC(string methodName, RpcTarget target, params object[] parameters)
    {
        bool local = target switch
        {
            RpcTarget.Others or RpcTarget.OthersBuffered => false,
            RpcTarget.MasterClient => PhotonNetwork.IsMasterClient,
            _ => true,
        };
        if (local)
        {
            Execute(methodName, parameters ?? Array.Empty<object>(),
                new PhotonMessageInfo(PhotonNetwork.LocalPlayer, PhotonNetwork.ServerTimestamp, this));
        }
    }

    /// <summary>
    /// Calls every [PunRPC] method of that name on this GameObject's scripts whose parameters take
    /// the arguments, with the PhotonMessageInfo appended when the method asks for it.
    /// </summary>
    private void Execute(string methodName, object[] args, PhotonMessageInfo info)
    {
        var called = new HashSet<MethodInfo>();
        foreach (MonoBehaviour component in GetComponents<MonoBehaviour>())
        {
            for (Type type = component.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (method.Name != methodName || !method.IsDefined(typeof(PunRPC), true) || called.Contains(method.GetBaseDefinition()))
                    {
                        continue;
                    }
                    object[] call = Fit(method.GetParameters(), args, info);
                    if (call == null)
                    {
                        continue;
                    }
                    called.Add(method.GetBaseDefinition());
                    object result;
                    try
                    {
                        result = method.Invoke(component, call);
                    }
                    catch (TargetInvocationException e)
                    {
                        ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                        throw;
                    }
                    if (result is IEnumerator routine)
                    {
                        component.StartCoroutine(routine);
                    }
                }
            }
        }
        if (called.Count == 0)
        {
            Debug.LogError($"PhotonView with ID {ViewID} on '{name}' has no [PunRPC] method {methodName} that takes {args.Length} argument(s) of these types.");
        }
    }

    private static object[] Fit(ParameterInfo[] parameters, object[] args, PhotonMessageInfo info)
    {
        bool withInfo = parameters.Length == args.Length + 1 && parameters[args.Length].ParameterType == typeof(PhotonMessageInfo);
        if (parameters.Length != args.Length && !withInfo)
        {
            return null;
        }
        for (int i = 0; i < args.Length; i++)
        {
            Type type = parameters[i].ParameterType;
            if (args[i] == null ? type.IsValueType : !type.IsInstanceOfType(args[i]))
            {
                return null;
            }
        }
        if (!withInfo)
        {
            return args;
        }
        var call = new object[parameters.Length];
        args.CopyTo(call, 0);
        call[args.Length] = info;
        return call;
    }
}
