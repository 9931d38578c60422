/*
 * Stand-in for the game's TerrainOp, one change of the ground: its settings as a client sends them
 * (here only the radius of the change).
 */
using UnityEngine;

public class TerrainOp : MonoBehaviour
{
    public class Settings
    {
        public float m_radius;

        public float GetRadius() => m_radius;
        public void Serialize(ZPackage pkg) => pkg.Write(m_radius);
        public static Settings Deserialize(ZPackage pkg) => new() { m_radius = pkg.ReadSingle() };
    }
}
