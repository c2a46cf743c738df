using System.Collections.Generic;
using R2API.Networking.Interfaces;
using UnityEngine.Networking;
namespace CompetitiveSurvival
{
    /// <summary>
    /// Host to clients: a snapshot of every player's XP total, keyed by the master's network id.
    /// </summary>
    internal sealed class SyncPersonalXpMessage : INetMessage
    {
        public struct Entry
        {
            public NetworkInstanceId masterNetId;

            public ulong experience;

            public Entry(NetworkInstanceId masterNetId, ulong experience)
            {
                this.masterNetId = masterNetId;
                this.experience = experience;
            }
        }

        private List<Entry> entries;

        /// <summary>
        /// Used by the networking API to build a received message before Deserialize.
        /// </summary>
        public SyncPersonalXpMessage()
        {
            entries = new List<Entry>();
        }

        public SyncPersonalXpMessage(List<Entry> entries)
        {
            this.entries = entries;
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(entries.Count);
            foreach (Entry entry in entries)
            {
                writer.Write(entry.masterNetId);
                writer.Write(entry.experience);
            }
        }

        public void Deserialize(NetworkReader reader)
        {
            int count = reader.ReadInt32();
            entries = new List<Entry>(count);
            for (int i = 0; i < count; i++)
            {
                entries.Add(new Entry(reader.ReadNetworkId(), reader.ReadUInt64()));
            }
        }

        public void OnReceived()
        {
            PersonalExperience.ApplyFromHost(entries);
        }
    }
}
