/*
 * Runs after each player controller update and fires a pulse on the trail renderer when the local,
 * living player presses the scan binding or the right mouse button. One static timestamp limits
 * pulses to one per 0.3 seconds.
 */
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace GuidedCompany.Patches
{
    [HarmonyPatch(typeof(PlayerControllerB))]
    public static class PlayerControllerScanPatch
    {
        [HarmonyPatch("Update")]
        [HarmonyPostfix]
        public static void PlayerUpdate_Postfix(PlayerControllerB __instance)
        {
            try
            {
                if (__instance == null) return;
                // When no network manager exists this check is skipped, so any controller instance
                // can trigger a pulse.
                if (GameNetworkManager.Instance != null && __instance != GameNetworkManager.Instance.localPlayerController) return;
                if (__instance.isPlayerDead) return;

                bool scanPressed = false;
                // An input lookup that throws leaves scanPressed false rather than aborting the
                // update.
                try
                {
                    if (__instance.playerActions != null && __instance.playerActions.Movement.PingScan.triggered)
                        scanPressed = true;
                    else if (UnityEngine.InputSystem.Mouse.current != null && UnityEngine.InputSystem.Mouse.current.rightButton.wasPressedThisFrame)
                        scanPressed = true;
                }
                catch { }

                // if scan pressed, trigger scan pulse
                if (scanPressed && Time.time - lastPlayerScanTime > 0.3f)
                {
                    lastPlayerScanTime = Time.time;
                    PulseTrailRenderer.Instance?.TriggerPulse();
                }
            }
            catch { }
        }

        /// <summary>
        /// Starting at -1 makes the first press always pass, since Time.time minus -1 is at least
        /// 1.
        /// </summary>
        private static float lastPlayerScanTime = -1f;
    }
}
