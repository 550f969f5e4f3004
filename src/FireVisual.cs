/*
 * Per-fireplace component that works out a flame's look on a timer and eases it frame by frame.
 * Evaluate runs every 2 seconds nearby and every 6 far away; it reads the fuel ratio, wind, rain
 * and cover, and produces target size, light and flicker plus the Blown and LooksOut flags. Update
 * polls the fuel for refuel flares, eases the current values towards the targets, and writes them
 * to the particle systems and lights captured by Gather against their original values. The out
 * look disables renderers and restores them later. The Main.cs patches read Blown, LooksOut,
 * LightOut, FlickerAmp and the cached cover. FuelEffects switches off particle-only refuel effects
 * once per shared effect entry.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace RealisticSmokeRework
{
    // Drives a fireplace's flame look: size, light and flicker follow the
    // fuel, the wind and the rain, a refuel flares it briefly, and a flame
    // that is blown or rained out has its renderers hidden.
    internal class FireVisual : MonoBehaviour
    {
        internal const float VanillaBlowoutWind = 0.8f;     // the full-flame blowout wind
        internal const float ExposedCover = 0.7f;           // under this, the flame counts as in the open
        /// <summary>
        /// Lowers the blowout wind while the flame is blown, and also keeps the shrink start below
        /// the blowout wind.
        /// </summary>
        private const float BlownHysteresis = 0.05f;
        private const float BlownMinHold = 4f;              // seconds held before 'Blown' may flip either way
        private const float BlownSize = 0.25f;
        private const float BlownLight = 0.2f;
        /// <summary>
        /// Size and light move at most 0.4 per second, so a drop from 1 to 0.25 takes about 1.9
        /// seconds.
        /// </summary>
        private const float FadePerSecond = 0.4f;
        /// <summary>
        /// Beyond 100 units from the local player a fire is evaluated less often and not animated.
        /// </summary>
        private const float FarRange = 100f;
        /// <summary>
        /// A random 0 to 5 seconds is added to each recheck, so fires do not all query cover on the
        /// same frame.
        /// </summary>
        private const float CoverRecheck = 15f;

        // A soaked open flame is shown as a near ember, reached on
        // shrink/dim factors - not hiding - so the transition stays smooth;
        // it dries back over RainDrySeconds.
        private const float RainOutSize = 0.08f;
        private const float RainOutLight = 0.06f;
        /// <summary>
        /// Wet falls by dt/30 per evaluation, so a fully soaked flame at 1 dries in 30 seconds; dt
        /// is capped at this same value.
        /// </summary>
        private const float RainDrySeconds = 30f;
        /// <summary>
        /// Non-smoke particle systems with their original start size, speed and rate, captured
        /// once. Scaling always starts from these originals, so repeated applies never compound.
        /// </summary>
        private readonly List<PsInfo> _ps = new List<PsInfo>();
        /// <summary>
        /// Lights under the enabled objects with their original intensity. Flicker marks lights
        /// left to the LightFlicker patch.
        /// </summary>
        private readonly List<LightInfo> _lights = new List<LightInfo>();

        private Fireplace _fp;
        private ZNetView _nview;
        /// <summary>
        /// Set at the start of Gather, so a GameObject without a Fireplace is not searched again
        /// every frame.
        /// </summary>
        private bool _gathered;
        /// <summary>
        /// While true, the next evaluation snaps the current values to the targets. It is set again
        /// when the fire comes back into range.
        /// </summary>
        private bool _first = true;

        private float _nextCheck;
        private float _nextFuelPoll;
        private bool _far;
        /// <summary>
        /// Latched on at wet 0.97 and off at 0.85.
        /// </summary>
        private bool _rainOut;
        /// <summary>
        /// Soak level from 0 to 1: raised by open rain in ComputeWeather and lowered by DryOff.
        /// </summary>
        private float _wet;

        private float _cover;
        private bool _underRoof;
        private float _coverNext;
        /// <summary>
        /// 0 until the name is checked, 1 for a sealed lantern, 2 for anything else.
        /// </summary>
        private int _sealed;

        private float _targetSize = 1f;
        private float _targetLight = 1f;
        private float _size = 1f;
        private float _lightBase = 1f;
        /// <summary>
        /// Eased size times the refuel flare; this is the value written to the particles.
        /// </summary>
        private float _effSize = 1f;
        /// <summary>
        /// -1 never matches a real factor, so the first Update always writes particles and lights.
        /// </summary>
        private float _appliedSize = -1f;
        private float _appliedLight = -1f;

        /// <summary>
        /// -1 until the first poll, so the first fuel reading is never taken as a refuel.
        /// </summary>
        private float _lastFuel = -1f;
        /// <summary>
        /// Far in the past, so FlareEnvelope returns 0 until a refuel sets it.
        /// </summary>
        private float _flareStart = -1000f;
        // The last moment Blown changed, for the hold time. -1000 so the
        // first evaluation is never held back.
        private float _lastBlownChange = -1000f;
        // Time of the last evaluation, for the wet recovery below. -1 until the first.
        private float _lastEval = -1f;

        private const float FlareAttack = 0.25f;

        // Fireplace.m_nview is private.
        private static readonly FieldInfo NviewField =
            AccessTools.Field(typeof(Fireplace), "m_nview");

        // Nothing here is drawn on a dedicated server.
        private static readonly bool Headless = Application.isBatchMode;

        /// <summary>
        /// Keyed weakly, so a destroyed fireplace does not stay reachable through this table.
        /// </summary>
        private static readonly ConditionalWeakTable<Fireplace, FireVisual> Owners =
            new ConditionalWeakTable<Fireplace, FireVisual>();

        // Set by Evaluate: the wind has blown the flame out.
        public bool Blown;

        // The flame is gone. The fire's light follows.
        public bool LooksOut;

        // How far the wind is over the shrink threshold, for a flame that is
        // still going.
        public float WindLevel;

        // The light factor before the out look is applied.
        public float LightFactor = 1f;

        /// <summary>
        /// Falls back to GetComponent when the table has no live entry, and then caches the result.
        /// </summary>
        internal static FireVisual Of(Fireplace fp)
        {
            FireVisual fv;
            if (Owners.TryGetValue(fp, out fv) && fv != null) return fv;
            fv = fp.GetComponent<FireVisual>();
            if (fv != null)
            {
                // ConditionalWeakTable.Add throws on an existing key, so any stale entry is
                // removed first.
                Owners.Remove(fp);
                Owners.Add(fp, fv);
            }
            return fv;
        }

        public float FlickerAmp { get { return _flicker; } }

        private void OnDisable()
        {
            // Restores every hidden renderer, so a disabled component never leaves a flame
            // invisible.
            RemoveOutLook();
        }

        private void Update()
        {
            // In batch mode nothing is drawn, so the component switches itself off for good.
            if (Headless) { enabled = false; return; }
            if (!_gathered) Gather();
            if (_fp == null) return;

            if (Time.time >= _nextCheck)
            {
                // The random 0 to 0.5 seconds spreads evaluations of many fires over different
                // frames.
                _nextCheck = Time.time + (_far ? 6f : 2f) + UnityEngine.Random.Range(0f, 0.5f);
                Evaluate();
            }

            // A flame nobody is near is not animated.
            if (_far) return;

            PollFuel();

            // The fuel poll feeds the brief flare the moment wood is added; the
            // emitter scale moves with it, so the flame swells and relaxes back.
            float flare = FlareEnvelope();

            // Nothing in flight and nothing left to apply: skip the easing block.
            if (_size == _targetSize && _lightBase == _targetLight && _flicker == _targetFlicker && flare <= 0f)
            {
                // Update skips only when both the size and the light already written are within
                // 0.003 of their current values.
                if (_appliedSize >= 0f && Mathf.Abs(_size - _appliedSize) <= 0.003f)
                {
                    // A flame that looks out should have 0 light written, so 0 is the value
                    // compared here.
                    if (Mathf.Abs((LooksOut ? 0f : _lightBase) - _appliedLight) <= 0.003f) return;
                }
            }

            float step = Time.deltaTime * FadePerSecond;
            _size = Mathf.MoveTowards(_size, _targetSize, step);
            _lightBase = Mathf.MoveTowards(_lightBase, _targetLight, step);
            // Flicker eases at 1 per second, faster than size and light.
            _flicker = Mathf.MoveTowards(_flicker, _targetFlicker, Time.deltaTime);

            // Example: RefuelFlare 0.5 at the top of the envelope makes effSize 1.5 times the
            // eased size.
            float effect = Mathf.Clamp01(ModConfig.RefuelFlare.Value) * flare;
            _effSize = _size * (1f + effect);
            LightFactor = _lightBase * (1f + effect);

            // The 0.003 tolerance keeps unchanged values from being rewritten to the emitters and
            // lights every frame.
            if (Mathf.Abs(_effSize - _appliedSize) > 0.003f) ApplyParticles();
            if (Mathf.Abs(LightOut - _appliedLight) > 0.003f) ApplyLights();
        }

        // How much the scale is pushed up after a refuel, 0 to 1. A quarter of
        // a second up, then held and let back down over RefuelFlareTime.
        private float FlareEnvelope()
        {
            // Example with RefuelFlareTime 4: hold is 2.5 and fall is 1.5. The envelope rises over
            // 0.25 s, stays at 1 until 2.75 s, and reaches 0 at 4.25 s.
            float t = Time.time - _flareStart;
            if (t < 0f) return 0f;
            float total = Mathf.Max(0.5f, ModConfig.RefuelFlareTime.Value);
            float hold = total * 0.625f;
            float fall = Mathf.Max(0.1f, total * 0.375f);

            if (t < FlareAttack) return t / FlareAttack;
            t -= FlareAttack;
            if (t < hold) return 1f;
            return Mathf.Clamp01(1f - (t - hold) / fall);
        }

        private static void AddRoot(List<GameObject> roots, GameObject g)
        {
            // The enabled objects can be the same GameObject, and a duplicate root would be
            // scanned twice.
            if (g != null && !roots.Contains(g)) roots.Add(g);
        }

        private void Gather()
        {
            _gathered = true;
            _fp = GetComponent<Fireplace>();
            if (_fp == null) return;

            // Read by reflection. A null view makes ReadStrength treat the fire as full and makes
            // PollFuel do nothing.
            _nview = NviewField != null ? NviewField.GetValue(_fp) as ZNetView : null;

            var roots = new List<GameObject>();
            AddRoot(roots, _fp.m_enabledObject);
            AddRoot(roots, _fp.m_enabledObjectHigh);
            AddRoot(roots, _fp.m_enabledObjectLow);

            var seenPs = new HashSet<ParticleSystem>();
            var seenLights = new HashSet<Light>();
            var flickerLights = new HashSet<Light>();

            foreach (GameObject root in roots)
            {
                // Flicker lights are collected before the Light pass, so each light in this root
                // is already classified when it is recorded.
                foreach (LightFlicker lf in root.GetComponentsInChildren<LightFlicker>(true))
                {
                    // Keyed weakly, so the static table does not keep the light alive.
                    LightOwners.Remove(lf);
                    LightOwners.Add(lf, this);

                    Light lfLight = lf.GetComponent<Light>();
                    if (lfLight != null) flickerLights.Add(lfLight);
                }

                foreach (Light light in root.GetComponentsInChildren<Light>(true))
                {
                    // Roots may nest or share children, and the sets stop one light or system from
                    // being recorded twice.
                    if (!seenLights.Add(light)) continue;
                    bool flicker = flickerLights.Contains(light);
                    _lights.Add(new LightInfo
                    {
                        Light = light,
                        Range = light.range,
                        Intensity = light.intensity,
                        Flicker = flicker
                    });
                }

                foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>(true))
                {
                    if (!seenPs.Add(ps)) continue;
                    // Smoke systems are never scaled, so the smoke stays as it is while the flame
                    // shrinks.
                    if (ps.name.IndexOf("smok", StringComparison.OrdinalIgnoreCase) >= 0) continue;

                    // The current values are taken as the originals, so Gather has to run before
                    // anything is scaled.
                    var main = ps.main;
                    _ps.Add(new PsInfo
                    {
                        Ps = ps,
                        Size3D = main.startSize3D,
                        SizeX = main.startSizeXMultiplier,
                        SizeY = main.startSizeYMultiplier,
                        SizeZ = main.startSizeZMultiplier,
                        Speed = main.startSpeedMultiplier,
                        Rate = ps.emission.rateOverTimeMultiplier
                    });
                }
            }
        }

        private void PollFuel()
        {
            if (Time.time < _nextFuelPoll) return;
            // Fuel is read at most every 0.5 seconds.
            _nextFuelPoll = Time.time + 0.5f;
            if (_nview == null || !_nview.IsValid()) return;
            float cur = _nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
            // Only a rise of more than 0.5 between polls starts a flare. Example: 3.0 to 4.0
            // flares, while a drift of 3.0 to 3.2 does not.
            if (_lastFuel >= 0f && cur > _lastFuel + 0.5f && ModConfig.FlamesActive) _flareStart = Time.time;
            _lastFuel = cur;
        }

        private float ReadStrength()
        {
            // Infinite fuel, or no usable network view, counts as a full flame.
            if (_fp.m_infiniteFuel) return 1f;
            if (_nview == null || !_nview.IsValid()) return 1f;
            // Example: fuel 3 of a maximum of 10 gives 0.3; the 0.01 floor keeps a zero maximum
            // from dividing by zero.
            return Mathf.Clamp01(_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) / Mathf.Max(0.01f, _fp.m_maxFuel));
        }

        // Works out the flame's target size, light and flicker from the fuel
        // and the weather, and whether it should look out.
        private void Evaluate()
        {
            Player p = Player.m_localPlayer;
            // With no local player, a fire never counts as far.
            if (p != null && (p.transform.position - transform.position).sqrMagnitude > FarRange * FarRange)
            {
                _far = true;
                return;
            }
            if (_far)
            {
                _far = false;
                // Coming back into range snaps the flame to its state instead of animating from
                // values that may be stale.
                _first = true;
            }

            // The time since the last evaluation, zero on the first and
            // clamped so a hitch cannot dry a fire out in one step.
            float dt = _lastEval < 0f ? 0f : Mathf.Clamp(Time.time - _lastEval, 0f, RainDrySeconds);
            _lastEval = Time.time;

            if (!ModConfig.FlamesActive)
            {
                // Disabled features clear every soak, blowout and out state and return the targets
                // to the vanilla look.
                Blown = false;
                _wet = 0f;
                _rainOut = false;
                LooksOut = false;
                RemoveOutLook();
                _targetSize = 1f;
                _targetLight = 1f;
                _targetFlicker = 1f;
            }
            else
            {
                float strength = ReadStrength();
                float mix = Mathf.Clamp01(ModConfig.FlameEffect.Value);
                float sHi = Mathf.Clamp(ModConfig.DwindleStart.Value, 0.05f, 1f);
                // sLo is kept at least 0.01 below sHi. Example: DwindleStart 0.5, DwindleEnd 0.1
                // and strength 0.3 give dw 0.5.
                float sLo = Mathf.Clamp(ModConfig.DwindleEnd.Value, 0f, sHi - 0.01f);
                float dw = Mathf.InverseLerp(sLo, sHi, strength);

                // Size only - the fire's fuel is not touched.
                float target = Mathf.Lerp(1f, Mathf.Lerp(Mathf.Clamp(ModConfig.WeakFlameSize.Value, 0.1f, 1f), Mathf.Max(1f, ModConfig.FullFlameBoost.Value), dw), mix);
                // And how much light it lets off.
                float targetLight = Mathf.Lerp(1f, Mathf.Lerp(Mathf.Clamp(ModConfig.WeakFlameLight.Value, 0.05f, 1f), Mathf.Max(1f, ModConfig.FullFlameLight.Value), dw), mix);

                // A change of the blown state has to hold for a moment first,
                // so a flame near the threshold does not flip back and forth.
                bool wasBlown = Blown;

                bool blown = ComputeWeather(dw, dt);
                // Example: a flip at 10 s means a differing result at 12 s is discarded and one at
                // 14.5 s is taken.
                if (blown != wasBlown && Time.time - _lastBlownChange < BlownMinHold) blown = wasBlown;
                Blown = blown;
                if (Blown != wasBlown) _lastBlownChange = Time.time;

                // A lower flame is smaller and lets off less light.
                if (Blown)
                {
                    target *= BlownSize;
                    targetLight *= BlownLight;
                }
                else if (WindLevel > 0f)
                {
                    // Ramps between the flame's own and the blowout's look.
                    float shrink = WindLevel * Mathf.Clamp01(ModConfig.WindFlameShrink.Value);
                    // Example: WindLevel 0.5 with WindFlameShrink 1 scales size by 0.625 and light
                    // by 0.76.
                    target *= Mathf.Lerp(1f, BlownSize, shrink);
                    targetLight *= Mathf.Lerp(1f, BlownLight, shrink * 0.6f);
                }

                if (_wet > 0.001f)
                {
                    // At full soak, size falls to 0.08 and light to 0.06 of their values.
                    target *= Mathf.Lerp(1f, RainOutSize, _wet);
                    targetLight *= Mathf.Lerp(1f, RainOutLight, _wet);
                }

                // Fully drowned counts as out, with a gap before it counts as
                // lit again.
                if (!_rainOut && _wet >= 0.97f) _rainOut = true;
                else if (_rainOut && _wet <= 0.85f) _rainOut = false;

                // A blowout hides the flame only on a fire without its own
                // low-burn state.
                bool noLowBurn = _fp.m_enabledObjectLow == null || _fp.m_enabledObjectHigh == null;
                // The hide also needs a fire that cannot be turned off and a BlowoutMode other
                // than Off.
                bool shouldHide = Blown && noLowBurn && !_fp.m_canTurnOff && ModConfig.BlowoutMode.Value != "Off";

                bool prevOut = LooksOut;
                LooksOut = _rainOut || shouldHide;
                // The out look is applied or removed only on a change, and the UpdateState patch
                // re-applies it after vanilla refreshes the fire.
                if (LooksOut != prevOut)
                {
                    if (LooksOut) ApplyOutLook();
                    else RemoveOutLook();
                }

                // The strongest of low fuel, a blowout (0.85) and wetness drives the flicker.
                // Example: dw 0.2 with a dry, unblown flame gives 0.8.
                float dip = Mathf.Max(Mathf.Max(1f - dw, Blown ? 0.85f : 0f), _wet);
                // Example: LowFuelFlicker 3, dip 0.8 and FlameEffect 1 give a target of 2.6.
                _targetFlicker = Mathf.Lerp(1f, Mathf.Max(1f, ModConfig.LowFuelFlicker.Value), dip * mix);
                // The floors keep the size and light targets above zero even when every factor
                // stacks.
                _targetSize = Mathf.Max(0.03f, target);
                _targetLight = Mathf.Max(0.02f, targetLight);
            }

            // First sight of a fire already in this state is by a player
            // joining or coming close, and should not animate.
            if (_first)
            {
                _first = false;
                _size = _targetSize;
                _lightBase = _targetLight;
                _flicker = _targetFlicker;
                LightFactor = _targetLight;
            }
        }

        /// <summary>
        /// Matches on lowercase substrings of the object's name.
        /// </summary>
        private static bool NameKept(string n)
        {
            n = n.ToLowerInvariant();
            return n.Contains("smok") || n.Contains("wisp") || n.Contains("puff")
                || n.Contains("ember") || n.Contains("steam");
        }

        // Hides the flame's renderers and, where the fire has no low-burn
        // state, shows its empty object.
        internal void ApplyOutLook()
        {
            if (_fp == null) return;

            // With a low-burn state only that state's flame is hidden;
            // otherwise everything is.
            bool lowBurn = _fp.m_enabledObjectLow != null && _fp.m_enabledObjectHigh != null;
            // _outShown limits the renderer scan to once per out period, while the empty object
            // below is re-shown on every call.
            if (!_outShown)
            {
                _outShown = true;
                List<GameObject> roots = new List<GameObject>();
                if (lowBurn) AddRoot(roots, _fp.m_enabledObjectLow);
                else
                {
                    AddRoot(roots, _fp.m_enabledObject);
                    AddRoot(roots, _fp.m_enabledObjectHigh);
                    AddRoot(roots, _fp.m_enabledObjectLow);
                }
                Transform empty = _fp.m_emptyObject != null ? _fp.m_emptyObject.transform : null;

                foreach (GameObject root in roots)
                {
                    var all = root.GetComponentsInChildren<ParticleSystemRenderer>(true);
                    foreach (ParticleSystemRenderer psr in all)
                    {
                        if (psr == null) continue;
                        // Everything under the empty object stays.
                        if (empty != null && psr.transform.IsChildOf(empty)) continue;
                        // A low-burn state keeps its smoke and embers.
                        if (lowBurn && NameKept(psr.gameObject.name)) continue;
                        // Only renderers that were enabled are recorded, so RemoveOutLook never
                        // turns on one that vanilla had off.
                        if (!psr.enabled) continue;
                        psr.enabled = false;
                        _hiddenPs.Add(psr);
                    }
                }
                // Forces the next Update to write the light, which is now 0.
                _appliedLight = -1f;
            }

            if (!lowBurn && _fp.m_emptyObject != null) _fp.m_emptyObject.SetActive(true);
        }

        // Re-enables every renderer the out look disabled and hides the empty
        // object again while the fire burns.
        internal void RemoveOutLook()
        {
            if (!_outShown) return;
            _outShown = false;
            foreach (ParticleSystemRenderer psr in _hiddenPs)
            {
                if (psr != null) psr.enabled = true;
            }
            _hiddenPs.Clear();
            // So the next update rewrites the light at once.
            _appliedLight = -1f;

            // The empty object is hidden again only when vanilla reports the fire burning.
            if (_fp != null && _fp.m_emptyObject != null && _fp.IsBurning())
            {
                _fp.m_emptyObject.SetActive(false);
            }
        }

        private bool _outShown;

        /// <summary>
        /// Lights read 0 while the flame looks out, so the fire goes dark with it.
        /// </summary>
        public float LightOut { get { return LooksOut ? 0f : LightFactor; } }

        private void RefreshCover()
        {
            CachedCover(_fp);
        }

        // The cover is rechecked every CoverRecheck seconds or so, also for
        // Fireplace_CheckWet_FlamePatch.
        internal float CachedCover(Fireplace fp)
        {
            if (Time.time >= _coverNext)
            {
                _coverNext = Time.time + CoverRecheck + UnityEngine.Random.Range(0f, 5f);
                // Measured at the fireplace's cover-check offset; this fills both the cover
                // fraction and the roof flag.
                Cover.GetCoverForPoint(fp.transform.position + Vector3.up * fp.m_coverCheckOffset, out _cover, out _underRoof, 0.5f);
            }
            return _cover;
        }

        private void DryOff(float dt)
        {
            // Example: wet 0.5 after 6 seconds becomes 0.3.
            if (_wet > 0f) _wet = Mathf.Max(0f, _wet - dt / RainDrySeconds);
        }

        // flameLvl: the flame's own level, for the threshold.
        private bool ComputeWeather(float flameLvl, float dt)
        {
            WindLevel = 0f;

            // The name check runs once, and its result is cached in _sealed.
            if (_sealed == 0)
            {
                string pn = name;
                bool seal = pn.IndexOf("jackoturnip", StringComparison.OrdinalIgnoreCase) >= 0
                         || pn.IndexOf("snowlantern", StringComparison.OrdinalIgnoreCase) >= 0;
                _sealed = seal ? 1 : 2;
            }

            // A closed lantern is untouched by the wind and by the rain.
            if (_sealed == 1) { _wet = 0f; return false; }

            // Wind matters when either the blowout or the wind shrink is on.
            bool blowout = ModConfig.BlowoutMode.Value != "Off" || ModConfig.WindFlameShrink.Value > 0f;
            bool rainShrink = ModConfig.RainFlameShrink.Value;

            if (!blowout && !rainShrink) { _wet = 0f; return false; }
            // A fire that is not burning has nothing to react.
            if (_nview == null || !_nview.IsValid() || !_fp.IsBurning()) { _wet = 0f; return false; }
            EnvMan env = EnvMan.instance;
            // Without an EnvMan, wet is left as it is.
            if (env == null) return false;

            float wind = env.GetWindIntensity();
            float lvl = Mathf.Clamp01(flameLvl);

            // A weak fire blows out at the configured lower wind, a full
            // flame at the vanilla limit.
            float wEff = Mathf.Lerp(Mathf.Min(ModConfig.WeakFireBlowoutWind.Value, VanillaBlowoutWind), VanillaBlowoutWind, lvl);

            // A blown flame comes back only a little below the limit.
            if (Blown) wEff -= BlownHysteresis;

            // The shrink starts at the configured wind, always below the blowout.
            float wShrink = Mathf.Min(ModConfig.WindFlameStart.Value, wEff - BlownHysteresis);

            bool soaking = rainShrink && EnvMan.IsWet();
            bool blowingOut = blowout && wind >= wShrink;

            if (!blowingOut && !soaking) { DryOff(dt); return false; }

            // Updates _underRoof and _cover, which the next steps read.
            RefreshCover();

            // Rain soaks a flame in the open; a weak flame soaks through
            // faster, and the wind drives the rain in.
            if (soaking && !_underRoof)
            {
                float secs = Mathf.Max(20f, ModConfig.RainDwindleTime.Value);
                float weakBoost = Mathf.Lerp(2.5f, 1f, lvl);
                float gust = 1f + Mathf.Clamp01(wind);
                // Example: RainDwindleTime 60, lvl 0 and wind 0.5 add 2/60 × 2.5 × 1.5, which is
                // 0.125, per 2-second evaluation.
                _wet = Mathf.Min(1f, _wet + dt / secs * weakBoost * gust);
            }
            else DryOff(dt);

            // A covered fire neither shrinks nor blows out, although its wetness still counts.
            if (!blowingOut || _cover >= ExposedCover) return false;

            // How far over the shrink it is, towards the blowout.
            WindLevel = Mathf.Clamp01(Mathf.InverseLerp(wShrink, wEff, wind));

            // With BlowoutMode Off the wind can only shrink the flame, never blow it out.
            if (ModConfig.BlowoutMode.Value == "Off") return false;

            return wind >= wEff;
        }

        private void ApplyParticles()
        {
            _appliedSize = _effSize;
            // Size follows the factor fully, speed partly, and the emission
            // rate only half way and never below 0.3.
            float scale = _effSize;
            // Example: effSize 0.5 gives a speed factor of 0.7 and a rate factor of 0.75.
            float speedFactor = Mathf.Lerp(1f, _effSize, 0.6f);
            float rateFactor = Mathf.Max(0.3f, Mathf.Lerp(1f, _effSize, 0.5f));

            foreach (PsInfo info in _ps)
            {
                if (info.Ps == null) continue;

                var main = info.Ps.main;
                if (info.Size3D)
                {
                    main.startSizeXMultiplier = info.SizeX * scale;
                    main.startSizeYMultiplier = info.SizeY * scale;
                    main.startSizeZMultiplier = info.SizeZ * scale;
                }
                else
                {
                    main.startSizeMultiplier = info.SizeX * scale;
                }
                main.startSpeedMultiplier = info.Speed * speedFactor;

                var emission = info.Ps.emission;
                emission.rateOverTimeMultiplier = info.Rate * rateFactor;
            }
        }

        private void ApplyLights()
        {
            _appliedLight = LightOut;

            foreach (LightInfo info in _lights)
            {
                if (info.Light == null) continue;

                // Flicker lights get their intensity from the LightFlicker patch instead.
                if (!info.Flicker)
                {
                    // Always scaled from the captured original, so repeated writes do not
                    // compound.
                    info.Light.intensity = info.Intensity * LightOut;
                }
            }
        }

        /// <summary>
        /// Filled by Gather and read by the LightFlicker patch, keyed weakly like Owners.
        /// </summary>
        internal static readonly ConditionalWeakTable<LightFlicker, FireVisual> LightOwners =
            new ConditionalWeakTable<LightFlicker, FireVisual>();

        /// <summary>
        /// Original emitter values captured by Gather.
        /// </summary>
        private class PsInfo
        {
            public ParticleSystem Ps;
            public bool Size3D;
            public float SizeX, SizeY, SizeZ;
            public float Rate, Speed;
        }

        private class LightInfo
        {
            public Light Light;
            public float Range;
            public float Intensity;
            public bool Flicker;
        }

        // The flicker factor read by LightFlicker_CustomUpdate_FlamePatch.
        private float _flicker = 1f;
        private float _targetFlicker = 1f;
        /// <summary>
        /// Renderers the out look disabled, and the only ones RemoveOutLook turns back on.
        /// </summary>
        private readonly List<ParticleSystemRenderer> _hiddenPs = new List<ParticleSystemRenderer>();
    }

    /// <summary>
    /// Static state shared by all fireplaces for the whole session.
    /// </summary>
    internal static class FuelEffects
    {
        // Unless fuel-added particles are wanted, every fuel-added effect that
        // has particles but no sound is switched off, once per effect entry,
        // before the fireplace's Awake reads the list.
        internal static void Apply(Fireplace fp)
        {
            if (!ModConfig.FlamesActive || ModConfig.FuelAddedParticles.Value) return;

            // The entries are shared by every fireplace of a kind, so each is
            // looked at only once.
            EffectList list = fp.m_fuelAddedEffects;
            if (list == null || list.m_effectPrefabs == null) return;

            foreach (EffectList.EffectData data in list.m_effectPrefabs)
            {
                // Entries that are already disabled, or were looked at before, are skipped.
                if (data == null || data.m_prefab == null || !data.m_enabled || Done.Contains(data)) continue;
                Done.Add(data);
                bool hasPs = data.m_prefab.GetComponentsInChildren<ParticleSystem>(true).Length > 0;
                bool hasSfx = data.m_prefab.GetComponentsInChildren<ZSFX>(true).Length > 0;
                // Effects that carry a sound are kept, so refuelling still plays its sound.
                if (hasPs && !hasSfx) data.m_enabled = false;
            }
        }

        /// <summary>
        /// Holds every effect entry already examined, so later fireplaces of the same kind skip it.
        /// </summary>
        private static readonly HashSet<EffectList.EffectData> Done = new HashSet<EffectList.EffectData>();
    }
}
