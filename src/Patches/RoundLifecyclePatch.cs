/*
 * Resets guidance at both ends of a round, when the ship leaves and when a new game starts. Each
 * hook drops the cached entrances so the next moon is rescanned, and it clears the renderer's
 * entered-facility latch and any visible trail. Each hook catches and logs its own exceptions, so
 * an error here does not propagate into the game method it follows.
 */
using System;
using HarmonyLib;

namespace GuidedCompany.Patches;

[HarmonyPatch(typeof(StartOfRound))]
public static class RoundLifecyclePatch {
    [HarmonyPatch("ShipLeave")]
    [HarmonyPostfix]
    public static void ShipLeave_Postfix() {
        try {
            Plugin.Log?.LogInfo("RoundLifecyclePatch: Ship is leaving. Resetting GuidedCompany state.");
            EntranceManager.ClearCache();
            PulseTrailRenderer.Instance?.ResetRoundState();
        } catch (Exception ex) {
            Plugin.Log?.LogWarning("RoundLifecyclePatch ShipLeave error: " + ex.Message);
        }
    }
    
    [HarmonyPatch("StartGame")]
    [HarmonyPostfix]
    public static void StartGame_Postfix() {
        try {
            Plugin.Log?.LogInfo("RoundLifecyclePatch: New day/round started. Resetting GuidedCompany state.");
            EntranceManager.ClearCache();
            PulseTrailRenderer.Instance?.ResetRoundState();
        } catch (Exception ex) {
            Plugin.Log?.LogWarning("RoundLifecyclePatch StartGame error: " + ex.Message);
        }
    }
}
