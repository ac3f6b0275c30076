// Stand-in for Netcode for GameObjects: one process is the host (the server and client 0), and an
// RPC is a plain method call. An object is owned by the server until its ownership moves.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public enum SendTo { Owner, NotOwner, Server, NotServer, Everyone, ClientsAndHost }

    [AttributeUsage(AttributeTargets.Method)] public class RpcAttribute : Attribute { public RpcAttribute(SendTo target) { } }
    [AttributeUsage(AttributeTargets.Method)] public class ClientRpcAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public class ServerRpcAttribute : Attribute { public bool RequireOwnership = true; }

    public interface IReaderWriter { void SerializeValue<T>(ref T value); }

    public struct BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
    {
        private readonly TReaderWriter implementation;
        public BufferSerializer(TReaderWriter implementation) => this.implementation = implementation;
        public void SerializeValue<T>(ref T value) => implementation.SerializeValue(ref value);
    }

    public interface INetworkSerializable
    {
        void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
    }

    public class NetworkManager
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; } = new NetworkManager();
        public ulong LocalClientId => ServerClientId;
        public bool IsServer => true;
        public bool IsClient => true;
        public readonly List<GameObject> NetworkPrefabs = new List<GameObject>();
        public void AddNetworkPrefab(GameObject prefab) => NetworkPrefabs.Add(prefab);
    }

    public class NetworkObject : MonoBehaviour
    {
        public ulong OwnerClientId { get; private set; } = NetworkManager.ServerClientId;
        public bool IsSpawned { get; private set; }
        /// <summary>
        /// Only the spawned flag is set here and destroyWithScene is ignored; Netcode also
        /// registers the object and replicates it to the clients.
        /// </summary>
        public void Spawn(bool destroyWithScene = false) => IsSpawned = true;
        public void ChangeOwnership(ulong newOwnerClientId) => OwnerClientId = newOwnerClientId;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public ulong OwnerClientId => NetworkObject == null ? NetworkManager.ServerClientId : NetworkObject.OwnerClientId;
        public bool IsOwner => OwnerClientId == NetworkManager.Singleton.LocalClientId;
        public bool IsOwnedByServer => OwnerClientId == NetworkManager.ServerClientId;
        public bool IsServer => NetworkManager.Singleton.IsServer;
        public bool IsClient => NetworkManager.Singleton.IsClient;
    }
}
