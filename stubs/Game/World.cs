// Stand-in for the game's world state (ZNetView, ZDO, ZDOVars, EnvMan, Player, Cover): a plain
// stand-in that lets the plug-in run. The host sets the fuel, the weather and the local player.
using System.Collections.Generic;
using UnityEngine;

public class ZDO
{
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();

    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;

    public void Set(int hash, float value) => m_floats[hash] = value;
}

public static class ZDOVars
{
    public static readonly int s_fuel = "fuel".GetHashCode();
}

public class ZNetView : MonoBehaviour
{
    private readonly ZDO m_zdo = new ZDO();

    public bool IsValid() => m_zdo != null;

    public ZDO GetZDO() => m_zdo;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    // Set by the host: the wind blows along m_windDir at m_windIntensity (0 to 1).
    public Vector3 m_windDir = new Vector3(1f, 0f, 0f);
    public float m_windIntensity;
    public bool m_wet, m_cold, m_freezing;

    private void Awake() => instance = this;

    public float GetWindIntensity() => m_windIntensity;
    public Vector3 GetWindDir() => m_windDir.normalized;
    public Vector3 GetWindForce() => m_windDir.normalized * m_windIntensity;

    public static bool IsWet() => instance != null && instance.m_wet;
    public static bool IsFreezing() => instance != null && instance.m_freezing;
    public static bool IsCold() => instance != null && (instance.m_cold || instance.m_freezing);
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
}

public static class Cover
{
    private static readonly int s_mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    private static readonly RaycastHit[] s_hits = new RaycastHit[1];

    // Cover is the share of rays over the sky that hit something; under a roof, the ray straight up
    // hits. Rays start minDistance away from the point.
    public static void GetCoverForPoint(Vector3 startPos, out float coverPercentage, out bool underRoof, float minDistance = 0.5f)
    {
        underRoof = Hits(startPos, Vector3.up, minDistance);
        int hits = underRoof ? 1 : 0, rays = 1;
        for (int tilt = 30; tilt <= 60; tilt += 30)
            for (int azimuth = 0; azimuth < 360; azimuth += 45, rays++)
            {
                float t = tilt * Mathf.Deg2Rad, a = azimuth * Mathf.Deg2Rad;
                if (Hits(startPos, new Vector3(Mathf.Sin(t) * Mathf.Sin(a), Mathf.Cos(t), Mathf.Sin(t) * Mathf.Cos(a)), minDistance)) hits++;
            }
        coverPercentage = (float)hits / rays;
    }

    private static bool Hits(Vector3 start, Vector3 dir, float minDistance) =>
        Physics.RaycastNonAlloc(start + dir * minDistance, dir, s_hits, 30f, s_mask, QueryTriggerInteraction.Ignore) > 0;
}
