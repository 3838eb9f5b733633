// Stand-ins for the game's own classes that the plugin reads and patches, which no registry
// serves: plain state and the few moves the plugin hooks. Instances are set in Awake; the patched
// methods are NoInlining so that a direct call always runs through the patch.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;

public class HUDManager : MonoBehaviour {
    public static HUDManager Instance { get; private set; } = null!;

    /// <summary>Seconds left of the running scan.</summary>
    public float playerPingingScan;
    private InputAction? pingScan;

    private void Awake() {
        Instance = this;
        pingScan = InputSystem.actions?.FindAction("PingScan", false);
        if (pingScan != null) pingScan.performed += PingScan_performed;
    }

    private void OnDestroy() {
        if (pingScan != null) pingScan.performed -= PingScan_performed;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PingScan_performed(InputAction.CallbackContext context) {
        if (context.performed) playerPingingScan = 0.3f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() {
        playerPingingScan -= Time.deltaTime;
    }

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1") {
        Console.WriteLine($"[HUD tip] {headerText}: {bodyText}");
    }
}

public class ManualCameraRenderer : MonoBehaviour {
    public Material? radarLineMaterial;
    public LineRenderer? lineFromRadarTargetToExit;
}

public class StartOfRound : MonoBehaviour {
    public static StartOfRound Instance { get; private set; } = null!;

    public PlayerControllerB? localPlayerController;
    /// <summary>True in orbit: until StartGame lands the ship, and again after ShipLeave.</summary>
    public bool inShipPhase = true;
    public ManualCameraRenderer? mapScreen;
    public int walkableSurfacesMask = ~0;

    private void Awake() {
        Instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGame() {
        inShipPhase = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLeave() {
        inShipPhase = true;
    }
}

public class GameNetworkManager : MonoBehaviour {
    public static GameNetworkManager Instance { get; private set; } = null!;

    public PlayerControllerB? localPlayerController;

    private void Awake() {
        Instance = this;
    }
}

public class RoundManager : MonoBehaviour {
    public static RoundManager Instance { get; private set; } = null!;

    private void Awake() {
        Instance = this;
    }

    /// <summary>Entrance 0 of the given side, else Vector3.zero.</summary>
    public static Vector3 FindMainEntrancePosition(bool getTeleportPosition = false, bool outside = false) {
        EntranceTeleport? main = FindObjectsOfType<EntranceTeleport>(false).FirstOrDefault(e => e.entranceId == 0 && e.isEntranceToBuilding == outside);
        if (main == null) return Vector3.zero;
        return getTeleportPosition && main.entrancePoint != null ? main.entrancePoint.position : main.transform.position;
    }
}

public class EntranceTeleport : MonoBehaviour {
    public int entranceId;
    /// <summary>True for an outside door, which takes the player into the building.</summary>
    public bool isEntranceToBuilding;
    public Transform? entrancePoint;
}
