/*
 * Hooks the HUD's scan handling so that a scan press starts the guide pulse. The prefix, the
 * postfix and the Update hook share one lastScanTime stamp, so whichever sees the scan first
 * blocks the others for the next 0.35 to 0.4 seconds. Time.time is fixed within a frame, so the
 * postfix returns early right after a prefix that fired.
 */
using System;
using HarmonyLib;
using UnityEngine;
using GameNetcodeStuff;

namespace GuidedCompany.Patches;

[HarmonyPatch(typeof(HUDManager))]
public static class HUDScanPatch {
    private static float lastScanTime = -1f;
    
    [HarmonyPatch("PingScan_performed")]
    [HarmonyPrefix]
    public static void PingScan_Prefix() {
        try {
            if (Time.time - lastScanTime < 0.35f) return;
            lastScanTime = Time.time;
            
            Plugin.Log?.LogInfo("HUDScanPatch: PingScan_performed (Prefix) triggered!");
            PulseTrailRenderer.Instance?.TriggerPulse();
        } catch (Exception ex) {
            Plugin.Log?.LogWarning("HUDScanPatch Prefix error: " + ex.Message);
        }
    }
    
    [HarmonyPatch("PingScan_performed")]
    [HarmonyPostfix]
    public static void PingScan_Postfix() {
        try {
            if (Time.time - lastScanTime < 0.35f) return;
            lastScanTime = Time.time;
            
            Plugin.Log?.LogInfo("HUDScanPatch: PingScan_performed (Postfix) triggered!");
            PulseTrailRenderer.Instance?.TriggerPulse();
        } catch (Exception ex) {
            Plugin.Log?.LogWarning("HUDScanPatch Postfix error: " + ex.Message);
        }
    }

    [HarmonyPatch("Update")]
    [HarmonyPostfix]
    public static void HUDUpdate_Postfix(HUDManager __instance, float ___playerPingingScan) {
        try {
            if (__instance == null) return;
            
            if (___playerPingingScan > 0.15f) {
                if (Time.time - lastScanTime > 0.4f) {
                    lastScanTime = Time.time;
                    Plugin.Log?.LogInfo($"HUDScanPatch: HUDManager.Update detected playerPingingScan={___playerPingingScan:F2}! Triggering pulse.");
                    PulseTrailRenderer.Instance?.TriggerPulse();
                }
            }
        } catch (Exception ex) {
            Plugin.Log?.LogWarning("HUDScanPatch Update error: " + ex.Message);
        }
    }
}
