// Stand-in for the host assembly Unity.Netcode.Runtime (Unity's Netcode for GameObjects). The host stand-in is
// server, host and the only client at once, so an RPC is a plain call and a network variable a plain value.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; set; }
        public bool IsServer { get; set; } = true;
        public bool IsHost { get; set; } = true;
        public bool IsClient { get; set; } = true;
        public bool IsListening { get; set; } = true;
        public bool ShutdownInProgress { get; set; }
        public ulong LocalClientId { get; set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => new[] { LocalClientId };
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();
        public NetworkConfig NetworkConfig { get; } = new NetworkConfig();
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;
        /// <summary>
        /// Only raises OnClientDisconnectCallback on this side; in Netcode the server also closes
        /// that client's transport connection.
        /// </summary>
        public void DisconnectClient(ulong clientId) => OnClientDisconnectCallback?.Invoke(clientId);
    }

    public sealed class NetworkSpawnManager
    {
        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new Dictionary<ulong, NetworkObject>();
    }

    public sealed class NetworkConfig
    {
        public NetworkPrefabs Prefabs { get; } = new NetworkPrefabs();
    }

    public sealed class NetworkPrefabs
    {
        public List<NetworkPrefab> Prefabs { get; } = new List<NetworkPrefab>();
        public void Add(NetworkPrefab prefab) => Prefabs.Add(prefab);
    }

    public sealed class NetworkPrefab
    {
        public GameObject Prefab { get; set; }
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        static ulong nextId = 1;
        public ulong NetworkObjectId { get; private set; }
        public bool IsSpawned { get; private set; }
        public ulong OwnerClientId { get; set; }

        public void Spawn(bool destroyWithScene = false)
        {
            if (IsSpawned)
                return;
            NetworkObjectId = nextId++;
            IsSpawned = true;
            NetworkManager.Singleton?.SpawnManager.SpawnedObjects.Add(NetworkObjectId, this);
            foreach (NetworkBehaviour b in GetComponentsInChildren<NetworkBehaviour>(true))
                b.OnNetworkSpawn();
        }

        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned)
                return;
            foreach (NetworkBehaviour b in GetComponentsInChildren<NetworkBehaviour>(true))
                b.OnNetworkDespawn();
            IsSpawned = false;
            NetworkManager.Singleton?.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            if (destroy)
                Destroy(gameObject);
        }

        /// <summary>
        /// Always reparents and returns true, whereas Netcode returns false when it refuses the
        /// change.
        /// </summary>
        public bool TrySetParent(Transform parent, bool worldPositionStays = true) { transform.SetParent(parent, worldPositionStays); return true; }
        public void ChangeOwnership(ulong clientId) => OwnerClientId = clientId;
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsHost => NetworkManager != null && NetworkManager.IsHost;
        public bool IsClient => NetworkManager != null && NetworkManager.IsClient;
        public bool IsOwner => NetworkObject != null && NetworkObject.OwnerClientId == NetworkManager?.LocalClientId;
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : 0;
        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnDestroy() { }
        protected virtual void OnNetworkPostSpawn() { }
    }

    public enum NetworkVariableReadPermission { Everyone, Owner }
    public enum NetworkVariableWritePermission { Server, Owner }

    public class NetworkVariable<T>
    {
        T value;
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);
        public OnValueChangedDelegate OnValueChanged;

        public NetworkVariable(T value = default, NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
        {
            this.value = value;
        }

        public T Value
        {
            get => value;
            // No write permission is checked here, since the constructor drops both permissions;
            // Netcode refuses a write from a side that the write permission does not allow.
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value))
                    return;
                T previous = this.value;
                this.value = value;
                OnValueChanged?.Invoke(previous, value);
            }
        }

        /// <summary>
        /// Does nothing; in Netcode, marking a variable dirty queues its value to be sent to
        /// clients.
        /// </summary>
        public void SetDirty(bool dirty) { }
    }

    public struct NetworkObjectReference
    {
        readonly ulong id;
        public NetworkObjectReference(NetworkObject o) { id = o.NetworkObjectId; }
        public NetworkObjectReference(GameObject go) : this(go.GetComponent<NetworkObject>()) { }
        public ulong NetworkObjectId => id;
        public static implicit operator NetworkObjectReference(NetworkObject o) => new NetworkObjectReference(o);
        public static implicit operator NetworkObjectReference(GameObject go) => new NetworkObjectReference(go);
        public static implicit operator NetworkObjectReference(NetworkBehaviour b) => new NetworkObjectReference(b.NetworkObject);

        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkObject = null;
            var manager = networkManager ?? NetworkManager.Singleton;
            return manager != null && manager.SpawnManager.SpawnedObjects.TryGetValue(id, out networkObject);
        }
    }

    public struct ServerRpcReceiveParams { public ulong SenderClientId; }
    public struct ServerRpcParams { public ServerRpcReceiveParams Receive; }
    public struct ClientRpcSendParams { public IReadOnlyList<ulong> TargetClientIds; }
    public struct ClientRpcParams { public ClientRpcSendParams Send; }

    public enum RpcDelivery { Reliable, Unreliable }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ServerRpcAttribute : Attribute
    {
        public bool RequireOwnership { get; set; } = true;
        public RpcDelivery Delivery { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ClientRpcAttribute : Attribute
    {
        public RpcDelivery Delivery { get; set; }
    }

    public interface IReaderWriter
    {
        bool IsReader { get; }
        bool IsWriter { get; }
    }

    public interface INetworkSerializable
    {
        void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
    }

    // Values pass by reference between the two ends of a call, so serialising leaves them as they are.
    public sealed class BufferSerializer<T> where T : IReaderWriter
    {
        readonly T impl;
        public BufferSerializer(T impl) { this.impl = impl; }
        public bool IsReader => impl.IsReader;
        public bool IsWriter => impl.IsWriter;
        public void SerializeValue<TValue>(ref TValue value) { }
        public void SerializeValue(ref string value, bool oneByteChars = false) { }
    }
}

namespace Unity.Netcode.Components
{
    public struct NetworkTransformState
    {
        public Vector3 Position;
        public bool IsTeleportingNextFrame;
        public bool InLocalSpace;
    }

    public class NetworkTransform : NetworkBehaviour
    {
        public bool InLocalSpace { get; set; }
        public bool Interpolate { get; set; } = true;
        protected virtual void OnNetworkTransformStateUpdated(ref NetworkTransformState oldState, ref NetworkTransformState newState) { }
        protected virtual bool OnIsServerAuthoritative() => true;
        public bool CanCommitToTransform => IsServer;
        /// <summary>
        /// Moves the transform at once with no authority check; Netcode's Teleport throws when it
        /// is called from a side that is not the transform's authority.
        /// </summary>
        public void Teleport(Vector3 position, Quaternion rotation, Vector3 scale)
        {
            transform.position = position;
            transform.rotation = rotation;
            transform.localScale = scale;
        }
    }
}
