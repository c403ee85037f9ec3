// Stand-in for Unity Netcode and its Facepunch transport; ConnectClient and RemoteDisconnect play the other games.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Unity.Netcode
{
	public enum LogLevel { Developer, Normal, Error }
	public enum NetworkVariableReadPermission { Everyone }
	public enum NetworkVariableWritePermission { Owner }

	public class ServerRpcAttribute : Attribute { }

	public class NetworkTransport : MonoBehaviour { }

	public class NetworkConfig { public NetworkTransport NetworkTransport; }

	public class NetworkManager : MonoBehaviour
	{
		public static NetworkManager Singleton { get; private set; }
		public LogLevel LogLevel = LogLevel.Normal;
		public NetworkConfig NetworkConfig = new NetworkConfig();
		public ulong LocalClientId { get; private set; }
		public bool IsHost { get; private set; }
		public bool IsListening { get; private set; }
		public readonly List<NetworkObject> SpawnedObjects = new List<NetworkObject>();
		readonly List<ulong> clients = new List<ulong>();
		bool connecting;

		public event Action OnServerStarted;
		public event Action<ulong> OnClientConnectedCallback;
		public event Action<ulong> OnClientDisconnectCallback;

		void Awake() => Singleton = this;

		public bool StartHost()
		{
			if (IsListening)
				return false;
			IsListening = IsHost = true;
			OnServerStarted?.Invoke();
			ConnectClient();
			return true;
		}

		public bool StartClient()
		{
			if (IsListening)
				return false;
			IsListening = connecting = true;
			clients.Add(0);
			return true;
		}

		void Update()
		{
			if (connecting)
			{
				connecting = false;
				LocalClientId = ConnectClient();
			}
		}

		public ulong ConnectClient()
		{
			ulong clientId = 0;
			while (clients.Contains(clientId))
				clientId++;
			clients.Add(clientId);
			OnClientConnectedCallback?.Invoke(clientId);
			return clientId;
		}

		public void RemoteDisconnect(ulong clientId)
		{
			clients.Remove(clientId);
			foreach (NetworkObject spawned in SpawnedObjects.Where(spawned => spawned.OwnerClientId == clientId).ToArray())
			{
				SpawnedObjects.Remove(spawned);
				Destroy(spawned.gameObject);
			}
			OnClientDisconnectCallback?.Invoke(clientId);
		}

		public void Shutdown(bool discardMessageQueue = false)
		{
			foreach (NetworkObject spawned in SpawnedObjects)
				Destroy(spawned.gameObject);
			SpawnedObjects.Clear();
			clients.Clear();
			IsListening = IsHost = connecting = false;
			LocalClientId = 0;
		}
	}

	public class NetworkBehaviour : MonoBehaviour
	{
		public ulong OwnerClientId { get; private set; }
		public bool IsOwner { get; private set; }

		public virtual void OnNetworkSpawn() { }

		internal void Spawn(ulong ownerClientId)
		{
			OwnerClientId = ownerClientId;
			IsOwner = ownerClientId == NetworkManager.Singleton.LocalClientId;
			OnNetworkSpawn();
		}
	}

	/// <summary>
	/// Derives from NetworkBehaviour here, so it is spawned along with the other behaviours; in
	/// Netcode, NetworkObject is a separate MonoBehaviour.
	/// </summary>
	public class NetworkObject : NetworkBehaviour
	{
		public void SpawnAsPlayerObject(ulong clientId)
		{
			if (!NetworkManager.Singleton.IsHost)
				throw new InvalidOperationException("Only the server can spawn NetworkObjects");
			NetworkManager.Singleton.SpawnedObjects.Add(this);
			foreach (NetworkBehaviour behaviour in gameObject.components.OfType<NetworkBehaviour>().ToArray())
				behaviour.Spawn(clientId);
		}
	}

	public class NetworkVariable<T>
	{
		T value;
		public Action<T, T> OnValueChanged;

		public NetworkVariable(T value, NetworkVariableReadPermission readPermission, NetworkVariableWritePermission writePermission) => this.value = value;

		public T Value
		{
			get => value;
			// Raises OnValueChanged even when the value is unchanged and ignores the write
			// permission, unlike Netcode, which skips equal values and rejects writes by
			// non-owners.
			set
			{
				T previousValue = this.value;
				OnValueChanged?.Invoke(previousValue, this.value = value);
			}
		}
	}
}

namespace Netcode.Transports.Facepunch
{
	public class FacepunchTransport : Unity.Netcode.NetworkTransport
	{
		public ulong targetSteamId;
	}
}
