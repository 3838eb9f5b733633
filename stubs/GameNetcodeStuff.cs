// Stand-in for the game's player controller (GameNetcodeStuff), which no registry serves: the
// state the plugin reads, the player's scan action, and the Update that the plugin patches.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GameNetcodeStuff;

public class PlayerControllerB : MonoBehaviour {
    public bool isPlayerDead;
    public bool isInsideFactory;
    public PlayerActions playerActions = new PlayerActions();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }
}

public class PlayerActions {
    public MovementActions Movement => default;

    public struct MovementActions {
        public InputAction PingScan => InputSystem.actions!.FindAction("PingScan", true)!;
    }
}
