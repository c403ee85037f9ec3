/*
 * xUnit tests that build the full scene through Program.BuildScene, drive it with Program.Frames
 * and the stubs' hooks, and check both the console log and Program's State, Cards and Characters
 * strings. Every test gets a new instance whose constructor first resets the static state left by
 * the previous test. Quit destroys the old objects, and Shutdown clears the signed-in user, the
 * queued callbacks and the users, so Ann and Bob again get Steam ids 1 and 2. Console output goes
 * to a per-test StringWriter, which is why log assertions compare whole lines.
 */
using System;
using System.IO;
using System.Linq;
using Steamworks;
using Steamworks.Data;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Color = UnityEngine.Color;

public class GameTests
{
	readonly StringWriter log = new StringWriter();
	readonly GameNetworkManager game;
	readonly NetworkManager net;
	readonly Friend ann, bob;
	/// <summary>
	/// Expected card of the hosting Ann: alpha 1, avatar texture set, client 0, connected.
	/// </summary>
	const string Ann = "Ann 1 avatar #0 Connected";

	public GameTests()
	{
		Application.Quit();
		SteamClient.Shutdown();
		Console.SetOut(log);
		game = Program.BuildScene();
		net = NetworkManager.Singleton;
		net.LogLevel = LogLevel.Developer;
		ann = SteamFriends.Add("Ann", Program.Avatar());
		bob = SteamFriends.Add("Bob", Program.Avatar());
		// One frame so every component's Start runs before a test begins.
		Program.Frames(1);
	}

	Lobby Host()
	{
		SteamClient.SignIn(ann);
		game.StartHost();
		// Two frames let the lobby callbacks queued by the stub run.
		Program.Frames(2);
		return game.CurrentLobby.Value;
	}

	Lobby JoinBobsLobby()
	{
		SteamClient.SignIn(ann);
		Lobby lobby = new Lobby(bob, 4);
		lobby.AddMember(bob, "clientId", "0");
		// Invokes the join request directly, with Bob's lobby already marking him as client 0, the
		// host.
		SteamFriends.OnGameLobbyJoinRequested(lobby, bob.Id);
		Program.Frames(2);
		return lobby;
	}

	[Fact]
	public void HostsALobbyOnlyWhenSignedIn()
	{
		net.LogLevel = LogLevel.Error;
		game.StartHost();
		Assert.Equal("Error: [Steam] Failed to start Host, Invalid Client!\n", log.ToString());
		Assert.Equal("buttons alpha 1, Netcode off", Program.State());

		net.LogLevel = LogLevel.Developer;
		Lobby lobby = Host();
		Assert.EndsWith("[UNET] Server Started\n[Steam] Lobby Created by Ann\n[Steam] Game Joined\n", log.ToString());
		Assert.Equal("Ann's lobby: 1/4, friends only, joinable", lobby.ToString());
		Assert.Equal("buttons alpha 0, Netcode host", Program.State());
		Assert.Equal(Ann, Program.Cards());

		game.Disconnect();
		// Invoked directly with no frame, the lobby-created callback is still expected to give
		// Ann's card.
		SteamMatchmaking.OnLobbyCreated(Result.OK, new Lobby(ann, 4));
		Assert.Equal(Ann, Program.Cards());
	}

	[Fact]
	public void SpawnsEachClientsCharacterOncePerHosting()
	{
		Program.Join(Host(), bob);
		game.Disconnect();
		Program.Join(Host(), bob);
		// After two hostings only one character per client is listed.
		Assert.Equal("Character0(Clone) #0 input (0.00, 0.00, 0.00) | Character1(Clone) #1 (0.00, 0.00, 0.00)", Program.Characters());
	}

	[Fact]
	public void FriendsCardsAwaitTheirReturnThenFreeTheSlot()
	{
		Lobby lobby = Host();
		ulong bobId = Program.Join(lobby, bob);
		// After 98 frames Bob's card is not shown yet; the three more frames pass the 100-frame (2
		// s) mark.
		Program.Frames(2 * Program.Second - 2);
		Assert.Equal(Ann, Program.Cards());
		Program.Frames(3);
		Program.Leave(lobby, bob, bobId);
		Program.Frames(1);
		Assert.Equal(Ann + " | Bob 0.5 avatar #1 AwaitReconnect", Program.Cards());

		Program.Join(lobby, bob);
		Program.Frames(1);
		Assert.Equal(Ann + " | Bob 1 avatar #1 Connected", Program.Cards());
		Program.Leave(lobby, bob, bobId);
		// 800 frames, past 15 s, turn Bob's card into an invite slot with alpha 0.5.
		Program.Frames(16 * Program.Second);
		Assert.Equal(Ann + " | [INVITE] 0.5 #0 Disconnected", Program.Cards());

		// Dan takes the freed slot and, with id 1 free again, becomes client 1.
		Program.Join(lobby, SteamFriends.Add("Dan", Program.Avatar()));
		Program.Frames(2 * Program.Second + 2);
		Assert.Equal(Ann + " | Dan 1 avatar #1 Connected", Program.Cards());
	}

	[Fact]
	public void JoinsAFriendsLobbyThatIsNotFull()
	{
		net.LogLevel = LogLevel.Error;
		SteamFriends.OnGameLobbyJoinRequested(new Lobby(bob, 1), bob.Id);
		Assert.Equal("Error: [Steam] Could not join lobby! \n Code: Full\n", log.ToString());
		Assert.Equal("buttons alpha 1, Netcode off", Program.State());

		JoinBobsLobby();
		Assert.Equal("Bob 1 avatar #0 Connected | Ann 1 avatar #1 Connected", Program.Cards());
		// Ann is client 1 because the stub's StartClient reserves 0 for the host; 2 is Bob's Steam
		// id.
		Assert.Equal("buttons alpha 0, Netcode client 1 to 2", Program.State());

		game.StartClient(bob.Id);
		// A second start while Netcode listens fails; only the buttons come back.
		Assert.EndsWith("Error: [UNET] Failed to start Client\n", log.ToString());
		Assert.Equal("buttons alpha 1, Netcode client 1 to 2", Program.State());
	}

	[Fact]
	public void DisconnectLeavesTheLobbyAndClearsTheCards()
	{
		Lobby lobby = Host();
		game.Disconnect();
		Assert.Equal("Ann's lobby: 0/4, friends only, joinable", lobby.ToString());
		Assert.Equal("buttons alpha 1, Netcode off", Program.State() + Program.Cards() + Program.Characters());

		JoinBobsLobby();
		// Client 2 is another player, so Ann stays connected as client 1.
		net.RemoteDisconnect(2);
		Assert.Equal("buttons alpha 1, Netcode client 1 to 2", Program.State());
		game.Disconnect();

		lobby = JoinBobsLobby();
		// Client 0 is the host Bob; Ann's game drops and leaves his lobby.
		net.RemoteDisconnect(0);
		Assert.EndsWith("Warning: [UNET] Host has disconnected!\nDisconnect Called\n", log.ToString());
		Assert.Equal("Bob's lobby: 1/4", lobby.ToString());
		Assert.Equal("buttons alpha 1, Netcode off", Program.State() + Program.Cards());
	}

	[Fact]
	public void LogsAFriendsInvite()
	{
		SteamMatchmaking.OnLobbyInvite(bob, new Lobby(bob, 4));
		Assert.Equal("You got an invite from Bob\n", log.ToString());
	}

	[Fact]
	public void TurnsASteamAvatarIntoATexture()
	{
		// 24 bytes hold 2 * 3 RGBA pixels. Texture pixel (0, 2) gets the image's first pixel
		// (bytes 0 to 3) and (1, 0) gets image pixel (1, 2) at byte (2 * 2 + 1) * 4 = 20, so rows
		// come out flipped.
		byte[] pixels = Enumerable.Range(0, 24).Select(i => (byte)(i * 10)).ToArray();
		Texture2D texture = PlayerNetworkData.GetTextureFromImage(new Image { Width = 2, Height = 3, Data = pixels });
		Assert.Equal((2, 3), (texture.width, texture.height));
		Assert.Equal(new Color(0, 10 / 255f, 20 / 255f, 30 / 255f), texture.GetPixel(0, 2));
		Assert.Equal(new Color(200 / 255f, 210 / 255f, 220 / 255f, 230 / 255f), texture.GetPixel(1, 0));
		Assert.Equal(7, new PlayerNetworkData { clientId = 7 }.GetClientIdByData());
	}

	[Fact]
	public void OnlyTheOwnersCharacterMovesAndRolls()
	{
		Program.Join(Host(), bob);
		foreach (NetworkObject character in net.SpawnedObjects)
			character.GetComponent<PlayerNetwork>().OnMove(new InputAction.CallbackContext(new Vector2(1, 0)));
		Input.Press(KeyCode.T);
		Program.Frames(Program.Second);
		// Every character got the input, but only the owner's moved, 3 units in one second.
		Assert.Equal("Character0(Clone) #0 input (3.00, 0.00, 0.00) | Character1(Clone) #1 (0.00, 0.00, 0.00)", Program.Characters());
		// Only one log line follows T: the owner's id 0 and a one- or two-digit number.
		Assert.Matches(@"\n0; randomNumber:\d\d?\n$", log.ToString());
	}

	[Fact]
	public void StatsGiveTheirValueOrZero()
	{
		Stats stats = new Stats();
		stats.stats[Stat.Health] = 100;
		Assert.Equal(100, stats.GetStat(Stat.Health));
		// A missing stat gives 0 and logs an error.
		Assert.Equal(0, new Stats().GetStat(Stat.Health));
		Assert.StartsWith("Error: No stat value found for Health", log.ToString());
	}

	[Fact]
	public void KeepsOneOfEachManager()
	{
		PlayerInputManager first = PlayerInputManager.instance;
		GameObject input = new GameObject("Input"), network = new GameObject("Network");
		input.AddComponent<PlayerInputManager>();
		network.AddComponent<GameNetworkManager>();
		// Adding a second manager destroys its new GameObject and keeps the first instance.
		Assert.False(input || network);
		Assert.Same(first, PlayerInputManager.instance);
		Assert.Same(game, GameNetworkManager.Singleton);
	}
}
