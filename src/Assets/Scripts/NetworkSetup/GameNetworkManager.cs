/*
 * Runs Steam lobby and Netcode sessions and keeps the on-screen list of lobby members. A host
 * starts Netcode, then creates a friends-only lobby. A friend who accepts an invite joins the
 * lobby, and entering it starts a Netcode client aimed at the owner's Steam id. Each member
 * publishes its Netcode client id as lobby member data under "clientId". Member join and leave
 * events update entries in playerData. A member who leaves is dimmed and waits through a timeout,
 * after which the entry is emptied and can be reused for the next arrival.
 */
using UnityEngine;
using Netcode.Transports.Facepunch;
using Steamworks;
using Steamworks.Data;
using System.Collections.Generic;
using System.Collections;
using Unity.Netcode;
using UnityEngine.UI;
using TMPro;
using Steamworks.ServerList;
using Color = UnityEngine.Color;

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Singleton { get; private set; }
    public Lobby? CurrentLobby { get; private set; }

    /// <summary>
    /// Caps the lobby size and also serves as the "free slot" marker in PlayerNetworkData.player,
    /// since EmptyPlayerData writes this value there.
    /// </summary>
    private int maxMembers = 4;

    [SerializeField] 
    private List<PlayerNetworkData> playerData = new List<PlayerNetworkData>();

    [SerializeField]
    private TMP_Text membersList;

    [SerializeField]
    private GameObject memberItem;

    [SerializeField]
    private Transform memberItemSpawnLocation;

    [SerializeField]
    private CanvasGroup buttonCanvas = null;

    [SerializeField]
    private CharacterInfoDictionary Characters;

    private FacepunchTransport transport = null;

    /// <summary>
    /// The Netcode id compared against in OnClientDisconnected to detect that the host went away.
    /// </summary>
    private static ulong UNET_HOST_CLIENT_ID = 0;

    public async void StartHost()
    {
        if (!SteamClient.IsValid) // Steamworks isn't initialized.
        {
            if (NetworkManager.Singleton.LogLevel == LogLevel.Error)
                Debug.LogError("[Steam] Failed to start Host, Invalid Client!", this);
            return;
        }

        // Subscribed before StartHost so no connection raised during startup is missed; each
        // connecting client gets a prefab spawned for it.
        NetworkManager.Singleton.OnClientConnectedCallback += SpawnPlayerRpc;
        NetworkManager.Singleton.StartHost();
        // Creating the lobby also raises OnLobbyCreated, which configures the lobby and fills the
        // member list.
        CurrentLobby = await SteamMatchmaking.CreateLobbyAsync(maxMembers);
        buttonCanvas.alpha = 0;
        // Publishes the host's Netcode id so other members can read it through GetMemberData.
        CurrentLobby.Value.SetMemberData("clientId", NetworkManager.Singleton.LocalClientId.ToString());
    }

    public void StartClient(SteamId _steamId)
    {
        buttonCanvas.alpha = 0;
        NetworkManager.Singleton.OnClientConnectedCallback += OnClientConnected;
        NetworkManager.Singleton.OnClientDisconnectCallback += OnClientDisconnected;

        // Must be set before StartClient, because the transport connects to this Steam id.
        transport.targetSteamId = _steamId;

        if (NetworkManager.Singleton.StartClient())
        {
        }
        else
        {
            if (NetworkManager.Singleton.LogLevel == LogLevel.Error)
                Debug.LogError("[UNET] Failed to start Client", this);
            // On failure the join buttons are shown again so the user can retry.
            buttonCanvas.alpha = 1;
        }
    }

    public void Disconnect()
    {
        if (NetworkManager.Singleton.LogLevel == LogLevel.Developer)
            Debug.Log("Disconnect Called", this);

        // Leaves the lobby and clears every member card before the NetworkManager check, so the UI
        // resets even when Netcode is already gone.
        CurrentLobby?.Leave();
        foreach (PlayerNetworkData _data in playerData)
            Destroy(_data.playerCard);
        playerData.Clear();
        buttonCanvas.alpha = 1;

        if (!NetworkManager.Singleton)
            return;
        NetworkManager.Singleton.OnClientConnectedCallback -= SpawnPlayerRpc;
        NetworkManager.Singleton.Shutdown(true);
    }

    private void Awake()
    {

        // A second copy destroys itself and returns, so only the first one subscribes to the Steam
        // events in Start.
        if (Singleton) { Destroy(gameObject); return; }
        Singleton = this;

        DontDestroyOnLoad(this.gameObject);
    }

    private void Start()
    {
        // The cast assumes the NetworkManager is configured with the Facepunch transport.
        transport = (FacepunchTransport)NetworkManager.Singleton.NetworkConfig.NetworkTransport;
        if (transport == null)
            Debug.LogError("Could not locate FacepunchTransport!", this);


        // Each handler added here is removed in OnDestroy, so the static Steam events keep no
        // reference to a destroyed manager.
        SteamMatchmaking.OnLobbyCreated += OnLobbyCreated;
        SteamMatchmaking.OnLobbyEntered += OnLobbyEntered;
        SteamMatchmaking.OnLobbyGameCreated += OnLobbyGameCreated;
        SteamMatchmaking.OnLobbyInvite += OnLobbyInvite;
        SteamFriends.OnGameLobbyJoinRequested += OnGameLobbyJoinRequested;
        SteamMatchmaking.OnLobbyMemberJoined += OnLobbyMemberJoined;
        SteamMatchmaking.OnLobbyMemberLeave += OnLobbyMemberLeave;

        NetworkManager.Singleton.OnServerStarted += OnServerStarted;

    }

    private void OnDestroy()
    {
        SteamMatchmaking.OnLobbyCreated -= OnLobbyCreated;
        SteamMatchmaking.OnLobbyEntered -= OnLobbyEntered;
        SteamMatchmaking.OnLobbyGameCreated -= OnLobbyGameCreated;
        SteamMatchmaking.OnLobbyInvite -= OnLobbyInvite;
        SteamFriends.OnGameLobbyJoinRequested -= OnGameLobbyJoinRequested;
        SteamMatchmaking.OnLobbyMemberJoined -= OnLobbyMemberJoined;
        SteamMatchmaking.OnLobbyMemberLeave -= OnLobbyMemberLeave;

        if (!NetworkManager.Singleton)
            return;
        NetworkManager.Singleton.OnServerStarted -= OnServerStarted;
        // Removing a handler that was never added is harmless, so every Netcode subscription is
        // removed whether or not it was made.
        NetworkManager.Singleton.OnClientConnectedCallback -= OnClientConnected;
        NetworkManager.Singleton.OnClientDisconnectCallback -= OnClientDisconnected;
        NetworkManager.Singleton.OnClientConnectedCallback -= SpawnPlayerRpc;
    }

    private void OnApplicationQuit()
    {
        Disconnect();
    }

    private void OnServerStarted()
    {
        if (NetworkManager.Singleton.LogLevel == LogLevel.Developer)
            Debug.Log("[UNET] Server Started", this);
    }

    private void OnClientConnected(ulong clientId)
    {
        buttonCanvas.alpha = 0;
        if (NetworkManager.Singleton.LogLevel == LogLevel.Developer)
            Debug.Log($"[UNET] Client {clientId} Connected", this);

        // Publishes this client's id, then adds an entry for every current lobby member using the
        // ids they have published.
        CurrentLobby.Value.SetMemberData("clientId", clientId.ToString());

        foreach (Friend _friend in CurrentLobby.Value.Members)
        {
            AddPlayerData(_friend.Name, _friend.Id, CurrentLobby.Value.GetMemberData(_friend, "clientId"));
        }

    }

    private void OnClientDisconnected(ulong clientId)
    {
        if (NetworkManager.Singleton.LogLevel == LogLevel.Developer)
            Debug.Log($"[UNET] Client {clientId} Disconnected", this);

        buttonCanvas.alpha = 1;
        // Unsubscribes so that a later StartClient does not attach the handlers twice.
        NetworkManager.Singleton.OnClientConnectedCallback -= OnClientConnected;
        NetworkManager.Singleton.OnClientDisconnectCallback -= OnClientDisconnected;

        if (clientId == UNET_HOST_CLIENT_ID)
        {
            Debug.LogWarning("[UNET] Host has disconnected!");
            Disconnect();
        }
    }

    [ServerRpc]
    private void SpawnPlayerRpc(ulong clientId)
    {
        // The modulo spreads client ids across the prefabs; with 3 prefabs, client 4 gets index 1.
        GameObject playerObject = Instantiate(Characters.playerObjects[clientId % (ulong)Characters.playerObjects.Length], Vector3.zero, Quaternion.identity);
        playerObject.GetComponent<NetworkObject>().SpawnAsPlayerObject(clientId);
    }

    private void OnLobbyCreated(Result _result, Lobby _lobby)
    {
        if (_result != Result.OK)
        {
            if (NetworkManager.Singleton.LogLevel == LogLevel.Error)
                Debug.LogError($"[Steam] Lobby could not be created! {_result}", this);

            return;
        }

        // Friends-only plus joinable lets invited friends enter. Storing the owner's id as the
        // game server tells members whom to connect to.
        _lobby.SetFriendsOnly();
        _lobby.SetJoinable(true);
        _lobby.SetGameServer(_lobby.Owner.Id);

        if (NetworkManager.Singleton.LogLevel == LogLevel.Developer)
            Debug.Log("[Steam] Lobby Created by " + _lobby.Owner.Name, this);

        foreach (Friend _friend in _lobby.Members)
        {
            AddPlayerData(_friend.Name, _friend.Id, _lobby.GetMemberData(_friend, "clientId"));
        }
    }

    private void OnLobbyEntered(Lobby _lobby)
    {
        // The host also enters its own lobby and is already running Netcode, so only joining
        // members start a client.
        if (NetworkManager.Singleton.IsHost)
            return;

        StartClient(_lobby.Owner.Id);

    }

    private void OnLobbyMemberJoined(Lobby _lobby, Friend _friend)
    {
        // A returning member keeps their old entry. Marking it Connected makes a running
        // ConnectionTimeout stop on its next frame, and the card returns to full opacity.
        foreach (PlayerNetworkData _data in playerData)
        {
            if (_data.steamId != _friend.Id)
                continue;

            _data.SetPlayerConnectionStatus(PlayerNetworkData.PlayerConnectionStatus.Connected);
            RawImage _rawImage = _data.playerCard.GetComponentInChildren<RawImage>();
            Color _color = _rawImage.color;
            _color.a = 1;
            _rawImage.color = _color;
            return;
        }

        //we may need to add the coroutine since the OnLobbyMemberJoined is faster than OnClientConnected in getting the CleintId
        StartCoroutine(OnLobbyMemberJoinedPlayerData(_lobby, _friend));
        
    }

    private IEnumerator OnLobbyMemberJoinedPlayerData(Lobby _lobby, Friend _friend)
    {
        // Real-time wait, so a paused or slowed timescale does not delay it.
        yield return new WaitForSecondsRealtime(2);
        AddPlayerData(_friend.Name, _friend.Id, _lobby.GetMemberData(_friend, "clientId"));
        yield return null;
    }

    private void OnLobbyMemberLeave(Lobby _lobby, Friend _friend)
    {
        foreach (PlayerNetworkData _data in playerData)
        {
            if (_data.steamId != _friend.Id)
                continue;

			// Switching to AwaitReconnect starts ConnectionTimeout through
			// SetPlayerConnectionStatus; the card is dimmed to half opacity meanwhile.
			_data.SetPlayerConnectionStatus(PlayerNetworkData.PlayerConnectionStatus.AwaitReconnect);
			RawImage _rawImage = _data.playerCard.GetComponentInChildren<RawImage>();
			Color _color = _rawImage.color;
			_color.a = 0.5f;
			_rawImage.color = _color;
			break;
		}
	}

    private void OnLobbyGameCreated(Lobby _lobby, uint _ip, ushort _port, SteamId _steamId)
    {
        if (NetworkManager.Singleton.LogLevel == LogLevel.Developer)
            Debug.Log("[Steam] Game Joined", this);
    }

    private void OnLobbyInvite(Friend _friend, Lobby _lobby)
    {
        Debug.Log("You got an invite from " + _friend.Name, this);
    }

    private async void OnGameLobbyJoinRequested(Lobby _lobby, SteamId _friendSteamId)
    {
        // A successful join raises OnLobbyEntered, which starts the client connection.
        RoomEnter _joinedLobby = await _lobby.Join();

        if (_joinedLobby != RoomEnter.Success)
        {
            if (NetworkManager.Singleton.LogLevel == LogLevel.Error)
                Debug.LogError($"[Steam] Could not join lobby! \n Code: {_joinedLobby}", this);

            return;
        }

        CurrentLobby = _lobby;


    }

    public PlayerNetworkData AddPlayerData(string _steamName, ulong _steamId, string clientId)
    {
        PlayerNetworkData _data = new PlayerNetworkData
        {
            steamName = _steamName,
            steamId = _steamId,
        };

        // If the member has not published an id yet, the parse fails and clientId stays 0.
        ulong.TryParse(clientId, out _data.clientId);
        // The avatar loads asynchronously, so steamAvatar may still be null when it is assigned to
        // the card below.
        _data.RetrieveAvatar();

        int _playerCount = 0;
        // Finds the first emptied slot. For example, with entries whose player values are 0, 4 and
        // 2 (maxMembers 4), the count reaches 1 at the emptied entry. The new data is copied into
        // that entry with player 1.
        foreach (var item in playerData)
        {
            if (item.player != maxMembers )
            {
                _playerCount++;
                continue;
            }
            else
            {
                _data.player = _playerCount;
                SetPlayerData(item, _data);
                return _data;
            }
        }

        // With no free slot, the new member is appended with a new card, and its player value
        // equals the number of entries before it.
        _data.player = _playerCount;
        _data.playerCard = Instantiate(memberItem, memberItemSpawnLocation);
        _data.playerCardText = _data.playerCard.transform.GetComponentInChildren<TMP_Text>();
        _data.playerCardAvatar = _data.playerCard.transform.GetComponentInChildren<RawImage>();
        _data.playerCardText.text = _data.steamName;
        _data.playerCardAvatar.texture = _data.steamAvatar;
        playerData.Add(_data);
        return _data;
    }

    public void SetPlayerData(PlayerNetworkData oldData, PlayerNetworkData newData)
    {
        oldData.steamId = newData.steamId;
        oldData.steamName = newData.steamName;
        // steamId is copied first so the avatar is fetched for the new member.
        oldData.RetrieveAvatar();
        oldData.playerCardText.text = newData.steamName;
        oldData.playerCardAvatar.texture = newData.steamAvatar;
        Color color = oldData.playerCardAvatar.color;
        color.a = 1;
        oldData.playerCardAvatar.color = color;
        oldData.player = newData.player;
        oldData.clientId = newData.clientId;
        oldData.ConnectionStatus = PlayerNetworkData.PlayerConnectionStatus.Connected;
    }

    public void RemovePlayerData(PlayerNetworkData data)
    {
        playerData.Remove(data);
    }

    public void EmptyPlayerData(PlayerNetworkData data)
    {
        data.clientId = 0;
        // Writing maxMembers here is what marks this entry free for AddPlayerData.
        data.player = maxMembers;
        data.steamId = 0;
        data.steamName = null;
        data.steamAvatar = null;
        data.timeoutTimer = 0;
        data.playerCardText.text = "[INVITE]";
        data.playerCardAvatar.texture = data.steamAvatar;
    }

    public IEnumerator ConnectionTimeout(PlayerNetworkData data)
    {
        // Counts down from maxTimeoutSeconds by each frame's delta time and exposes the remaining
        // time in timeoutTimer. A reconnect ends the wait early; otherwise the entry is marked
        // Disconnected, which empties it.
        for (float timeoutCounter = data.maxTimeoutSeconds; timeoutCounter >= 0; timeoutCounter -= Time.deltaTime)
        {
            data.timeoutTimer = timeoutCounter;
            if (data.ConnectionStatus == PlayerNetworkData.PlayerConnectionStatus.Connected)
                yield break;
            yield return null;
        }
        data.SetPlayerConnectionStatus(PlayerNetworkData.PlayerConnectionStatus.Disconnected);
    }

}
