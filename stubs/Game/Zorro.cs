// Stand-in for the game's Zorro.Core and Peak.Network helpers: singletons, optional values, authority.
using UnityEngine;

namespace Zorro.Core
{
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; private set; }

        protected virtual void Awake()
        {
            Instance = (T)this;
        }

        protected virtual void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }
    }

    public class SingletonAsset<T> : ScriptableObject where T : SingletonAsset<T>
    {
        private static T _instance;

        public static T Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = Resources.Load<T>(typeof(T).Name);
                }
                return _instance;
            }
        }
    }

    public struct Optionable<T>
    {
        public T Value;
        public bool IsSome { get; private set; }
        public bool IsNone => !IsSome;

        public static Optionable<T> None => default;

        public static Optionable<T> Some(T value) => new Optionable<T> { Value = value, IsSome = true };

        public override string ToString() => IsSome ? "Some(" + Value + ")" : "None";
    }
}

namespace Peak
{
}

namespace Peak.Network
{
    public static class NetworkingUtilities
    {
        public static bool HasAuthority(Component component)
        {
            var view = component != null ? component.GetComponentInParent<Photon.Pun.PhotonView>() : null;
            return view == null || view.IsMine;
        }
    }
}
