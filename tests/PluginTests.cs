/*
 * xUnit tests that load the plugin through the example's Host on the stubbed engine and check what
 * the player sees. They assert on the trail LineRenderer's colour, width and points, the entrance
 * beacon, the guide spheres, and console lines, which the constructor captures in a StringWriter.
 * All tests share static state: the live-object list, InputSystem.actions, NavMesh.surfaceHeight,
 * Console.Out and the single settings file. That is why the assembly turns off parallel runs. Each
 * test writes its settings through Start or Landed, then moves time forward with Host.Wait and
 * Host.Click at 60 frames a second.
 */
using System;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using GuidedCompany.Example;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GuidedCompany.Tests;

/// <summary>
/// Each test is a fresh start of the game: new input actions, no navmesh, a settings file of its
/// own, and the plugin loaded by the example's host; at the end every object is destroyed, the
/// plugin with its patches among them.
/// </summary>
public class PluginTests : IDisposable {
    /// <summary>
    /// Relative to the working directory, like the path that BaseUnityPlugin builds from the
    /// plugin's GUID.
    /// </summary>
    private const string ConfigPath = "BepInEx/config/com.veltabex.guidedcompany.cfg";
    private readonly StringWriter log = new StringWriter();
    /// <summary>
    /// Kept so that Dispose can hand the console back after the test's output went to log.
    /// </summary>
    private readonly TextWriter console = Console.Out;
    private Host host = null!;

    public PluginTests() {
        // A new asset undoes any PingScan rebinding an earlier test made; Mouse.current stays
        // shared between tests.
        InputSystem.actions = new InputActionAsset();
        NavMesh.surfaceHeight = null;
        // One frame with nothing pressed clears button state left in shared controls and moves
        // Time.time on by a second. It runs before the console is redirected and before any plugin
        // exists.
        Engine.Step(1f);
        Console.SetOut(log);
    }

    public void Dispose() {
        // Inactive objects are included, so hidden beacons and spheres are destroyed too;
        // destroying each GameObject sends OnDestroy to its components.
        foreach (GameObject gameObject in Object.FindObjectsOfType<GameObject>(true)) Object.Destroy(gameObject);
        Console.SetOut(console);
    }

    private void Start(string config = "") {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        // The file is written before the Host is built because the plugin's ConfigFile reads it in
        // the base constructor; an empty file leaves every setting at its default.
        File.WriteAllText(ConfigPath, config);
        host = new Host();
    }

    /// <summary>Main entrance 0 far off, entrance 1 nearer, the player at the origin, landed.</summary>
    private void Landed(string config = "") {
        Start(config);
        // From the origin, main entrance 0 is about 126.5 m away (√(120²+40²)) and entrance 1
        // about 31.6 m (√(30²+10²)).
        Host.AddEntrance(0, new Vector3(120f, 0f, 40f));
        Host.AddEntrance(1, new Vector3(-30f, 0f, 10f));
        host.Run("land");
    }

    /// <summary>
    /// Each started pulse is counted by its "TriggerPulse: SUCCESS" log line.
    /// </summary>
    private int Pulses => log.ToString().Split('\n').Count(line => line.Contains("TriggerPulse: SUCCESS"));

    [Fact]
    public void LoadWritesTheSettingsAndPatchesUntilThePluginIsDestroyed() {
        Landed();
        string config = File.ReadAllText(ConfigPath);
        foreach (string key in new[] { "TrailColorHex", "PulseDuration", "PulseSpeed", "TrailWidth", "HeightOffset", "TargetMode" }) {
            Assert.Contains(key + " = ", config);
        }
        host.hud.PingScan_performed(new InputAction.CallbackContext(true));
        Assert.True(host.Line.enabled);

        // Three seconds let the first trail end. After the plugin is destroyed, a scan signalled
        // through playerPingingScan must leave the trail off and add no pulse.
        Host.Wait(3f);
        Object.Destroy(host.plugin.gameObject);
        host.hud.playerPingingScan = 0.3f;
        Host.Wait(0.5f);
        Assert.False(host.Line.enabled);
        Assert.Equal(1, Pulses);
    }

    [Fact]
    public void SettingsWrittenBeforeTheStartAreUsed() {
        // With PulseDuration 4, the trail is still on after the two click frames plus 3 s, and off
        // one second later.
        Landed("[Visual]\nTrailColorHex = #00FF00\nTrailWidth = 0.5\nPulseDuration = 4\n");
        host.Run("scan");
        Assert.Equal(new Color(0f, 1f, 0f, 1f), host.Line.startColor);
        Assert.Equal(0.5f, host.Line.startWidth);
        Host.Wait(3f);
        Assert.True(host.Line.enabled);
        Host.Wait(1f);
        Assert.False(host.Line.enabled);
    }

    [Fact]
    public void ScanOutsideDrawsTheTrailToTheMainEntrance() {
        Landed();
        host.Run("scan");
        // The trail runs 0.45 above the ground's top face at y = 0, from the player to main
        // entrance 0, and the beacon stands 1.5 above that entrance.
        Assert.Equal(new Vector3(0f, 0.45f, 0f), host.Points[0]);
        Assert.Equal(new Vector3(120f, 0.45f, 40f), host.Points[^1]);
        Assert.True(host.Beacon.activeSelf);
        Assert.Equal(new Vector3(120f, 1.5f, 40f), host.Beacon.transform.position);
        Assert.NotEmpty(host.GuideSpheres);
        Assert.Contains("[HUD tip] GuidedCompany: Facility path mapped!", log.ToString());
    }

    /// <summary>PingScan is rebound to a key, and the hooks not under test are switched off.</summary>
    [Theory]
    [InlineData("mouse poll", "via Mouse.current.rightButton")]
    [InlineData("action poll", "via InputSystem PingScan.WasPressedThisFrame")]
    [InlineData("action callback", "via global PingScan action callback")]
    [InlineData("HUDManager.PingScan_performed", "PingScan_performed (Prefix)")]
    [InlineData("HUDManager.Update", "HUDManager.Update detected")]
    [InlineData("PlayerControllerB.Update", "")]
    public void EveryScanInputReachesTheTrailOncePerScan(string input, string logged) {
        Landed();
        ButtonControl key = new ButtonControl();
        // PingScan moves to a new key, so a mouse click reaches only the mouse poll and a key
        // click reaches only the action routes.
        InputSystem.actions!.FindAction("PingScan")!.binding = key;
        // The player's patched Update runs only in its own case. The HUD is destroyed for the
        // action and player cases, which drops both its callback subscription and its Update.
        host.player.enabled = input == "PlayerControllerB.Update";
        if (input.StartsWith("action") || input == "PlayerControllerB.Update") Object.Destroy(host.hud.gameObject);
        switch (input) {
            case "mouse poll": Host.Click(Mouse.current.rightButton); break;
            case "action poll": Host.Click(key); break;
            // One frame runs with the plugin enabled before it is switched off, so the plugin's
            // own Update cannot poll the key click.
            case "action callback": Engine.Step(0.1f); host.plugin.enabled = false; Host.Click(key); break;
            case "HUDManager.PingScan_performed": host.hud.PingScan_performed(new InputAction.CallbackContext(true)); break;
            case "HUDManager.Update": host.hud.playerPingingScan = 0.3f; break;
            // With the plugin off and the HUD gone, only the patched player Update can see the
            // key. The expected log text here is empty, which any log contains.
            default: host.plugin.enabled = false; Host.Click(key); break;
        }
        Host.Wait(0.5f);
        // Several hooks may see one press, yet each route must give exactly one pulse.
        Assert.Equal(1, Pulses);
        Assert.Contains(logged, log.ToString());
    }

    [Theory]
    [InlineData("NearestEntrance", -30f)]
    [InlineData("Nearest", 120f)]
    public void TargetModeChoosesTheEntrance(string mode, float x) {
        Landed($"[Behavior]\nTargetMode = {mode}\n");
        host.Run("scan");
        Assert.Equal(x, host.Beacon.transform.position.x);
    }

    [Fact]
    public void TheTrailStaysOpaqueForASecondThenFadesAndItsStartFollowsThePlayer() {
        Landed();
        host.Run("scan");
        // After 54 frames, following the two click frames, the trail is still fully opaque.
        Host.Wait(0.9f);
        Assert.Equal(1f, host.Line.startColor.a);
        host.Run("player=3,0,4");
        // After 51 more frames, about 1.78 s after the scan, alpha is at half within 0.02, and the
        // first point has followed the player to the new position.
        Host.Wait(0.85f);
        Assert.Equal(0.5f, host.Line.startColor.a, 0.02f);
        Assert.Equal(new Vector3(3f, 0.45f, 4f), host.Points[0]);
        Host.Wait(0.8f);
        Assert.Equal("trail off", host.Describe());
    }

    [Fact]
    public void GoingInsideEndsGuidanceUntilTheNextLanding() {
        Landed();
        host.Run("scan");
        // Going inside switches the trail off, and a later scan outside starts none; only leaving
        // and landing again lets a scan draw it.
        host.Run("inside");
        Host.Wait(0.5f);
        Assert.False(host.Line.enabled);
        host.Run("outside");
        host.Run("scan");
        Assert.False(host.Line.enabled);

        Host.Wait(0.5f);
        host.Run("leave");
        host.Run("scan");
        Assert.False(host.Line.enabled);
        Assert.Contains("Ship is in orbit", log.ToString());
        Host.Wait(0.5f);
        host.Run("land");
        host.Run("scan");
        Assert.True(host.Line.enabled);
    }

    [Fact]
    public void TheNextMoonsEntrancesAreFoundAfterLeaving() {
        Landed();
        host.Run("scan");
        host.Run("leave");
        // Removing the old doors and adding one at (0, 0, 60) stands for a new moon; a beacon
        // there shows the entrances are looked up again after landing.
        foreach (EntranceTeleport entrance in Object.FindObjectsOfType<EntranceTeleport>(true)) Object.Destroy(entrance.gameObject);
        Host.AddEntrance(0, new Vector3(0f, 0f, 60f));
        host.Run("land");
        Host.Wait(0.5f);
        host.Run("scan");
        Assert.Equal(new Vector3(0f, 1.5f, 60f), host.Beacon.transform.position);
    }

    [Fact]
    public void HooksFiringForOneScanGiveOnePulse() {
        Landed();
        host.Run("scan");
        // One scan reaches both the patched handler and the mouse poll, yet only one pulse starts.
        Assert.Contains("PingScan_performed (Prefix)", log.ToString());
        Assert.Contains("via Mouse.current.rightButton", log.ToString());
        Assert.Equal(1, Pulses);
    }

    [Fact]
    public void ADeadPlayerGetsNoTrail() {
        Landed();
        host.Run("die");
        host.Run("scan");
        Assert.False(host.Line.enabled);
        Assert.Contains("Player is dead", log.ToString());
    }

    [Fact]
    public void WithNoEntranceTheScanWarnsAndTheNextScanLooksAgain() {
        Start();
        host.Run("land");
        host.Run("scan");
        Assert.False(host.Line.enabled);
        // With no entrance there is no trail, only this warning; the entrance added later is found
        // by the next scan.
        Assert.Contains("[Warning:GuidedCompany] EntranceManager: Could not find any outside facility entrance.", log.ToString());
        Host.AddEntrance(0, new Vector3(0f, 0f, 60f));
        Host.Wait(0.5f);
        host.Run("scan");
        Assert.True(host.Line.enabled);
    }

    [Fact]
    public void WithoutAMainEntranceTheNearestIsChosen() {
        Start();
        // With no entrance 0, entrance 2 at 20 m is chosen over entrance 1 at 50 m.
        Host.AddEntrance(1, new Vector3(50f, 0f, 0f));
        Host.AddEntrance(2, new Vector3(-20f, 0f, 0f));
        host.Run("land");
        host.Run("scan");
        Assert.Equal(-20f, host.Beacon.transform.position.x);
    }

    [Fact]
    public void OnANavMeshThePathRunsThroughItsCorners() {
        Landed();
        host.Run("navmesh");
        // The player stands 0.2 above the navmesh, so the first point is at 0.2 + 0.45 = 0.65. The
        // path corners follow at 0.45, and the last point repeats the entrance.
        host.Run("player=0,0.2,0");
        host.Run("scan");
        Assert.Equal(new[] { new Vector3(0f, 0.65f, 0f), new Vector3(0f, 0.45f, 0f), new Vector3(120f, 0.45f, 40f), new Vector3(120f, 0.45f, 40f) }, host.Points);
    }

    [Fact]
    public void WithoutANavMeshThePathFollowsTheGround() {
        Landed();
        GameObject rock = new GameObject("Rock");
        rock.transform.position = new Vector3(60f, 1f, 20f);
        // The rock's box is centred at y = 1 and is 2 high, so its top is at 2, over x 55 to 65
        // and z 15 to 25.
        rock.AddComponent<BoxCollider>().size = new Vector3(10f, 2f, 10f);
        host.Run("scan");
        // 25 points split the 120 × 40 line into 24 steps of 5 on x and 1.67 on z. Point 12 is at
        // (60, 20), on the rock at 2 + 0.45. Point 10 is at x = 50, outside the rock, on the
        // ground.
        Assert.Equal(25, host.Line.positionCount);
        Assert.Equal(new Vector3(60f, 2.45f, 20f), host.Points[12]);
        Assert.Equal(0.45f, host.Points[10].y);
    }

    [Fact]
    public void GuideSpheresStandEvery7Point5MetresAndAreReusedAndHidden() {
        Landed();
        host.Run("scan");
        // The first sphere sits on point 2 of the 126.5 m trail.
        Assert.Equal(11, host.GuideSpheres.Length);
        Assert.Equal(host.Points[2], host.GuideSpheres[0].transform.position);

        Host.Wait(0.5f);
        // From (96, 0, 32) the trail to the main entrance is about 25.3 m long, with spheres on
        // points 8 and 16. The other nine of the eleven spheres are hidden rather than destroyed.
        host.Run("player=96,0,32");
        host.Run("scan");
        Assert.Equal(new[] { host.Points[8], host.Points[16] }, host.GuideSpheres.Select(sphere => sphere.transform.position));
        Assert.Equal(11, Object.FindObjectsOfType<GameObject>(true).Count(o => o.name == "Sphere"));
        Host.Wait(3f);
        Assert.Empty(host.GuideSpheres);
    }

    [Fact]
    public void APulseDurationOfOneShowsFullOpacityThenNothing() {
        Landed("[Visual]\nPulseDuration = 1\n");
        host.Run("scan");
        // With PulseDuration 1, the trail is fully opaque at 0.9 s and off by 1.1 s.
        Host.Wait(0.9f);
        Assert.Equal(1f, host.Line.startColor.a);
        Host.Wait(0.2f);
        Assert.False(host.Line.enabled);
    }

    [Fact]
    public void AnUnparsableTrailColourFallsBackToOrange() {
        // "orange" has no '#', so the stub's TryParseHtmlString fails and the trail takes the
        // fallback colour (1, 0.42, 0, 1).
        Landed("[Visual]\nTrailColorHex = orange\n");
        host.Run("scan");
        Assert.Equal(new Color(1f, 0.42f, 0f, 1f), host.Line.startColor);
    }

    [Fact]
    public void PlayerUpdateIgnoresAPlayerWhoIsNotTheLocalOne() {
        Landed();
        // Only the second player's patched Update is left to see the click. That player is neither
        // manager's local player, so no pulse starts.
        host.plugin.enabled = false;
        host.player.enabled = false;
        Object.Destroy(host.hud.gameObject);
        new GameObject("Other player").AddComponent<PlayerControllerB>();
        host.Run("scan");
        Assert.Equal(0, Pulses);
    }
}
