// Stand-in for the Unity engine: objects, components and their messages, and UNET's server flag,
// network ids and byte writer and reader. Only what the plugin and the game stand-ins use.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
namespace UnityEngine
{
    public class Object
    {
        public static implicit operator bool(Object obj) => obj != null;
    }

    public struct Vector3
    {
        public float x, y, z;
    }

    /// <summary>
    /// A child object finds components of its parents with GetComponentInParent.
    /// </summary>
    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        private readonly GameObject parent;

        public GameObject(GameObject parent = null)
        {
            this.parent = parent;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        public T[] GetComponents<T>() where T : Component => components.OfType<T>().ToArray();

        public T GetComponentInParent<T>() where T : Component
        {
            for (GameObject gameObject = this; gameObject != null; gameObject = gameObject.parent)
            {
                T component = gameObject.GetComponent<T>();
                if (component != null)
                {
                    return component;
                }
            }
            return null;
        }

        /// <summary>
        /// As the engine does, a new behaviour gets Awake and then OnEnable.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            if (component is Behaviour behaviour)
            {
                behaviour.SendMessage("Awake");
                behaviour.SendMessage("OnEnable");
            }
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (value != isEnabled)
                {
                    isEnabled = value;
                    SendMessage(value ? "OnEnable" : "OnDisable");
                }
            }
        }

        internal void SendMessage(string methodName)
        {
            // Only this behaviour's own method is called, and a missing one is skipped silently,
            // whereas Unity's SendMessage reaches every component on the object and by default
            // logs an error when nothing receives it.
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
        }
    }

    public class MonoBehaviour : Behaviour
    {
    }
}
namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        public static bool active;
    }

    public struct NetworkInstanceId
    {
        public readonly uint Value;

        public NetworkInstanceId(uint value)
        {
            Value = value;
        }
    }

    /// <summary>
    /// Each network object gets its id when it is made, and can be found by it.
    /// </summary>
    public class NetworkBehaviour : MonoBehaviour
    {
        internal static readonly Dictionary<uint, NetworkBehaviour> spawned = new Dictionary<uint, NetworkBehaviour>();

        public NetworkInstanceId netId { get; }

        protected NetworkBehaviour()
        {
            netId = new NetworkInstanceId((uint)spawned.Count + 1);
            spawned[netId.Value] = this;
        }
    }

    public class NetworkWriter : BinaryWriter
    {
        public NetworkWriter() : base(new MemoryStream())
        {
        }

        public void Write(NetworkInstanceId value) => Write(value.Value);

        public byte[] ToArray() => ((MemoryStream)BaseStream).ToArray();
    }

    public class NetworkReader : BinaryReader
    {
        public NetworkReader(byte[] buffer) : base(new MemoryStream(buffer))
        {
        }

        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(ReadUInt32());
    }
}
