/*
 * Stand-in for Unity's physics queries. The one collider is the terrain, whose height the game's
 * zone system gives (s_terrain): a ray straight down on the terrain layer hits it, level ground.
 * There are no other colliders, so nothing else is ever hit.
 */
namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
    }

    public struct LayerMask
    {
        public int value;
        static readonly string[] s_layers = ["Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "static_solid", "Default_small", "piece", "terrain", "vehicle", "character"];
        public static int NameToLayer(string layerName) => System.Array.IndexOf(s_layers, layerName);
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var layer in layerNames) if (NameToLayer(layer) >= 0) mask |= 1 << NameToLayer(layer);
            return mask;
        }
        public static implicit operator int(LayerMask mask) => mask.value;
    }

    public static class Physics
    {
        /// <summary>The terrain's height at (x, z); null when there is no terrain.</summary>
        public static System.Func<float, float, float> s_terrain;

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => false;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            if (s_terrain == null || (layerMask & LayerMask.GetMask("terrain")) == 0 || direction.x != 0f || direction.z != 0f || direction.y >= 0f) return false;
            float height = s_terrain(origin.x, origin.z);
            if (origin.y < height || origin.y - height > maxDistance) return false;
            hitInfo = new RaycastHit { point = new Vector3(origin.x, height, origin.z), normal = Vector3.up, distance = origin.y - height };
            return true;
        }
    }

    public static class Application
    {
        public static event System.Action quitting;
        public static void Quit() => quitting?.Invoke();
    }
}
