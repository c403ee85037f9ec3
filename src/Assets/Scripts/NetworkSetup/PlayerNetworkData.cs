/*
 * Holds one lobby member's Steam identity, Netcode id, slot number and UI card. It also tracks
 * connection status: a leave starts a timeout on the network manager, and the end of that timeout
 * empties the record. It fetches the member's Steam avatar and turns it into a Unity texture.
 */
using Steamworks;
using Steamworks.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Color = UnityEngine.Color;
using Image = Steamworks.Data.Image;

[System.Serializable]
public class PlayerNetworkData
{
	[Header("Steam")]
	public string steamName;
	public ulong steamId;
	public Texture2D steamAvatar;

	[Header("Unity")]
	public ulong clientId;
	/// <summary>
	/// Slot index, or GameNetworkManager's member cap when the slot is empty.
	/// </summary>
	public int player;
	public GameObject playerCard;
	public TMP_Text playerCardText;
	public RawImage playerCardAvatar;

	public PlayerConnectionStatus ConnectionStatus;
	public readonly float maxTimeoutSeconds = 15f;
	public float timeoutTimer = 0f;

    public void SetPlayerConnectionStatus(PlayerConnectionStatus _connectionStatus)
    {
        // Repeating the current status does nothing, so a second leave event cannot start a second
        // timeout.
        if (ConnectionStatus == _connectionStatus)
            return;

        ConnectionStatus = _connectionStatus;
        switch (ConnectionStatus)
        {
            case PlayerConnectionStatus.Connected:
                break;

            case PlayerConnectionStatus.AwaitReconnect:
                GameNetworkManager.Singleton.StartCoroutine(GameNetworkManager.Singleton.ConnectionTimeout(this));
                break;

            case PlayerConnectionStatus.Disconnected:
                // Resets the record to an empty "[INVITE]" card that AddPlayerData can reuse.
                GameNetworkManager.Singleton.EmptyPlayerData(this);
                break;
        }
    }

    /// <summary>
    /// Async void: the caller continues at once, and steamAvatar is filled in once Steam returns
    /// the image.
    /// </summary>
    public async void RetrieveAvatar()
    {
        var image = await SteamFriends.GetLargeAvatarAsync(steamId);
        steamAvatar = GetTextureFromImage(image.Value);
    }

    public static Texture2D GetTextureFromImage(Image image)
    {
        Texture2D _avatar = new Texture2D((int)image.Width, (int)image.Height);

        for (int x = 0; x < image.Width; x++)
        {
            for (int y = 0; y < image.Height; y++)
            {
                var p = image.GetPixel(x, y);
                // Steam rows run top-down while Texture2D rows start at the bottom, so rows are
                // flipped. In a 64-high image, y = 0 goes to row 63. Channels are also scaled from
                // 0–255 down to 0–1.
                _avatar.SetPixel(x, (int)(image.Height - y - 1), new Color(p.r / 255.0f, p.g / 255.0f, p.b / 255.0f, p.a / 255.0f));
            }
        }

        // Uploads the pixels set above to the GPU; without this the texture would not show them.
        _avatar.Apply();

        return _avatar;
    }

    public enum PlayerConnectionStatus
    {
        Connected,
        AwaitReconnect,
        Disconnected
    }
}
