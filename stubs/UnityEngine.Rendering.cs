// Stand-in for UnityEngine.Rendering's shadow setting, which no registry serves; nothing is drawn.
namespace UnityEngine.Rendering;

public enum ShadowCastingMode { Off, On }
