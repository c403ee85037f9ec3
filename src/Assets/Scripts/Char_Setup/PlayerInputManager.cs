/*
 * Keeps one live input manager per scene by destroying any later copy in Awake.
 */
using UnityEngine;
using UnityEngine.InputSystem;

public class PlayerInputManager : MonoBehaviour
{
	// singleton for input manager

	[SerializeField]
	private PlayerNetwork _player;
		

	private PlayerInputDriver _controls;
	public static PlayerInputManager instance;

	private void Awake()
	{
		// The first instance to wake up claims the static slot, and each later copy destroys its
		// whole GameObject.
		if (instance)
		{
			Destroy(this.gameObject);
		}
		else
		{
			instance = this;
		}
	}

	void OnEnable()
	{
		if (!_player)
            return;
	}	

	void OnDisable()
	{
		if (!_player)
            return;
	}

	private void Move(Vector2 direction)
	{

	}
}
