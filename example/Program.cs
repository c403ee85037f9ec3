// The start: Unity's part (the game's scene, frames, clicks) and the Steam friends' part, shown step by step.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Netcode.Transports.Facepunch;
using Steamworks;
using Steamworks.Data;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public static class Program
{
	/// <summary>
	/// Frames per second of game time: each stub frame adds 0.02 s, so 50 frames make 1.0 s, and 2
	/// * Second + 2 = 102 frames is just over 2 s.
	/// </summary>
	public const int Second = 50;
	public static Transform Members;
	public static CanvasGroup Buttons;

	/// <summary>
	/// Builds the objects GameNetworkManager is given in a scene and writes them into its private
	/// fields by reflection. NetworkManager is added first, so its Awake sets
	/// NetworkManager.Singleton before the later components are added.
	/// </summary>
	public static GameNetworkManager BuildScene()
	{
		GameObject network = new GameObject("NetworkManager");
		network.AddComponent<NetworkManager>().NetworkConfig.NetworkTransport = network.AddComponent<FacepunchTransport>();
		GameObject memberItem = new GameObject("MemberItem");
		// Cards reads each card's name and avatar through GetComponentInChildren, so the template
		// needs one TMP_Text and one RawImage below it.
		new GameObject("Name").AddComponent<TMP_Text>().transform.SetParent(memberItem.transform);
		new GameObject("Avatar").AddComponent<RawImage>().transform.SetParent(memberItem.transform);
		Members = new GameObject("Members").transform;
		Buttons = new GameObject("Buttons").AddComponent<CanvasGroup>();
		CharacterInfoDictionary characters = new CharacterInfoDictionary { playerObjects = new GameObject[4] };
		for (int i = 0; i < characters.playerObjects.Length; i++)
		{
			GameObject character = characters.playerObjects[i] = new GameObject("Character" + i);
			character.AddComponent<NetworkObject>();
			character.AddComponent<PlayerNetwork>();
			character.AddComponent<PlayerInput>();
		}
		GameNetworkManager game = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
		// GameNetworkManager's Awake has already run when these fields are set; its Start comes on
		// the first frame, after them.
		Field("memberItem").SetValue(game, memberItem);
		Field("memberItemSpawnLocation").SetValue(game, Members);
		Field("buttonCanvas").SetValue(game, Buttons);
		Field("Characters").SetValue(game, characters);
		new GameObject("PlayerInputManager").AddComponent<PlayerInputManager>();
		return game;
	}

	/// <summary>
	/// A wrong name makes GetField return null, and the SetValue or GetValue called on it then
	/// throws NullReferenceException.
	/// </summary>
	static FieldInfo Field(string name) => typeof(GameNetworkManager).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);

	public static void Frames(int count)
	{
		for (int i = 0; i < count; i++)
		{
			// Steam callbacks run before the Unity frame, so a callback queued during a frame
			// waits for the next one; steps that need one run at least two frames.
			SteamClient.RunCallbacks();
			Application.RunFrame();
		}
	}

	public static Image Avatar() => new Image { Width = 2, Height = 2, Data = new byte[16] };

	// a friend's game joins the lobby, connects and sets its clientId
	public static ulong Join(Lobby lobby, Friend friend)
	{
		// ConnectClient takes the lowest unused id, so with the host on 0 the first friend gets 1
		// and a freed id is reused.
		ulong clientId = NetworkManager.Singleton.ConnectClient();
		lobby.AddMember(friend, "clientId", clientId.ToString());
		return clientId;
	}

	public static void Leave(Lobby lobby, Friend friend, ulong clientId)
	{
		// The friend leaves the lobby before the Netcode client drops; the drop destroys the
		// objects that client owns.
		lobby.RemoveMember(friend);
		NetworkManager.Singleton.RemoteDisconnect(clientId);
	}

	public static string Cards()
	{
		// Each card under Members is matched to the entry in the private playerData whose
		// playerCard is that card, giving e.g. "Ann 1 avatar #0 Connected": name, avatar alpha,
		// texture set, client id, status.
		List<PlayerNetworkData> players = (List<PlayerNetworkData>)Field("playerData").GetValue(GameNetworkManager.Singleton);
		return string.Join(" | ", Members.Cast<Transform>().Select(card =>
		{
			PlayerNetworkData data = players.Find(player => player.playerCard == card.gameObject);
			RawImage avatar = card.GetComponentInChildren<RawImage>();
			return $"{card.GetComponentInChildren<TMP_Text>().text} {avatar.color.a}{(avatar.texture == null ? "" : " avatar")} #{data?.clientId} {data?.ConnectionStatus}";
		}));
	}

	public static string Characters() => string.Join(" | ", NetworkManager.Singleton.SpawnedObjects.Select(character =>
		$"{character.gameObject.name} #{character.OwnerClientId}{(character.GetComponent<PlayerInput>() ? " input" : "")} {character.transform.position}"));

	static void Step(string title, Action action, LogLevel logLevel = LogLevel.Developer, int frames = 1)
	{
		Console.WriteLine($"\n== {title}");
		NetworkManager net = NetworkManager.Singleton;
		net.LogLevel = logLevel;
		action();
		Frames(frames);
		// Quit destroys the NetworkManager read before the action, and then no report is printed.
		if (net)
			Console.WriteLine($"   cards: {Cards()}\n   {State()}, characters: {Characters()}");
	}

	public static string State()
	{
		NetworkManager net = NetworkManager.Singleton;
		// Gives "host", "client <local id> to <target Steam id>" or "off", e.g. "client 1 to 2"
		// when joined to the user with Steam id 2.
		return $"buttons alpha {Buttons.alpha}, Netcode {(net.IsListening ? (net.IsHost ? "host" : $"client {net.LocalClientId} to {((FacepunchTransport)net.NetworkConfig.NetworkTransport).targetSteamId}") : "off")}";
	}

	public static void Main(string[] args)
	{
		string[] names = args.Length >= 3 ? args : new[] { "Ann", "Bob", "Cid" };
		GameNetworkManager game = BuildScene();
		NetworkManager net = NetworkManager.Singleton;
		// The stub numbers users from 1 in the order they are added, so these get Steam ids 1, 2
		// and 3.
		Friend ann = SteamFriends.Add(names[0], Avatar()), bob = SteamFriends.Add(names[1], Avatar()), cid = SteamFriends.Add(names[2], Avatar());
		Lobby lobby = default;
		ulong bobId = 0, cidId = 0;

		Step("Host clicked before signing in to Steam", () => game.StartHost(), LogLevel.Error);
		Step("Signed in, Host clicked", () =>
		{
			SteamClient.SignIn(ann);
			game.StartHost();
			lobby = game.CurrentLobby.Value;
		}, frames: 2);
		Console.WriteLine($"   {lobby}");
		Step($"{bob.Name} joins", () => bobId = Join(lobby, bob), frames: 2 * Second + 2);
		Step($"{cid.Name} joins", () => cidId = Join(lobby, cid), frames: 2 * Second + 2);
		Step($"{bob.Name} leaves", () => Leave(lobby, bob, bobId), frames: 5 * Second);
		Step($"{bob.Name} is back within 15 s", () => bobId = Join(lobby, bob));
		// 16 * Second is 800 frames, past the 15 s named in the step before.
		Step($"{cid.Name} leaves for 16 s", () => Leave(lobby, cid, cidId), frames: 16 * Second);
		Step($"{cid.Name} joins again", () => cidId = Join(lobby, cid), frames: 2 * Second + 2);
		// Index 0 is the host's own character, spawned first and not removed by the leaves above.
		PlayerNetwork own = net.SpawnedObjects[0].GetComponent<PlayerNetwork>();
		Step("Move input (1, 0) for a second, T pressed", () =>
		{
			own.OnMove(new InputAction.CallbackContext(new Vector2(1, 0)));
			Input.Press(KeyCode.T);
		}, frames: Second);
		own.OnMove(new InputAction.CallbackContext(new Vector2(0, 0)));
		Step($"{bob.Name} invites", () => SteamMatchmaking.OnLobbyInvite(bob, lobby));
		Step("Disconnect clicked", game.Disconnect);
		Step($"Host clicked again, {bob.Name} joins", () =>
		{
			game.StartHost();
			Frames(2);
			Join(game.CurrentLobby.Value, bob);
		}, frames: 2 * Second + 2);
		Step("Disconnect clicked", game.Disconnect);

		// A lobby of one that already holds its owner is full, so the join request fails.
		Step($"{cid.Name} asks to join his full lobby", () => SteamFriends.OnGameLobbyJoinRequested(new Lobby(cid, 1), cid.Id), LogLevel.Error);
		Lobby bobs = new Lobby(bob, 4);
		bobs.AddMember(bob, "clientId", "0");
		Step($"{bob.Name} asks to join his lobby", () => SteamFriends.OnGameLobbyJoinRequested(bobs, bob.Id), frames: 2);
		Console.WriteLine($"   {bobs}");
		// This game became client 1 when it joined, so client 2 going away is another player
		// leaving.
		Step("Client 2's game goes away", () => net.RemoteDisconnect(2));
		Step("Join clicked while Netcode runs", () => game.StartClient(bob.Id), LogLevel.Error);
		Step($"{bob.Name}'s game, the host, goes away", () => net.RemoteDisconnect(0));
		Step("Quit", Application.Quit, frames: 0);
	}
}
