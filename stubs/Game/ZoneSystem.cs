/*
 * Stand-in for the game's zone system: the 64 m zones that sectors follow.
 */
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public const float c_ZoneSize = 64f;
    public static ZoneSystem instance;

    void Awake() => instance = this;

    public static Vector2s GetZone(Vector3 point) =>
        new(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));

    public static Vector3 GetZonePos(Vector2s id) => new(id.x * c_ZoneSize, 0f, id.y * c_ZoneSize);
}
