// The host's part: it loads the plug-in through the loader stand-in, as the game does, builds the
// game world (a campfire with its smoke, the weather, the local player) and does the player's
// actions. Program.cs reads them as commands; the tests call them directly.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

public sealed class World
{
    private const float FlameSize = 0.8f;
    private static readonly FieldInfo WetField = typeof(Fireplace).GetField("m_wet", BindingFlags.Instance | BindingFlags.NonPublic);

    public readonly GameObject Loader;
    public readonly EnvMan Env;
    public readonly Fireplace Fire;
    public readonly ParticleSystem Flames;
    public readonly Light FlameLight;
    public readonly SmokeSpawner Spawner;
    public readonly SmokeRenderer Renderer;

    public World(string configFolder)
    {
        Engine.Clear();
        Chainloader.ConfigFolder = configFolder;
        Loader = new GameObject("BepInEx_Manager");
        Chainloader.LoadPlugins(typeof(RealisticSmokeRework.Plugin).Assembly, Loader);

        // Calm, dry, warm weather, and the local player 3 m from the fire.
        Env = new GameObject("_EnvMan").AddComponent<EnvMan>();
        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        Player.m_localPlayer.transform.position = new Vector3(3f, 0f, 0f);
        Renderer = new GameObject("SmokeRenderer").AddComponent<SmokeRenderer>();

        // The campfire is built inactive, like a prefab, so that its fields are set before Awake.
        var root = new GameObject("fire_pit(Clone)");
        root.SetActive(false);
        root.AddComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, 5f);
        Fire = root.AddComponent<Fireplace>();
        Fire.m_enabledObject = Child(root, "_enabled");
        Flames = Child(Fire.m_enabledObject, "flames").AddComponent<ParticleSystem>();
        Flames.gameObject.AddComponent<ParticleSystemRenderer>();
        ParticleSystem.MainModule main = Flames.main;
        main.startSize = FlameSize;
        GameObject lightObject = Child(Flames.gameObject, "flame_light");
        FlameLight = lightObject.AddComponent<Light>();
        lightObject.AddComponent<LightFlicker>();
        Child(Fire.m_enabledObject, "smoke").AddComponent<ParticleSystem>().gameObject.AddComponent<ParticleSystemRenderer>();
        Fire.m_emptyObject = Child(root, "_empty");
        Fire.m_emptyObject.SetActive(false);
        Spawner = Child(root, "SmokeSpawner").AddComponent<SmokeSpawner>();
        Spawner.transform.position = new Vector3(0f, 0.5f, 0f);
        Fire.m_smokeSpawner = Spawner;
        Fire.m_fuelAddedEffects.m_effectPrefabs = new[] { Effect("vfx_fuel_sparks", false), Effect("fx_fuel_added", true) };
        root.SetActive(true);
    }

    public EffectList.EffectData[] FuelEffects => Fire.m_fuelAddedEffects.m_effectPrefabs;

    private static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        child.transform.parent = parent.transform;
        return child;
    }

    // A fuel-added effect prefab: particles, and a sound where withSound.
    private static EffectList.EffectData Effect(string name, bool withSound)
    {
        var prefab = new GameObject(name);
        prefab.SetActive(false);
        prefab.AddComponent<ParticleSystem>();
        if (withSound) prefab.AddComponent<ZSFX>();
        return new EffectList.EffectData { m_prefab = prefab };
    }

    public void Fuel(float fuel) => Fire.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, fuel);

    // The wind blows toward +x.
    public void Wind(float intensity) => Env.m_windIntensity = intensity;

    public void Rain(bool on) => Env.m_wet = on;

    public void Weather(string weather)
    {
        Env.m_cold = weather == "cold";
        Env.m_freezing = weather == "freezing";
    }

    // A box-shaped building piece on the piece layer, named by its prefab, with its centre and size.
    public GameObject Piece(string name, Vector3 centre, Vector3 size)
    {
        var piece = new GameObject(name + "(Clone)") { layer = LayerMask.NameToLayer("piece") };
        piece.transform.position = centre;
        piece.AddComponent<BoxCollider>().size = size;
        return piece;
    }

    // Plays that many seconds, calling each with a status line at every whole second.
    public void Run(float seconds, Action<string> each = null)
    {
        for (; seconds >= 1f; seconds -= 1f)
        {
            Engine.Play(1f);
            each?.Invoke(Status());
        }
        Engine.Play(seconds);
    }

    public float FlameFactor => Flames.main.startSizeMultiplier / FlameSize;
    public bool FlameHidden => !Flames.GetComponent<ParticleSystemRenderer>().enabled;
    public bool Wet => (bool)WetField.GetValue(Fire);
    public List<Smoke> Puffs => Smoke.GetAllSmoke();
    public Smoke Highest => Puffs.OrderByDescending(p => p.transform.position.y).FirstOrDefault();

    // The size the newest puff was drawn at, 0 before the renderer has drawn it.
    public float NewestSize => Puffs.Count > 0 && Renderer.m_drawnSize.TryGetValue(Puffs[Puffs.Count - 1], out float size) ? size : 0f;

    public string Status() => string.Format(CultureInfo.InvariantCulture,
        "t={0:F0}s fuel={1:F1} flame={2:F2} light={3:F2} hidden={4} wet={5} | puffs={6} interval={7:F2} highest={8} newest size={9:F2}",
        Time.time, Fire.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel), FlameFactor, FlameLight.intensity,
        FlameHidden ? "yes" : "no", Wet ? "yes" : "no", Puffs.Count, Spawner.m_interval,
        Highest != null ? Highest.transform.position.ToString() : "-", NewestSize);

    // Builds the main-menu scene (its camera looks at the fire from -z), plays it for that many
    // seconds, calling each with its smoke's lifetime, rate and force at every second, and then
    // leaves it.
    public ParticleSystem Menu(float seconds, float windX, float windZ, float intensity, Action<string> each = null)
    {
        var scene = new GameObject("MenuScene");
        scene.AddComponent<FejdStartup>();
        MenuScene menu = scene.AddComponent<MenuScene>();
        menu.m_windDir = new Vector3(windX, 0f, windZ);
        menu.m_windIntensity = intensity;
        Child(scene, "Main Camera").AddComponent<Camera>().transform.position = new Vector3(100f, 1.5f, -8f);
        GameObject fire = Child(scene, "MenuFire");
        fire.transform.position = new Vector3(100f, 0f, 0f);
        ParticleSystem smoke = Child(Child(fire, "fire"), "smoke_menu").AddComponent<ParticleSystem>();
        smoke.transform.position = fire.transform.position;
        ParticleSystem.MainModule main = smoke.main;
        main.startLifetime = 4f;
        ParticleSystem.EmissionModule emission = smoke.emission;
        emission.rateOverTime = 10f;
        ParticleSystem.ForceOverLifetimeModule force = smoke.forceOverLifetime;
        force.enabled = true;
        force.y = 0.5f;
        for (; seconds >= 1f; seconds -= 1f)
        {
            Engine.Play(1f);
            each?.Invoke(string.Format(CultureInfo.InvariantCulture, "menu t={0:F0}s lifetime={1:F2} rate={2:F2} force x={3} y={4} z={5}",
                Time.time, smoke.main.startLifetimeMultiplier, smoke.emission.rateOverTime.constant,
                Text(smoke.forceOverLifetime.x), Text(smoke.forceOverLifetime.y), Text(smoke.forceOverLifetime.z)));
        }
        Engine.Play(seconds);
        UnityEngine.Object.Destroy(scene);
        return smoke;
    }

    private static string Text(ParticleSystem.MinMaxCurve c) => c.mode == ParticleSystemCurveMode.TwoConstants
        ? string.Format(CultureInfo.InvariantCulture, "{0:F3}..{1:F3}", c.constantMin, c.constantMax)
        : c.constant.ToString("F3", CultureInfo.InvariantCulture);

    // Destroys the plug-in's object, so that its OnDestroy runs.
    public void Quit() => UnityEngine.Object.Destroy(Loader);
}
