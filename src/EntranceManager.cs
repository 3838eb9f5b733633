/*
 * Finds the facility entrances on the current moon, caches each with a nearby NavMesh point, and
 * picks the one the guide trail should lead to. The cache is filled lazily: GetTargetEntrance
 * calls RefreshEntrances whenever the cache is empty or marked invalid. ClearCache, called at
 * round boundaries, forces the next lookup to rescan the scene. Selection follows the TargetMode
 * setting and falls back to the nearest entrance when the main one is not cached.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using GameNetcodeStuff;

namespace GuidedCompany;

public static class EntranceManager {
    /// <summary>
    /// One cached entrance. navMeshPosition equals worldPosition when no NavMesh point lay within
    /// the sample radius, and hasNavMesh records which case applied.
    /// </summary>
    public struct EntranceInfo {
        public int entranceId;
        public Vector3 worldPosition;
        public Vector3 navMeshPosition;
        public bool hasNavMesh;
        public bool isMainEntrance;
    }
    
    private static readonly List<EntranceInfo> cachedOutsideEntrances = new List<EntranceInfo>();
    /// <summary>
    /// True only after a refresh that found at least one entrance, so an empty scan keeps causing
    /// rescans on later lookups.
    /// </summary>
    private static bool isCacheValid = false;
    
    public static void ClearCache() {
        cachedOutsideEntrances.Clear();
        isCacheValid = false;
    }
    
    public static void RefreshEntrances() {
        cachedOutsideEntrances.Clear();
        
        // Find all EntranceTeleport objects
        EntranceTeleport[] entrances = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>(true);
        if (entrances != null && entrances.Length > 0) {
            foreach (EntranceTeleport et in entrances) {
                if (et == null) continue;
                // isEntranceToBuilding = true means it teleports the player INTO the facility
                // entranceId = 0 is the Main Entrance
                if (et.isEntranceToBuilding) {
                    // Prefers the teleport's entrancePoint transform and uses the object's own
                    // position when none is assigned.
                    Vector3 worldPos = et.entrancePoint != null ? et.entrancePoint.position : et.transform.position;
                    
                    NavMeshHit hit;
                    // Snaps the entrance onto the NavMesh within 30 m so path queries get a valid
                    // endpoint; a miss keeps the raw world position.
                    bool hasNavMesh = NavMesh.SamplePosition(worldPos, out hit, 30f, NavMesh.AllAreas);
                    
                    EntranceInfo info = new EntranceInfo {
                        entranceId = et.entranceId,
                        worldPosition = worldPos,
                        navMeshPosition = hasNavMesh ? hit.position : worldPos,
                        hasNavMesh = hasNavMesh,
                        isMainEntrance = (et.entranceId == 0)
                    };
                    cachedOutsideEntrances.Add(info);
                }
            }
        }
        
        // Runs only when the scan found no inward teleports. A zero vector from the game's lookup
        // is treated as not found.
        if (cachedOutsideEntrances.Count == 0 && RoundManager.Instance != null) {
            Vector3 mainPos = RoundManager.FindMainEntrancePosition(getTeleportPosition: false, outside: true);
            if (mainPos != Vector3.zero) {
                NavMeshHit hit;
                bool hasNavMesh = NavMesh.SamplePosition(mainPos, out hit, 30f, NavMesh.AllAreas);
                EntranceInfo info = new EntranceInfo {
                    entranceId = 0,
                    worldPosition = mainPos,
                    navMeshPosition = hasNavMesh ? hit.position : mainPos,
                    hasNavMesh = hasNavMesh,
                    isMainEntrance = true
                };
                cachedOutsideEntrances.Add(info);
                Plugin.Log?.LogInfo("EntranceManager: Found main entrance via RoundManager.FindMainEntrancePosition fallback.");
            }
        }
        
        isCacheValid = cachedOutsideEntrances.Count > 0;
        Plugin.Log?.LogInfo($"EntranceManager: Cached {cachedOutsideEntrances.Count} outside facility entrances.");
    }
    
    public static bool GetTargetEntrance(Vector3 playerPos, out Vector3 targetWorldPos, out Vector3 targetNavPos) {
        targetWorldPos = Vector3.zero;
        targetNavPos = Vector3.zero;
        
        if (!isCacheValid || cachedOutsideEntrances.Count == 0) {
            RefreshEntrances();
            if (!isCacheValid || cachedOutsideEntrances.Count == 0) {
                Plugin.Log?.LogWarning("EntranceManager: Could not find any outside facility entrance.");
                return false;
            }
        }
        
        // Any value other than NearestEntrance, compared case-insensitively, selects main-entrance
        // mode, so a misspelled setting behaves like the default.
        if (!string.Equals(Configuration.TargetMode.Value, "NearestEntrance", StringComparison.OrdinalIgnoreCase)) {
            // Default: Main Entrance (isMainEntrance = true or id = 0)
            for (int i = 0; i < cachedOutsideEntrances.Count; i++) {
                if (cachedOutsideEntrances[i].isMainEntrance) {
                    targetWorldPos = cachedOutsideEntrances[i].worldPosition;
                    targetNavPos = cachedOutsideEntrances[i].navMeshPosition;
                    return true;
                }
            }
        }
        
        // Nearest entrance, also used when the main entrance is not in cache
        float bestDist = float.MaxValue;
        int bestIdx = -1;
        // Distance is measured to worldPosition, not to the NavMesh point, and the strict
        // less-than keeps the earlier entry on a tie. Example: with entrances 12 m and 40 m away,
        // bestIdx ends on the 12 m one.
        for (int i = 0; i < cachedOutsideEntrances.Count; i++) {
            float dist = Vector3.Distance(playerPos, cachedOutsideEntrances[i].worldPosition);
            if (dist < bestDist) {
                bestDist = dist;
                bestIdx = i;
            }
        }
        if (bestIdx >= 0) {
            targetWorldPos = cachedOutsideEntrances[bestIdx].worldPosition;
            targetNavPos = cachedOutsideEntrances[bestIdx].navMeshPosition;
            return true;
        }
        
        return false;
    }
}
