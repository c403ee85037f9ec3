// Stand-in for Facepunch.Steamworks: callbacks wait for RunCallbacks; Add, SignIn, new Lobby, Add/RemoveMember play users.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks
{
	public enum Result { OK = 1 }
	public enum RoomEnter { Success = 1, Full = 4 }

	public struct SteamId
	{
		public ulong Value;
		public static implicit operator ulong(SteamId id) => id.Value;
		public static implicit operator SteamId(ulong value) => new SteamId { Value = value };
	}

	public struct Friend
	{
		public SteamId Id;
		public string Name;
		internal Image Avatar;
	}

	public static class SteamClient
	{
		static readonly Queue<Action> callbacks = new Queue<Action>();
		public static SteamId SteamId { get; private set; }
		public static bool IsValid => SteamId != 0;

		public static void SignIn(Friend user) => SteamId = user.Id;
		internal static void Later(Action callback) => callbacks.Enqueue(callback);

		public static void RunCallbacks()
		{
			for (int count = callbacks.Count; count > 0; count--)
				callbacks.Dequeue()();
		}

		public static void Shutdown()
		{
			SteamId = 0;
			callbacks.Clear();
			SteamFriends.Users.Clear();
		}
	}

	public static class SteamFriends
	{
		internal static readonly Dictionary<ulong, Friend> Users = new Dictionary<ulong, Friend>();
		/// <summary>
		/// A plain delegate field, unlike the event in Facepunch.Steamworks, so callers can invoke
		/// it directly and an assignment replaces every handler.
		/// </summary>
		public static Action<Lobby, SteamId> OnGameLobbyJoinRequested;

		public static Friend Add(string name, Image avatar)
		{
			Friend user = new Friend { Id = (ulong)Users.Count + 1, Name = name, Avatar = avatar };
			return Users[user.Id] = user;
		}

		public static Task<Image?> GetLargeAvatarAsync(SteamId steamId) => Task.FromResult<Image?>(Users[steamId].Avatar);
	}

	public static class SteamMatchmaking
	{
		public static Action<Result, Lobby> OnLobbyCreated;
		public static Action<Lobby> OnLobbyEntered;
		public static Action<Lobby, uint, ushort, SteamId> OnLobbyGameCreated;
		public static Action<Friend, Lobby> OnLobbyInvite;
		public static Action<Lobby, Friend> OnLobbyMemberJoined;
		public static Action<Lobby, Friend> OnLobbyMemberLeave;

		/// <summary>
		/// Always succeeds with a lobby owned by the signed-in user, unlike Facepunch.Steamworks,
		/// where a failed creation gives null.
		/// </summary>
		public static Task<Lobby?> CreateLobbyAsync(int maxMembers)
		{
			Lobby lobby = new Lobby(SteamFriends.Users[SteamClient.SteamId], maxMembers);
			SteamClient.Later(() => OnLobbyCreated?.Invoke(Result.OK, lobby));
			SteamClient.Later(() => OnLobbyEntered?.Invoke(lobby));
			return Task.FromResult<Lobby?>(lobby);
		}
	}
}

namespace Steamworks.ServerList { }

namespace Steamworks.Data
{
	public struct Color { public byte r, g, b, a; }

	public struct Image
	{
		public uint Width, Height;
		public byte[] Data;

		public Color GetPixel(int x, int y)
		{
			long i = (y * Width + x) * 4;
			return new Color { r = Data[i], g = Data[i + 1], b = Data[i + 2], a = Data[i + 3] };
		}
	}

	public struct Lobby
	{
		class Room
		{
			public Friend Owner;
			public int MaxMembers;
			public bool FriendsOnly, Joinable;
			public readonly List<Friend> Members = new List<Friend>();
			public readonly Dictionary<(ulong, string), string> Data = new Dictionary<(ulong, string), string>();
		}

		readonly Room room;

		public Lobby(Friend owner, int maxMembers)
		{
			room = new Room { Owner = owner, MaxMembers = maxMembers };
			room.Members.Add(owner);
		}

		public Friend Owner => room.Owner;
		public IEnumerable<Friend> Members => room.Members.ToArray();

		public void SetMemberData(string key, string value) => room.Data[(SteamClient.SteamId.Value, key)] = value;
		public string GetMemberData(Friend member, string key) => room.Data.GetValueOrDefault((member.Id.Value, key), "");
		public bool SetFriendsOnly() => room.FriendsOnly = true;
		public bool SetJoinable(bool joinable) => room.Joinable = joinable;

		public void SetGameServer(SteamId steamServer)
		{
			Lobby lobby = this;
			SteamClient.Later(() => SteamMatchmaking.OnLobbyGameCreated?.Invoke(lobby, 0, 0, steamServer));
		}

		public Task<RoomEnter> Join()
		{
			if (room.Members.Count >= room.MaxMembers)
				return Task.FromResult(RoomEnter.Full);
			room.Members.Add(SteamFriends.Users[SteamClient.SteamId]);
			Lobby lobby = this;
			SteamClient.Later(() => SteamMatchmaking.OnLobbyEntered?.Invoke(lobby));
			return Task.FromResult(RoomEnter.Success);
		}

		public void Leave() => room.Members.RemoveAll(member => member.Id == SteamClient.SteamId);

		public void AddMember(Friend member, string key, string value)
		{
			if (!room.Members.Contains(member))
				room.Members.Add(member);
			room.Data[(member.Id.Value, key)] = value;
			Raise(SteamMatchmaking.OnLobbyMemberJoined, member);
		}

		public void RemoveMember(Friend member)
		{
			room.Members.Remove(member);
			Raise(SteamMatchmaking.OnLobbyMemberLeave, member);
		}

		void Raise(Action<Lobby, Friend> callback, Friend member)
		{
			Lobby lobby = this;
			if (room.Members.Exists(other => other.Id == SteamClient.SteamId))
				SteamClient.Later(() => callback?.Invoke(lobby, member));
		}

		public override string ToString() =>
			$"{room.Owner.Name}'s lobby: {room.Members.Count}/{room.MaxMembers}{(room.FriendsOnly ? ", friends only" : "")}{(room.Joinable ? ", joinable" : "")}";
	}
}
