/*
 * Defines an editor-created asset that holds the player prefabs the network manager picks from
 * when spawning.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Character/Info Dictionary")]
public class CharacterInfoDictionary : ScriptableObject
{
	/// <summary>
	/// GameNetworkManager indexes this array by client id modulo its length, so order decides which
	/// prefab each client gets.
	/// </summary>
	public GameObject[] playerObjects; // list of prefabs
}
