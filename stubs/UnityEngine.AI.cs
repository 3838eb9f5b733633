// Stand-in for Unity's navigation (UnityEngine.AI), which no registry serves. There is no navmesh
// until the host lays a flat walkable one at surfaceHeight; paths on it run straight.
using System;

namespace UnityEngine.AI;

public struct NavMeshHit {
    public Vector3 position;
}

public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

public class NavMeshPath {
    public Vector3[] corners = Array.Empty<Vector3>();
    public NavMeshPathStatus status = NavMeshPathStatus.PathInvalid;
}

public static class NavMesh {
    public const int AllAreas = -1;

    /// <summary>Host-facing: the height of the flat walkable navmesh, or null for none.</summary>
    public static float? surfaceHeight;

    public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask) {
        hit = default;
        if (surfaceHeight is not float height || Math.Abs(sourcePosition.y - height) > maxDistance) return false;
        hit.position = new Vector3(sourcePosition.x, height, sourcePosition.z);
        return true;
    }

    public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path) {
        if (surfaceHeight == null) return false;
        path.corners = new[] { sourcePosition, targetPosition };
        path.status = NavMeshPathStatus.PathComplete;
        return true;
    }
}
