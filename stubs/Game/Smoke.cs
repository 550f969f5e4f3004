// Stand-in for the game's smoke puffs, smoke spawner and smoke renderer: a plain stand-in that lets
// the plug-in run. A puff eases its velocity toward m_vel at m_force and moves, but not into a
// collider; it ends at m_ttl, and past 100 live puffs the oldest fades early.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Smoke : MonoBehaviour
{
    private static readonly List<Smoke> s_smoke = new List<Smoke>();
    private const float FadeTime = 0.1f;
    private static readonly int s_solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

    public Vector3 m_vel = Vector3.up;
    public float m_force = 1f;
    public float m_ttl = 10f;

    private float m_time;
    private float m_fadeLeft = -1f;
    private Vector3 m_velocity;
    private SphereCollider m_collider;

    public static List<Smoke> GetAllSmoke() => s_smoke;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int GetTotalSmoke() => s_smoke.Count;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_collider = GetComponent<SphereCollider>();
        m_velocity = m_vel;
        s_smoke.Add(this);
        if (GetTotalSmoke() <= 100) return;
        Smoke oldest = s_smoke.Find(s => s.m_fadeLeft < 0f);
        if (oldest != null) oldest.m_fadeLeft = FadeTime;
    }

    private void Update() => CustomUpdate(Time.deltaTime);

    private void OnDestroy() => s_smoke.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomUpdate(float deltaTime)
    {
        m_time += deltaTime;
        m_velocity += (m_vel - m_velocity) * Mathf.Clamp01(m_force * deltaTime);
        Vector3 step = m_velocity * deltaTime;
        Move(new Vector3(0f, step.y, 0f));
        Move(new Vector3(step.x, 0f, 0f));
        Move(new Vector3(0f, 0f, step.z));
        if (m_fadeLeft >= 0f) m_fadeLeft -= deltaTime;
        if (m_time >= m_ttl || (m_fadeLeft < 0f && m_fadeLeft > -1f)) Destroy(gameObject);
    }

    // The share of the puff still visible, for the renderer.
    public float GetParticleValues() =>
        Mathf.Clamp01(m_ttl - m_time) * (m_fadeLeft >= 0f ? m_fadeLeft / FadeTime : 1f);

    // Moves by step unless that takes the puff into a collider, or deeper into one.
    private void Move(Vector3 step)
    {
        Vector3 from = transform.position, to = from + step;
        float radius = m_collider != null ? m_collider.radius : 0f;
        foreach (Collider c in Collider.s_all)
        {
            if (c == m_collider || !Physics.Live(c, s_solidMask)) continue;
            if (m_collider != null && Physics.GetIgnoreCollision(m_collider, c)) continue;
            if (c.Overlaps(to, radius) && c.Distance(to) < c.Distance(from)) return;
        }
        transform.position = to;
    }
}

public class SmokeSpawner : MonoBehaviour
{
    public float m_interval = 1f;
    public LayerMask m_testMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

    private float m_time;

    private void Update() => CustomUpdate(Time.deltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomUpdate(float deltaTime)
    {
        m_time += deltaTime;
        if (m_time < m_interval) return;
        m_time = 0f;
        if (!TestBlocked()) Spawn();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TestBlocked() => Physics.CheckSphere(transform.position, 0.75f, m_testMask.value);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Spawn()
    {
        var puff = new GameObject("smoke");
        puff.SetActive(false);
        puff.layer = LayerMask.NameToLayer("smoke");
        puff.transform.position = transform.position;
        puff.AddComponent<SphereCollider>().radius = 0.4f;
        puff.AddComponent<Smoke>();
        puff.SetActive(true);
    }
}

public class SmokeRenderer : MonoBehaviour
{
    public float m_smokeBallSize = 1f;

    // The size each live puff was drawn at in the last frame.
    public readonly Dictionary<Smoke, float> m_drawnSize = new Dictionary<Smoke, float>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        m_drawnSize.Clear();
        foreach (Smoke smoke in Smoke.GetAllSmoke())
        {
            float alpha = smoke.GetParticleValues();
            if (alpha > 0f) m_drawnSize[smoke] = m_smokeBallSize;
        }
    }
}
