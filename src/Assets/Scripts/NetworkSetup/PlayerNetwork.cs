/*
 * Controls one networked player object. Every peer logs changes to a shared number that only the
 * owner may write. Only the owner keeps its PlayerInput and moves the object each frame. Movement
 * follows the last direction the input system delivered.
 */
using UnityEngine;
using Unity.Netcode;
using UnityEngine.InputSystem;

public class PlayerNetwork : NetworkBehaviour
{

    private NetworkVariable<int> randomNumber = new NetworkVariable<int>(1, 
        NetworkVariableReadPermission.Everyone, 
        NetworkVariableWritePermission.Owner);

    [SerializeField] private float moveSpeed = 3.0f;
    private Vector3 _moveDir = Vector3.zero;

    public override void OnNetworkSpawn()
    {
        // Runs on every peer whenever the owner writes a new value.
        randomNumber.OnValueChanged += (int previousValue, int newValue) => {
            Debug.Log(OwnerClientId + "; randomNumber:" + randomNumber.Value); 
        };

        // Removing PlayerInput on non-owners keeps one peer's local input from driving every
        // player copy.
        if (!IsOwner) Destroy(gameObject.GetComponent<PlayerInput>());

    }

    void Update()
    {

        if (!IsOwner) return;

        if (Input.GetKeyDown(KeyCode.T))
        {
            randomNumber.Value = Random.Range(0, 100);
        }
        
        // With input (1, 0), speed 3 and a 60 fps frame, the object moves 0.05 units along x.
        transform.position += _moveDir * moveSpeed * Time.deltaTime;

    }

    public void OnMove(InputAction.CallbackContext callback)
    {
        var input = callback.ReadValue<Vector2>(); // for things like wasd input, etc.
        // The Vector2 becomes a Vector3 with z = 0, so movement stays in the x/y plane.
        _moveDir = input;
    }

}
