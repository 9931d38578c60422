/*
 * Stand-in for Unity's clock and frame loop. Time's values move only when PlayerLoop.Step runs a
 * frame: the stand-in server steps at real pace, a test steps frames without waiting. Each frame
 * calls Update on every live MonoBehaviour of an active object, as Unity does.
 */
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        // kept as doubles and read as floats, as Unity does, so many short frames add up to the time that passed
        internal static double s_time, s_realtime;
        public static float time => (float)s_time;
        public static float realtimeSinceStartup => (float)s_realtime;
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class PlayerLoop
    {
        public static void Step(float seconds)
        {
            Time.deltaTime = seconds;
            Time.s_time += seconds;
            Time.s_realtime += seconds;
            Time.frameCount++;
            foreach (var behaviour in MonoBehaviour.s_live.ToList())
            {
                if (!behaviour || !behaviour.isActiveAndEnabled) continue;
                behaviour.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, System.Type.EmptyTypes, null)
                    ?.Invoke(behaviour, null);
            }
        }

        /// <summary>Steps frames of the given length until the given span of game time has passed.</summary>
        public static void Run(float seconds, float frame = 0.05f)
        {
            for (var left = seconds; left > 1e-4f; left -= frame) Step(System.Math.Min(frame, left));
        }
    }
}
