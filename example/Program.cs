// The start: does the mod loader's and the game's part for the plugin on the stand-ins of stubs/,
// and runs the steps given on the command line, printing what the player would see after each.
using System;
using System.Globalization;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

namespace GuidedCompany.Example;

/// <summary>
/// Builds the scene in a fixed order and drives it one named step at a time. Main and the tests
/// both use it, and read the results back through Line, Beacon, GuideSpheres and Points.
/// </summary>
public class Host {
    /// <summary>
    /// Shown to the user only when Main meets a step that Run rejects.
    /// </summary>
    public const string Steps = "player=x,y,z | entrance=id:x,y,z | navmesh | land | leave | scan | wait=seconds | inside | outside | die";

    public readonly Plugin plugin;
    public readonly PlayerControllerB player;
    public readonly HUDManager hud;
    public readonly StartOfRound startOfRound;

    /// <summary>Loads the plugin as the loader does, then builds the game's scene over flat ground
    /// at height 0, with the ship in orbit.</summary>
    public Host() {
        // AddComponent runs the plugin's Awake at once, so the plugin loads before the player,
        // HUD, RoundManager and StartOfRound objects below exist.
        plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        GameObject ground = new GameObject("Ground");
        // The box is centred at y = -0.5 and is 1 high, so its top face lies at y = 0, and
        // downward raycasts within 50000 units of the origin on x and z land at height 0.
        ground.transform.position = new Vector3(0f, -0.5f, 0f);
        ground.AddComponent<BoxCollider>().size = new Vector3(100000f, 1f, 100000f);
        player = new GameObject("Player").AddComponent<PlayerControllerB>();
        // The local player is set after AddComponent returns, so it is still unset while the
        // manager's Awake runs.
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().localPlayerController = player;
        hud = new GameObject("HUDManager").AddComponent<HUDManager>();
        new GameObject("RoundManager").AddComponent<RoundManager>();
        startOfRound = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        startOfRound.localPlayerController = player;
    }

    public LineRenderer Line => PulseTrailRenderer.Instance.gameObject.GetComponent<LineRenderer>();
    /// <summary>
    /// Searches inactive objects too, since a hidden beacon still exists; First throws if no object
    /// has this name.
    /// </summary>
    public GameObject Beacon => UnityEngine.Object.FindObjectsOfType<GameObject>(true).First(o => o.name == "GuidedCompany_EntranceBeacon");
    /// <summary>
    /// Only active objects count, so spheres that have been hidden drop out; CreatePrimitive names
    /// every sphere "Sphere".
    /// </summary>
    public GameObject[] GuideSpheres => UnityEngine.Object.FindObjectsOfType<GameObject>(false).Where(o => o.name == "Sphere").ToArray();
    public Vector3[] Points => Enumerable.Range(0, Line.positionCount).Select(Line.GetPosition).ToArray();

    /// <summary>Runs one step; false for a step it does not know.</summary>
    public bool Run(string step) {
        // Splits at the first '=' only; a step without one gets an empty value.
        string[] parts = step.Split('=', 2);
        string value = parts.Length > 1 ? parts[1] : "";
        switch (parts[0]) {
            case "player": player.transform.position = ParseVector(value); break;
            // The value reads "id:x,y,z", e.g. "entrance=0:120,0,40"; a value without ':' or with
            // a bad number throws instead of returning false.
            case "entrance": AddEntrance(int.Parse(value.Split(':')[0]), ParseVector(value.Split(':')[1])); break;
            // Lays the flat navmesh at the same height as the ground's top face.
            case "navmesh": NavMesh.surfaceHeight = 0f; break;
            case "land": startOfRound.StartGame(); break;
            case "leave": startOfRound.ShipLeave(); break;
            case "scan": Click(Mouse.current.rightButton); break;
            case "wait": Wait(float.Parse(value, CultureInfo.InvariantCulture)); break;
            case "inside": player.isInsideFactory = true; break;
            case "outside": player.isInsideFactory = false; break;
            case "die": player.isPlayerDead = true; break;
            default: return false;
        }
        return true;
    }

    public static void Click(ButtonControl button) {
        // The first frame sees the button go down, so wasPressedThisFrame is true for exactly that
        // frame. The second frame sees it up again, so a later Click counts as a new press.
        button.Press();
        Engine.Step(1f / 60f);
        button.Release();
        Engine.Step(1f / 60f);
    }

    public static void Wait(float seconds) {
        // Rounds to whole 60 Hz frames: 0.5 s is 30 frames and 0.85 s is 51.
        for (int frame = 0; frame < Math.Round(seconds * 60f); frame++) Engine.Step(1f / 60f);
    }

    public static void AddEntrance(int id, Vector3 position) {
        EntranceTeleport entrance = new GameObject("EntranceTeleport").AddComponent<EntranceTeleport>();
        entrance.transform.position = position;
        entrance.entranceId = id;
        entrance.isEntranceToBuilding = true;
        // The door is its own entrance point, so the teleport position and the door position are
        // the same.
        entrance.entrancePoint = entrance.transform;
    }

    public string Describe() {
        if (!Line.enabled) return "trail off";
        return $"trail on: alpha {Line.startColor.a:F2}, {Line.positionCount} points, beacon at {Beacon.transform.position}, {GuideSpheres.Length} guide spheres";
    }

    private static Vector3 ParseVector(string text) {
        // Numbers are read in the invariant culture; extra numbers are ignored, and fewer than
        // three throw.
        float[] xyz = text.Split(',').Select(n => float.Parse(n, CultureInfo.InvariantCulture)).ToArray();
        return new Vector3(xyz[0], xyz[1], xyz[2]);
    }
}

public static class Program {
    public static int Main(string[] args) {
        Host host = new Host();
        foreach (string step in args) {
            // Stops at the first unknown step with exit code 1; the earlier steps have already run
            // and printed.
            if (!host.Run(step)) {
                Console.WriteLine($"Unknown step '{step}'. Steps: {Host.Steps}");
                return 1;
            }
            Console.WriteLine($"{step}: {host.Describe()}");
            // Points are listed only after a scan that left the trail on.
            if (step == "scan" && host.Line.enabled) {
                foreach (Vector3 point in host.Points) Console.WriteLine("  " + point);
            }
        }
        return 0;
    }
}
