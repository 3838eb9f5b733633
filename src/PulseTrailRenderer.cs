/*
 * Draws the guide trail. On a scan it builds a path from the local player to a facility entrance,
 * shows it as a glowing line with marker spheres and a beacon over the entrance, and then fades it
 * out. TriggerPulse runs the checks, asks EntranceManager for the target, fills waypoints through
 * BuildPath and stamps the start time. Update then fades by elapsed time and keeps the line's
 * first point on the player. HasEnteredFacilityThisRound latches once the player is inside and
 * blocks pulses until ResetRoundState clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using GameNetcodeStuff;

namespace GuidedCompany;

public class PulseTrailRenderer : MonoBehaviour {
    public static PulseTrailRenderer Instance { get; private set; } = null!;
    
    private LineRenderer lineRenderer = null!;
    private Material trailMaterial = null!;
    private GameObject entranceBeacon = null!;
    
    private float pulseStartTime = 0f;
    private bool isPulsing = false;
    /// <summary>
    /// Once true, TriggerPulse does nothing until ResetRoundState clears it.
    /// </summary>
    public bool HasEnteredFacilityThisRound { get; private set; } = false;
    
    /// <summary>
    /// World-space points of the current trail, rebuilt by BuildPath on each pulse. Update moves
    /// index 0 to follow the player.
    /// </summary>
    private readonly List<Vector3> waypoints = new List<Vector3>(128);
    private readonly List<GameObject> guideSpheres = new List<GameObject>();
    /// <summary>
    /// Rejects any TriggerPulse call within 0.35 s of the last one that got past the check, which
    /// collapses several input routes firing in the same frame.
    /// </summary>
    private float lastTriggerTime = -1f;
    
    private void Awake() {
        if (Instance != null && Instance != this) {
            Destroy(base.gameObject);
            return;
        }
        Instance = this;
        DontDestroyOnLoad(base.gameObject);
        SetupComponents();
    }
    
    private void SetupComponents() {
        gameObject.layer = LayerMask.NameToLayer("Default");
        
        lineRenderer = gameObject.GetComponent<LineRenderer>();
        if (lineRenderer == null) {
            lineRenderer = gameObject.AddComponent<LineRenderer>();
        }
        
        lineRenderer.useWorldSpace = true;
        lineRenderer.numCornerVertices = 4;
        lineRenderer.numCapVertices = 4;
        lineRenderer.alignment = LineAlignment.View;
        lineRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        lineRenderer.receiveShadows = false;
        
        // Width is read from config only here, so a later change to TrailWidth does not reach an
        // existing line.
        lineRenderer.startWidth = Configuration.TrailWidth.Value;
        lineRenderer.endWidth = Configuration.TrailWidth.Value;
        lineRenderer.enabled = false;
        
        EnsureMaterial();
        
        if (entranceBeacon == null) {
            entranceBeacon = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            entranceBeacon.name = "GuidedCompany_EntranceBeacon";
            Destroy(entranceBeacon.GetComponent<Collider>());
            // Removing the collider leaves the beacon purely visual. The material may still be
            // missing at this point, so TriggerPulse assigns it again.
            entranceBeacon.transform.localScale = Vector3.one * 1.8f;
            if (trailMaterial != null) {
                entranceBeacon.GetComponent<MeshRenderer>().material = trailMaterial;
            }
            entranceBeacon.SetActive(false);
            DontDestroyOnLoad(entranceBeacon);
        }
    }
    
    public void EnsureMaterial() {
        // Once any material exists, later calls return at once, so whichever source is available
        // on the first call is the one kept.
        if (trailMaterial != null) return;
        
        if (StartOfRound.Instance != null && StartOfRound.Instance.mapScreen != null) {
            var mapScreen = StartOfRound.Instance.mapScreen;
            
            if (mapScreen.radarLineMaterial != null) {
                // Copies the game's radar line material so the color changes below do not alter
                // the original asset.
                trailMaterial = new Material(mapScreen.radarLineMaterial);
                ConfigureMaterial(trailMaterial);
                lineRenderer.material = trailMaterial;
                Plugin.Log?.LogInfo("PulseTrailRenderer: Cloned radarLineMaterial from mapScreen.");
                return;
            }
            
            if (mapScreen.lineFromRadarTargetToExit != null && mapScreen.lineFromRadarTargetToExit.sharedMaterial != null) {
                trailMaterial = new Material(mapScreen.lineFromRadarTargetToExit.sharedMaterial);
                ConfigureMaterial(trailMaterial);
                lineRenderer.material = trailMaterial;
                Plugin.Log?.LogInfo("PulseTrailRenderer: Cloned lineFromRadarTargetToExit material.");
                return;
            }
        }
        
        // Tried in order until one is found. If none exists, trailMaterial stays null and the next
        // EnsureMaterial call tries every source again.
        Shader fallbackShader = Shader.Find("HDRP/Unlit") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Additive");
        if (fallbackShader != null) {
            trailMaterial = new Material(fallbackShader);
            ConfigureMaterial(trailMaterial);
            lineRenderer.material = trailMaterial;
            Plugin.Log?.LogInfo($"PulseTrailRenderer: Created material with shader '{fallbackShader.name}'.");
        }
    }
    
    private void ConfigureMaterial(Material mat) {
        if (mat == null) return;
        
        // Each color property is set only when the shader declares it; the emissive term is
        // brightened by a fixed multiplier.
        Color color = Configuration.TrailColor;
        mat.color = color;
        
        if (mat.HasProperty("_UnlitColor")) mat.SetColor("_UnlitColor", color);
        if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", color);
        if (mat.HasProperty("_Color")) mat.SetColor("_Color", color);
        if (mat.HasProperty("_EmissiveColor")) mat.SetColor("_EmissiveColor", color * 3.5f);
        
        // HDRP Transparency / Emission settings
        mat.SetFloat("_SurfaceType", 1f); // Transparent
        // Together with the keywords below, these select transparent additive blending with no
        // depth writes and no face culling.
        mat.SetFloat("_BlendMode", 1f); // Additive
        mat.SetFloat("_ZWrite", 0f);
        mat.SetFloat("_CullMode", 0f);
        mat.SetFloat("_SrcBlend", 5f); // SrcAlpha
        mat.SetFloat("_DstBlend", 1f); // One
        mat.SetFloat("_AlphaSrcBlend", 5f); // SrcAlpha
        mat.SetFloat("_AlphaDstBlend", 1f); // One
        
        mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        mat.EnableKeyword("_BLENDMODE_ADD");
        // 3100 sorts after Unity's standard Transparent queue value of 3000.
        mat.renderQueue = 3100;
    }
    
    public void TriggerPulse() {
        if (Time.time - lastTriggerTime < 0.35f) return;
        lastTriggerTime = Time.time;
        
        Plugin.Log?.LogInfo("PulseTrailRenderer.TriggerPulse: Processing scan request...");
        
        var player = StartOfRound.Instance?.localPlayerController ?? GameNetworkManager.Instance?.localPlayerController;
        if (player == null) {
            Plugin.Log?.LogWarning("TriggerPulse: localPlayer is null.");
            return;
        }
        
        if (player.isPlayerDead) {
            Plugin.Log?.LogInfo("TriggerPulse: Player is dead. Ignoring.");
            return;
        }
        
        // If player has already entered facility this round, latch complete
        if (player.isInsideFactory) {
            // Being inside sets the latch at once, even if Update has not yet seen the change, and
            // hides any trail still showing.
            Plugin.Log?.LogInfo("TriggerPulse: Player is inside facility complex. Marking guidance complete.");
            HasEnteredFacilityThisRound = true;
            StopPulse();
            return;
        }
        
        // Checked after the inside test, so a player who walked back out gets no new trail this
        // round.
        if (HasEnteredFacilityThisRound) {
            Plugin.Log?.LogInfo("TriggerPulse: Guidance was already consumed for this round (player entered previously).");
            return;
        }
        
        if (StartOfRound.Instance != null && StartOfRound.Instance.inShipPhase) {
            Plugin.Log?.LogInfo("TriggerPulse: Ship is in orbit. Ignoring.");
            return;
        }
        
        EnsureMaterial();
        
        Vector3 playerPos = player.transform.position;
        
        Vector3 targetWorldPos;
        Vector3 targetNavPos;
        if (!EntranceManager.GetTargetEntrance(playerPos, out targetWorldPos, out targetNavPos) || targetWorldPos == Vector3.zero) {
            Plugin.Log?.LogWarning("TriggerPulse: Could not locate facility entrance on this moon.");
            return;
        }
        
        Plugin.Log?.LogInfo($"TriggerPulse: Found entrance at {targetWorldPos}. Calculating NavMesh path...");
        
        // Build path to entrance
        BuildPath(playerPos, targetWorldPos, targetNavPos);
        if (waypoints.Count < 2) {
            Plugin.Log?.LogWarning("TriggerPulse: Failed to construct path waypoints.");
            return;
        }
        
        // Apply waypoints
        lineRenderer.positionCount = waypoints.Count;
        lineRenderer.SetPositions(waypoints.ToArray());
        lineRenderer.enabled = true;
        
        // Setup Beacon on entrance
        if (entranceBeacon != null) {
            // The beacon floats 1.5 m above the entrance, higher than the 0.45 m trail end.
            entranceBeacon.transform.position = targetWorldPos + Vector3.up * 1.5f;
            if (trailMaterial != null) {
                entranceBeacon.GetComponent<MeshRenderer>().material = trailMaterial;
            }
            entranceBeacon.SetActive(true);
        }
        
        UpdateGuideSpheres();
        // Restores full opacity after a previous pulse faded the material toward zero.
        SetAlpha(1f);
        
        pulseStartTime = Time.time;
        isPulsing = true;
        
        Plugin.Log?.LogInfo($"TriggerPulse: SUCCESS! Displaying pulse trail ({waypoints.Count} waypoints) to entrance at {targetWorldPos}!");
        
        if (HUDManager.Instance != null) {
            HUDManager.Instance.DisplayTip("GuidedCompany", "Facility path mapped!", false, false, "LC_GuidedCompany");
        }
    }
    
    /// <summary>
    /// Fills waypoints with a NavMesh route or, when no path is computed, with a straight line bent
    /// to the terrain, every point raised 0.45 m. Both branches add the exact player and entrance
    /// positions as the first and last points.
    /// </summary>
    private void BuildPath(Vector3 playerPos, Vector3 targetWorldPos, Vector3 targetNavPos) {
        waypoints.Clear();
        
        // Elevated above terrain (0.45m) to clear cameras and terrain details
        float elevation = 0.45f;
        
        // Start point: Player's feet
        NavMeshHit startHit;
        // A 50 m search radius snaps the player onto the NavMesh; if nothing is in range, the raw
        // position is passed on.
        Vector3 startSampled = NavMesh.SamplePosition(playerPos, out startHit, 50f, NavMesh.AllAreas) ? startHit.position : playerPos;
        
        // End point: Entrance point
        Vector3 endSampled = targetNavPos;
        if (endSampled == Vector3.zero) {
            NavMeshHit endHit;
            if (NavMesh.SamplePosition(targetWorldPos, out endHit, 50f, NavMesh.AllAreas)) {
                endSampled = endHit.position;
            } else {
                endSampled = targetWorldPos;
            }
        }
        
        NavMeshPath navMeshPath = new NavMeshPath();
        // CalculatePath also returns true for a partial path that stops short of the goal. The
        // status is logged, and the final added point still reaches the entrance.
        if (NavMesh.CalculatePath(startSampled, endSampled, NavMesh.AllAreas, navMeshPath) && navMeshPath.corners != null && navMeshPath.corners.Length > 0) {
            // Added NavMesh path
            waypoints.Add(playerPos + Vector3.up * elevation);
            for (int i = 0; i < navMeshPath.corners.Length; i++) {
                waypoints.Add(navMeshPath.corners[i] + Vector3.up * elevation);
            }
            waypoints.Add(targetWorldPos + Vector3.up * elevation);
            Plugin.Log?.LogInfo($"BuildPath: NavMesh generated path with {navMeshPath.corners.Length} corners (status={navMeshPath.status}).");
            return;
        }
        
        // High-performance raycast/interpolated path fallback
        Plugin.Log?.LogInfo("BuildPath: NavMesh unavailable; generating terrain-conforming raycast fallback path.");
        
        waypoints.Add(playerPos + Vector3.up * elevation);
        int segments = 24;
        int terrainMask = StartOfRound.Instance != null ? StartOfRound.Instance.walkableSurfacesMask : ~0;
        
        for (int i = 1; i < segments; i++) {
            float t = (float)i / segments;
            Vector3 lerpPos = Vector3.Lerp(playerPos, targetWorldPos, t);
            
            // Conform to terrain height
            RaycastHit rayHit;
            // The ray starts 50 m above the line and travels 100 m down, so it finds ground within
            // 50 m above or below. A miss keeps the interpolated height. Example: i = 12 gives t =
            // 0.5, the midpoint.
            if (Physics.Raycast(lerpPos + Vector3.up * 50f, Vector3.down, out rayHit, 100f, terrainMask)) {
                lerpPos.y = rayHit.point.y;
            }
            
            waypoints.Add(lerpPos + Vector3.up * elevation);
        }
        
        waypoints.Add(targetWorldPos + Vector3.up * elevation);
    }
    
    /// <summary>
    /// Places marker spheres along the trail from a reused pool and hides the rest. The first and
    /// last waypoints are skipped. The distance counter resets to zero instead of carrying over:
    /// with 5 m segments, spheres land at waypoint 2 (10 m), then at waypoint 4.
    /// </summary>
    private void UpdateGuideSpheres() {
        int activeCount = 0;
        float spacing = 7.5f;
        float distAccum = 0f;
        
        for (int i = 1; i < waypoints.Count - 1; i++) {
            distAccum += Vector3.Distance(waypoints[i - 1], waypoints[i]);
            if (distAccum >= spacing) {
                distAccum = 0f;
                
                GameObject sphere;
                if (activeCount < guideSpheres.Count) {
                    sphere = guideSpheres[activeCount];
                } else {
                    sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    Destroy(sphere.GetComponent<Collider>());
                    sphere.transform.localScale = Vector3.one * 0.45f;
                    if (trailMaterial != null) {
                        sphere.GetComponent<MeshRenderer>().material = trailMaterial;
                    }
                    guideSpheres.Add(sphere);
                    DontDestroyOnLoad(sphere);
                }
                
                sphere.transform.position = waypoints[i];
                sphere.SetActive(true);
                activeCount++;
            }
        }
        
        for (int j = activeCount; j < guideSpheres.Count; j++) {
            guideSpheres[j].SetActive(false);
        }
    }
    
    /// <summary>
    /// Writes the configured color with the given alpha to the line's vertex colors and to the
    /// trail material. The emissive value is also multiplied by alpha, so the glow fades with the
    /// color.
    /// </summary>
    private void SetAlpha(float alpha) {
        Color color = Configuration.TrailColor;
        color.a = alpha;
        
        if (lineRenderer != null) {
            lineRenderer.startColor = color;
            lineRenderer.endColor = color;
        }
        
        if (trailMaterial != null) {
            if (trailMaterial.HasProperty("_UnlitColor")) trailMaterial.SetColor("_UnlitColor", color);
            if (trailMaterial.HasProperty("_BaseColor")) trailMaterial.SetColor("_BaseColor", color);
            if (trailMaterial.HasProperty("_Color")) trailMaterial.SetColor("_Color", color);
            if (trailMaterial.HasProperty("_EmissiveColor")) trailMaterial.SetColor("_EmissiveColor", color * 3.5f * alpha);
        }
    }
    
    /// <summary>
    /// Hides the line, the beacon and the spheres and clears isPulsing. It leaves the waypoints and
    /// the latch untouched, so repeated calls give the same result.
    /// </summary>
    public void StopPulse() {
        isPulsing = false;
        if (lineRenderer != null) {
            lineRenderer.enabled = false;
            lineRenderer.positionCount = 0;
        }
        if (entranceBeacon != null) {
            entranceBeacon.SetActive(false);
        }
        for (int i = 0; i < guideSpheres.Count; i++) {
            if (guideSpheres[i] != null) guideSpheres[i].SetActive(false);
        }
    }
    
    public void ResetRoundState() {
        HasEnteredFacilityThisRound = false;
        StopPulse();
        Plugin.Log?.LogInfo("PulseTrailRenderer: State reset for new landing/round.");
    }
    
    private void Update() {
        var player = StartOfRound.Instance?.localPlayerController ?? GameNetworkManager.Instance?.localPlayerController;
        
        if (StartOfRound.Instance != null && StartOfRound.Instance.inShipPhase) {
            if (HasEnteredFacilityThisRound) {
                ResetRoundState(); // Reset latch for next day when in orbit
            }
            if (isPulsing) StopPulse();
            return;
        }
        
        // Auto-detect if player enters facility
        if (player != null && player.isInsideFactory && !HasEnteredFacilityThisRound) {
            // Entering sets the latch even without a scan, so no trail reappears until the latch
            // is reset.
            HasEnteredFacilityThisRound = true;
            StopPulse();
            Plugin.Log?.LogInfo("PulseTrailRenderer: Player entered complex. Guidance completed for this expedition.");
            return;
        }
        
        if (!isPulsing) return;
        if (player == null || player.isPlayerDead || player.isInsideFactory || HasEnteredFacilityThisRound) {
            StopPulse();
            return;
        }
        
        float duration = Configuration.PulseDuration.Value;
        float elapsed = Time.time - pulseStartTime;
        
        if (elapsed >= duration) {
            StopPulse();
        } else {
            float alpha;
            // The trail is fully opaque for one second, then fades linearly to zero at duration.
            // With the default 2.5 s, elapsed 1.75 s gives 1 - 0.75 / 1.5 = 0.5. The division runs
            // only when duration exceeds 1, so it never divides by zero.
            if (elapsed < 1.0f) {
                alpha = 1.0f;
            } else {
                alpha = Mathf.Clamp01(1.0f - (elapsed - 1.0f) / (duration - 1.0f));
            }
            
            // Anchor first waypoint to live player position to stay aligned during walking
            if (lineRenderer.positionCount > 0 && waypoints.Count > 0) {
                // Only index 0 moves; the rest of the line stays where the scan computed it, with
                // the same 0.45 m lift as BuildPath.
                lineRenderer.SetPosition(0, player.transform.position + Vector3.up * 0.45f);
            }
            
            SetAlpha(alpha);
        }
    }
}
