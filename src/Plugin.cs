/*
 * Starts the mod: it loads settings, applies the Harmony patches in the assembly and creates a
 * persistent object carrying the trail renderer. Each frame it also watches for scan input through
 * three routes: a late subscription to the project-wide PingScan action, a direct
 * right-mouse-button poll and a per-frame poll of the same action. All three call TriggerPulse,
 * whose own 0.35 s guard absorbs duplicates from one frame, since Time.time does not change during
 * a frame.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using System;

namespace GuidedCompany;

[BepInPlugin(PLUGIN_GUID, PLUGIN_NAME, PLUGIN_VERSION)]
public class Plugin : BaseUnityPlugin {
    public const string PLUGIN_GUID = "com.veltabex.guidedcompany";
    public const string PLUGIN_NAME = "GuidedCompany";
    public const string PLUGIN_VERSION = "1.0.0";
    public const string PLUGIN_AUTHOR = "Veltabex";
    
    public static Plugin Instance { get; private set; } = null!;
    public static ManualLogSource Log { get; private set; } = null!;
    
    private Harmony harmony = null!;
    /// <summary>
    /// Shared by the mouse poll and the action poll, so a press that both see in one frame is
    /// logged and forwarded only once.
    /// </summary>
    private float lastPolledScanTime = -1f;
    /// <summary>
    /// Stays false until FindAction returns an action; the lookup is retried each frame until then,
    /// and afterwards the handler is attached exactly once.
    /// </summary>
    private bool subscribedToGlobalScanAction = false;
    
    private void Awake() {
        Instance = this;
        Log = Logger;
        
        // Initialize configuration
        Configuration.Init(Config);
        
        // Apply Harmony patches
        try {
            harmony = new Harmony(PLUGIN_GUID);
            harmony.PatchAll();
            Log.LogInfo("Harmony patches applied successfully!");
        } catch (Exception ex) {
            Log.LogError($"Failed to apply Harmony patches: {ex}");
        }
        
        // Create and register the PulseTrailRenderer component
        if (PulseTrailRenderer.Instance == null) {
            GameObject rendererObj = new GameObject("GuidedCompany_PulseTrailRenderer");
            rendererObj.AddComponent<PulseTrailRenderer>();
            UnityEngine.Object.DontDestroyOnLoad(rendererObj);
        }
        
        Log.LogInfo($"{PLUGIN_NAME} v{PLUGIN_VERSION} by {PLUGIN_AUTHOR} loaded successfully!");
    }
    
    private void Update() {
        // Late subscription to InputSystem global 'PingScan' action if not yet subscribed
        if (!subscribedToGlobalScanAction) {
            try {
                var action = InputSystem.actions?.FindAction("PingScan", false);
                if (action != null) {
                    action.performed += OnGlobalScanPerformed;
                    subscribedToGlobalScanAction = true;
                    Log?.LogInfo("Successfully subscribed to InputSystem global 'PingScan' action performed event!");
                }
            } catch (Exception ex) {
                Log?.LogWarning("InputSystem action subscription error: " + ex.Message);
            }
        }
        
        // Direct hardware scan poll: Mouse right button (robust against custom key rebinds)
        try {
            // Fires on the press frame and, while the button is held, repeats every 0.45 s.
            // Mouse.current is null when no mouse is present.
            if (Mouse.current != null && (Mouse.current.rightButton.wasPressedThisFrame || (Mouse.current.rightButton.isPressed && Time.time - lastPolledScanTime > 0.45f))) {
                lastPolledScanTime = Time.time;
                Log?.LogInfo("Scan triggered via Mouse.current.rightButton!");
                PulseTrailRenderer.Instance?.TriggerPulse();
            }
        } catch {}
        
        // InputSystem action poll: dynamic global actions
        try {
            var action = InputSystem.actions?.FindAction("PingScan", false);
            if (action != null) {
                // Skipped when the mouse poll already fired within the last 0.45 s.
                if (action.WasPressedThisFrame() || action.triggered) {
                    if (Time.time - lastPolledScanTime > 0.45f) {
                        lastPolledScanTime = Time.time;
                        Log?.LogInfo("Scan triggered via InputSystem PingScan.WasPressedThisFrame!");
                        PulseTrailRenderer.Instance?.TriggerPulse();
                    }
                }
            }
        } catch {}
    }
    
    private void OnGlobalScanPerformed(InputAction.CallbackContext context) {
        if (context.performed) {
            Log?.LogInfo("Scan triggered via global PingScan action callback!");
            PulseTrailRenderer.Instance?.TriggerPulse();
        }
    }
    
    private void OnDestroy() {
        try {
            harmony?.UnpatchSelf();
        } catch {}
    }
}
