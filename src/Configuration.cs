/*
 * Binds the mod's settings to the BepInEx config file under a Visual and a Behavior section, and
 * turns the trail hex string into a Unity color once. Init must run before anything reads these
 * properties, because each entry stays null until it is bound. The plugin calls it at startup,
 * before the trail renderer reads TrailWidth.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace GuidedCompany;

public static class Configuration {
    public static ConfigEntry<string> TrailColorHex { get; private set; } = null!;
    public static ConfigEntry<float> PulseDuration { get; private set; } = null!;
    public static ConfigEntry<float> PulseSpeed { get; private set; } = null!;
    public static ConfigEntry<float> TrailWidth { get; private set; } = null!;
    public static ConfigEntry<float> HeightOffset { get; private set; } = null!;
    public static ConfigEntry<string> TargetMode { get; private set; } = null!;
    
    /// <summary>
    /// Derived from TrailColorHex only inside Init, so editing the hex value at runtime does not
    /// change this color until Init runs again.
    /// </summary>
    public static Color TrailColor { get; private set; } = new Color(1f, 0.42f, 0f, 1f);
    
    public static void Init(ConfigFile config) {
        TrailColorHex = config.Bind(
            "Visual", 
            "TrailColorHex", 
            "#FF6A00", 
            "Hex color code for the orange pulse trail (default: #FF6A00 high-vis orange)."
        );
        
        PulseDuration = config.Bind(
            "Visual", 
            "PulseDuration", 
            2.5f, 
            "Duration of the pulse animation in seconds (matches scan duration)."
        );
        
        PulseSpeed = config.Bind(
            "Visual", 
            "PulseSpeed", 
            45f, 
            "Speed at which the pulse wave travels along the path in meters per second."
        );
        
        TrailWidth = config.Bind(
            "Visual", 
            "TrailWidth", 
            0.24f, 
            "Width of the trail in meters."
        );
        
        HeightOffset = config.Bind(
            "Visual", 
            "HeightOffset", 
            0.25f, 
            "Vertical offset in meters above terrain to prevent clipping/z-fighting."
        );
        
        TargetMode = config.Bind(
            "Behavior", 
            "TargetMode", 
            "MainEntrance", 
            "Entrance target mode: 'MainEntrance' or 'NearestEntrance'."
        );
        
        // On a string that TryParseHtmlString cannot parse, the fixed fallback color below is used
        // instead of failing.
        if (ColorUtility.TryParseHtmlString(TrailColorHex.Value, out Color parsedColor)) {
            TrailColor = parsedColor;
        } else {
            TrailColor = new Color(1f, 0.42f, 0f, 1f);
        }
    }
}
