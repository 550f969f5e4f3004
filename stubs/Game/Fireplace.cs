// Stand-in for the game's fireplace, its light flicker and its fuel-added effects: a plain stand-in
// that lets the plug-in run. Every 2 s the fire checks for rain over it and shows its flame (and
// runs its smoke spawner) while it burns and is not wet.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Fireplace reads its fuel from the ZDO of its ZNetView, so it must have one before Awake, and
/// counts as wet only when EnvMan reports rain and Cover finds no roof above a point
/// m_coverCheckOffset over it. LightFlicker scales the light's intensity from Awake by a smoothed
/// random flicker, a fade-in over m_fadeInDuration and a fade-out in the last second of m_ttl.
/// </summary>
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }
}

// The sound part of an effect.
public class ZSFX : MonoBehaviour { }

public class Fireplace : MonoBehaviour
{
    public GameObject m_enabledObject;
    public GameObject m_enabledObjectLow;
    public GameObject m_enabledObjectHigh;
    public GameObject m_emptyObject;
    public bool m_canTurnOff;
    public bool m_infiniteFuel;
    public float m_maxFuel = 10f;
    public float m_coverCheckOffset = 0.5f;
    public EffectList m_fuelAddedEffects = new EffectList();
    public SmokeSpawner m_smokeSpawner;

    private ZNetView m_nview;
    private bool m_wet;
    private float m_nextCheck;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_nview = GetComponent<ZNetView>();

    private void Update()
    {
        if (Time.time < m_nextCheck) return;
        m_nextCheck = Time.time + 2f;
        CheckWet();
        UpdateState();
    }

    public bool IsBurning() => m_infiniteFuel || (m_nview.IsValid() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) > 0f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckWet()
    {
        Cover.GetCoverForPoint(transform.position + Vector3.up * m_coverCheckOffset, out float _, out bool underRoof);
        m_wet = EnvMan.IsWet() && !underRoof;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateState()
    {
        bool lit = IsBurning() && !m_wet;
        foreach (GameObject g in new[] { m_enabledObject, m_enabledObjectLow, m_enabledObjectHigh })
            if (g != null) g.SetActive(lit);
        if (m_emptyObject != null) m_emptyObject.SetActive(!lit);
        if (m_smokeSpawner != null) m_smokeSpawner.gameObject.SetActive(lit);
    }
}

public class LightFlicker : MonoBehaviour
{
    public float m_flickerIntensity = 0.2f;
    public float m_ttl;
    public float m_fadeInDuration;

    private Light m_light;
    private float m_baseIntensity = 1f;
    private float m_smoothedIntensity = 1f;
    private float m_multiplier = 1f;
    private float m_time;
    private bool m_reducedFlashing = false;
    private bool m_smoothFlicker = false;

    private void Awake()
    {
        m_light = GetComponent<Light>();
        if (m_light != null) m_baseIntensity = m_light.intensity;
    }

    private void Update() => CustomUpdate(Time.deltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomUpdate(float deltaTime)
    {
        if (m_light == null) return;
        m_time += deltaTime;
        float flicker = m_reducedFlashing || m_smoothFlicker ? 0f : m_flickerIntensity;
        m_smoothedIntensity = Mathf.Lerp(m_smoothedIntensity, 1f + UnityEngine.Random.Range(-flicker, flicker), 0.2f);
        float fade = m_fadeInDuration > 0f ? Mathf.Clamp01(m_time / m_fadeInDuration) : 1f;
        if (m_ttl > 0f) fade *= Mathf.Clamp01(m_ttl - m_time);
        m_light.intensity = m_baseIntensity * m_smoothedIntensity * m_multiplier * fade;
    }
}
