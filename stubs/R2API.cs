// Stand-in for R2API: the network compatibility attribute and the networking API. A sent message
// is written to bytes and waits for the host's part to deliver it to a client, which builds the
// registered type from those bytes and calls its OnReceived.
using System;
using System.Collections.Generic;
using R2API.Networking.Interfaces;
using UnityEngine.Networking;
namespace R2API.Utils
{
    public enum CompatibilityLevel
    {
        EveryoneMustHaveMod
    }

    public enum VersionStrictness
    {
        EveryoneNeedSameModVersion
    }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel compatibility, VersionStrictness versionStrictness)
        {
        }
    }
}
namespace R2API.Networking.Interfaces
{
    public interface INetMessage
    {
        void Serialize(NetworkWriter writer);

        void Deserialize(NetworkReader reader);

        void OnReceived();
    }
}
namespace R2API.Networking
{
    public enum NetworkDestination
    {
        Clients
    }

    public static class NetworkingAPI
    {
        private static readonly List<Type> messageTypes = new List<Type>();

        private static readonly Queue<byte[]> toClients = new Queue<byte[]>();

        public static void RegisterMessageType<TMessage>() where TMessage : INetMessage, new()
        {
            if (!messageTypes.Contains(typeof(TMessage)))
            {
                messageTypes.Add(typeof(TMessage));
            }
        }

        /// <summary>
        /// Each message starts with its registered type's index.
        /// </summary>
        public static void Send(this INetMessage message, NetworkDestination destination)
        {
            NetworkWriter writer = new NetworkWriter();
            writer.Write(messageTypes.IndexOf(message.GetType()));
            message.Serialize(writer);
            toClients.Enqueue(writer.ToArray());
        }

        /// <summary>
        /// The host's part: hands each waiting message to the client, and returns how many.
        /// </summary>
        public static int DeliverToClients()
        {
            int count = toClients.Count;
            while (toClients.Count > 0)
            {
                NetworkReader reader = new NetworkReader(toClients.Dequeue());
                INetMessage message = (INetMessage)Activator.CreateInstance(messageTypes[reader.ReadInt32()]);
                message.Deserialize(reader);
                message.OnReceived();
            }
            return count;
        }
    }
}
