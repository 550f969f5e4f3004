/*
 * Steers every smoke puff through a per-puff State that Tick creates on first sight and updates
 * every frame. Each frame Tick applies the cold-weather cap to vertical speed and eases the puff's
 * size. On a staggered recheck interval it casts a ring of fourteen rays (six tilted upward, eight
 * level) to decide whether the puff is cramped, under a ceiling, near an exit or free. Those flags
 * and the stored ray distances feed PickPath, FindExit and WindGate, and ApplyVelocity then writes
 * m_vel from rise, wind drift, spread and any chosen sideways path. VisualSize and the
 * fire-strength helpers expose the same state and strength to size and spawn-rate callers. The
 * buffers, caches and per-frame values are static and reused by every call, so calls must not
 * overlap.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RealisticSmokeRework
{
    /// <summary>
    /// Steers each smoke puff: it looks around itself with a ring of rays, climbs out of tight
    /// spots, follows an exit under a ceiling, and hands the puff to the wind once it is in the open.
    /// </summary>
    internal static class SmokeBrain
    {
        /// <summary>
        /// An upward cast that reaches the full 15 counts as open sky; callers compare against it
        /// with a 0.001 tolerance because Cast returns maxDist when nothing is hit.
        /// </summary>
        const float UpRayLength = 15f;
        /// <summary>
        /// Angles are measured from vertical: six rays tilted 45° at 60° spacing, then eight level
        /// rays at 90° and 45° spacing, all cast 8 units.
        /// </summary>
        const float TightAngle = 45f;
        const int TightCount = 6;
        const float WideAngle = 90f;
        const int WideCount = 8;
        const float RingLength = 8f;
        /// <summary>
        /// A hit closer than 1 marks a ray as cramped, and PickPath also refuses to walk along such
        /// a ray.
        /// </summary>
        const float CrampedDistance = 1f;
        /// <summary>
        /// Gate maps the level-ray distance in the wind's direction from 2 (wind fully blocked) to
        /// 6 (wind fully let through).
        /// </summary>
        const float GateStartDistance = 2f;
        /// <summary>
        /// A chosen sideways direction keeps pushing the puff for up to 2 seconds, fading linearly,
        /// even after the puff reaches open sky.
        /// </summary>
        const float HoldSeconds = 2f;
        const float GateFullDistance = 6f;
        /// <summary>
        /// The puff becomes Free only after three consecutive checks with open sky above.
        /// </summary>
        const int FreeAfterClearChecks = 3;
        /// <summary>
        /// Life fractions of the puff's ttl: tight checks run during the first half, level rays for
        /// the wind gate until 75%.
        /// </summary>
        const float UpTightCutoff = 0.5f;
        const float WideFreezeCutoff = 0.75f;
        /// <summary>
        /// Under cover, wind drift is cut to a tenth, and a cramped puff walks its path at 0.3 ×
        /// 0.5 = 0.15 units per second.
        /// </summary>
        const float RoomDriftFactor = 0.1f;
        const float CrampedPathFactor = 0.3f;
        const float PathSpeed = 0.5f;
        /// <summary>
        /// Wind influence ramps from EarlyWindEffect to full between life 0 and 0.45.
        /// </summary>
        const float CoolStart = 0f;
        const float CoolEnd = 0.45f;
        const float SpreadSpeed = 0.2f;
        const float SpreadWanderDegrees = 45f;
        /// <summary>
        /// Rise starts slowing at 70% of the cap height, and spread speed grows up to 1 + 1.5 = 2.5
        /// times once fully capped.
        /// </summary>
        const float CapSoftStart = 0.7f;
        const float CapBillowBoost = 1.5f;
        /// <summary>
        /// Moving less than 0.3 between checks counts as stuck.
        /// </summary>
        const float StuckDistance = 0.3f;
        const float IgnoreScanRadius = 2.5f;
        /// <summary>
        /// Four of the six tilted rays hitting within 6 counts as covered, which starts an updraft
        /// search even when the sky straight above is open.
        /// </summary>
        const float CoverDistance = 6f;
        const int CoverTightNeeded = 4;
        /// <summary>
        /// Exit probes start 1 below the ceiling, cast 8 sideways, and sample open sky at 1.5 and 3
        /// along each ray; results are cached for 1.5 seconds on a 1-unit grid.
        /// </summary>
        const float ExitBelowCeiling = 1f;
        const float ExitSideLength = 8f;
        const float ExitUpSampleNear = 1.5f;
        const float ExitUpSampleFar = 3f;
        const float ExitRecheckSeconds = 1.5f;
        const float ExitCell = 1f;
        /// <summary>
        /// Per-check easing factor that moves UpdraftAmount 40% of the way toward its target.
        /// </summary>
        const float UpdraftEase = 0.4f;
        const int ExitCacheMax = 256;
        const float WalkCeilingDistance = 0.75f;
        /// <summary>
        /// Bonus that favours the tilted rays in PickPath so climbing openings beat level ones.
        /// </summary>
        const float UpwardOpeningBonus = 0.6f;
        /// <summary>
        /// No updraft is granted before the puff is 1 second old.
        /// </summary>
        const float UpdraftDelaySeconds = 1f;

        /// <summary>
        /// Shared by all puffs, so puffs rising through the same cell under the same ceiling reuse
        /// one probe result.
        /// </summary>
        static readonly Dictionary<long, ExitResult> ExitCache = new Dictionary<long, ExitResult>();

        const int RayCount = 14;

        /// <summary>
        /// Ties each State to its Smoke object, so the state goes away with the puff and needs no
        /// cleanup.
        /// </summary>
        static readonly ConditionalWeakTable<Smoke, State> States = new ConditionalWeakTable<Smoke, State>();
        /// <summary>
        /// Scratch buffers for the non-allocating physics queries; hits beyond 16 or overlaps
        /// beyond 32 are not seen.
        /// </summary>
        static readonly RaycastHit[] Hits = new RaycastHit[16];
        static readonly Collider[] Overlaps = new Collider[32];
        /// <summary>
        /// Indices 0–5 are the tilted rays and 6–13 the level ones. RayDist holds only the
        /// distances of the puff measured last, so PickPath and WindGate must run in the same Tick
        /// right after the measuring.
        /// </summary>
        static readonly Vector3[] RayDir = new Vector3[RayCount];
        static readonly Vector2[] RayHoriz = new Vector2[RayCount];
        static readonly float[] RayDist = new float[RayCount];
        /// <summary>
        /// -2 marks the mask as not yet resolved; the Mask getter fills it on first use.
        /// </summary>
        static int _mask = -2;
        /// <summary>
        /// The ignored-name set is rebuilt whenever the config string differs from the one it was
        /// built from.
        /// </summary>
        static HashSet<string> _ignored;
        static string _ignoredSource;
        /// <summary>
        /// Caches per collider instance id whether its root object is ignored; emptied on rebuild
        /// or when it holds 4096 entries.
        /// </summary>
        static readonly Dictionary<int, bool> IgnoreCache = new Dictionary<int, bool>();
        const int IgnoreCacheMax = 4096;

        /// <summary>
        /// Strength of the fire a puff is about to be created for; read while its state is built.
        /// Negative when unknown.
        /// </summary>
        internal static float PendingStrength = -1f;

        /// <summary>
        /// The squeezed size reaches its floor over three checks or about three seconds, and
        /// regrows across the full range in four seconds.
        /// </summary>
        const float SqueezeSteps = 3f;
        const float SqueezeRegrowSeconds = 4f;

        /// <summary>
        /// Per-frame caches so that many puffs ticking in the same frame query the environment
        /// once.
        /// </summary>
        static int _wetFrame = -1;
        static bool _wetValue;
        static int _capFrame = -1;
        static float _capValue;

        /// <summary>
        /// Dir(45, 60i) gives the tilted rays and Dir(90, 45i) the level ones. RayHoriz keeps their
        /// normalized horizontal part, so level azimuth 0 becomes (0, 1) toward +z and azimuth 90
        /// becomes (1, 0) toward +x.
        /// </summary>
        static SmokeBrain()
        {
            // Six tilted rays, then eight level ones.
            for (int i = 0; i < TightCount; i++)
                RayDir[i] = Dir(TightAngle, 60f * i);
            for (int i = 0; i < WideCount; i++)
                RayDir[TightCount + i] = Dir(WideAngle, 45f * i);
            for (int i = 0; i < RayCount; i++)
                RayHoriz[i] = new Vector2(RayDir[i].x, RayDir[i].z).normalized;
        }

        static int Mask
        {
            get
            {
                if (_mask == -2)
                    _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
                return _mask;
            }
        }

        /// <summary>
        /// Reading this property first is what clears IgnoreCache after a config change, so stale
        /// answers from the old set are never returned.
        /// </summary>
        static HashSet<string> Ignored
        {
            get
            {
                string source = ModConfig.ExtraIgnoredObjectIds.Value;
                if (_ignored == null || source != _ignoredSource)
                {
                    _ignored = ModConfig.BuildIgnoredSet();
                    _ignoredSource = source;
                    IgnoreCache.Clear();
                }
                return _ignored;
            }
        }

        /// <summary>
        /// Takes the root object's name and cuts everything from "(Clone)" on, so "campfire(Clone)"
        /// becomes "campfire" before the set lookup.
        /// </summary>
        static string BaseName(Transform t)
        {
            string name = t.root.name;
            int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
            return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
        }

        static bool IsIgnored(Collider c)
        {
            // Ignored is read before the cache lookup so a changed config empties the cache first.
            HashSet<string> ignored = Ignored;
            int id = c.GetInstanceID();
            if (IgnoreCache.TryGetValue(id, out bool result))
                return result;
            result = ignored.Contains(BaseName(c.transform));
            if (IgnoreCache.Count >= IgnoreCacheMax)
                IgnoreCache.Clear();
            IgnoreCache[id] = result;
            return result;
        }

        /// <summary>
        /// Returns the distance to the nearest hit whose collider is not ignored, or maxDist when
        /// every hit is ignored or nothing is hit. The hits come back unsorted, so every entry is
        /// scanned.
        /// </summary>
        static float Cast(Vector3 origin, Vector3 dir, float maxDist)
        {
            int count = Physics.RaycastNonAlloc(origin, dir, Hits, maxDist, Mask, QueryTriggerInteraction.Ignore);
            float nearest = maxDist;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = Hits[i];
                if (hit.distance < nearest && !IsIgnored(hit.collider))
                    nearest = hit.distance;
            }
            return nearest;
        }

        /// <summary>
        /// Tilt is measured from straight up and azimuth from +z toward +x, so Dir(0, a) points
        /// straight up whatever a is.
        /// </summary>
        static Vector3 Dir(float tiltDeg, float azimuthDeg)
        {
            float tilt = tiltDeg * Mathf.Deg2Rad;
            float az = azimuthDeg * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(tilt) * Mathf.Sin(az), Mathf.Cos(tilt), Mathf.Sin(tilt) * Mathf.Cos(az));
        }
        static float Gate(float dist)
        {
            // Example: a wall 4 away gives InverseLerp 0.5 and SmoothStep 0.5, so half the wind
            // drift gets through.
            return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(GateStartDistance, GateFullDistance, dist));
        }

        /// <summary>
        /// With no environment instance, the default result has Has false, and every caller treats
        /// that as no wind.
        /// </summary>
        static WindInfo ReadWind()
        {
            EnvMan env = EnvMan.instance;
            if (env == null)
                return default(WindInfo);
            return new WindInfo
            {
                Has = true,
                Dir = env.GetWindDir(),
                Force = env.GetWindForce(),
                Intensity = env.GetWindIntensity()
            };
        }

        /// <summary>
        /// A weak fire multiplies spawning by Lerp(1, WeakFireSpawnBoost, effect) and a full fire
        /// by 1, both times 1 + 0.25·effect. With effect 1 and boost 3 that is 3.75 versus 1.25.
        /// Negative strength clamps to level 0 and gets the weak-fire value.
        /// </summary>
        internal static float SpawnFactor(float strength)
        {
            float effect = Mathf.Clamp01(ModConfig.FireSizeEffect.Value);
            return Mathf.Lerp(Mathf.Lerp(1f, Mathf.Max(1f, ModConfig.WeakFireSpawnBoost.Value), effect), 1f, FireLevel(strength))
                 * (1f + 0.25f * effect);
        }

        /// <summary>0 for a weak fire, 1 for a full one, read off its strength.</summary>
        static float FireLevel(float strength)
        {
            // Strength 0.1 maps to 0 and 1 to 1, then raised to the power 1.5: strength 0.55 gives
            // level 0.5 and 0.354.
            float level = Mathf.Clamp01((strength - 0.1f) / 0.9f);
            return level * Mathf.Sqrt(level);
        }

        internal static float FireSizeScale(float strength)
        {
            // Unknown strength leaves puffs at full size; otherwise weak fires shrink toward
            // WeakFirePuffSize, clamped to 0.03–1 and scaled by the effect setting.
            if (strength < 0f) return 1f;
            float effect = Mathf.Clamp01(ModConfig.FireSizeEffect.Value);
            return Mathf.Lerp(Mathf.Lerp(1f, Mathf.Clamp(ModConfig.WeakFirePuffSize.Value, 0.03f, 1f), effect), 1f, FireLevel(strength));
        }

        internal static float RiseFactor(float strength)
        {
            // Weak fires rise at WeakFireRiseSpeed (clamped to 0.1–1), and full fires rise 1 +
            // 0.25·effect times faster.
            if (strength < 0f) return 1f;
            float effect = Mathf.Clamp01(ModConfig.FireSizeEffect.Value);
            return Mathf.Lerp(Mathf.Lerp(1f, Mathf.Clamp(ModConfig.WeakFireRiseSpeed.Value, 0.1f, 1f), effect), 1f + 0.25f * effect, FireLevel(strength));
        }

        public static float VisualSize(float baseSize, Smoke s)
        {
            // Falls back to the base size when the mod is off or before the puff has a state.
            if (!ModConfig.Enabled.Value) return baseSize;
            if (!States.TryGetValue(s, out State state)) return baseSize;

            float life = Mathf.Clamp01(state.Age / Mathf.Max(0.01f, state.Ttl));
            float expand = 0f;
            if (state.Released)
            {
                // Expansion begins at the release point, but no earlier than 25% of life, and
                // eases out as 1 - (1 - t)². Released at life 0.1, the start moves to 0.25, and at
                // life 0.625 t is 0.5 and expand is 0.75.
                float t = Mathf.Clamp01(Mathf.InverseLerp(Mathf.Max(0.25f, state.ReleaseLife), 1f, life));
                expand = 1f - (1f - t) * (1f - t);
            }
            float expansion = Mathf.Lerp(1f, Mathf.Max(1f, ModConfig.SmokeExpansion.Value), expand);

            float emerge = 1f;
            float start = Mathf.Clamp(ModConfig.EmergeStartSize.Value, 0.1f, 1f);
            if (start < 1f)
            {
                // Full-size fires start at EmergeStartSize; smaller FireSize pulls the start
                // toward 1, so weak fires' puffs emerge with less growth.
                start = Mathf.Lerp(1f, start, Mathf.Clamp01(state.FireSize));
                float u = Mathf.Clamp01(state.Age / Mathf.Max(0.2f, ModConfig.EmergeTime.Value));
                emerge = Mathf.Lerp(start, 1f, 1f - (1f - u) * (1f - u));
            }
            // Every factor multiplies: random size, expansion, emergence, squeeze, fire size and
            // the global multiplier, with the last floored at 0.1.
            return baseSize * state.SizeMul * expansion * emerge * state.Size * state.FireSize
                 * Mathf.Max(0.1f, ModConfig.SmokeSizeMultiplier.Value);
        }

        static float SqueezeFloor()
        {
            return Mathf.Clamp(ModConfig.FluePuffSize.Value, 0.2f, 1f);
        }

        /// <summary>
        /// Each squeezing check lowers the target by a third of the range: with floor 0.4 it goes 1
        /// → 0.8 → 0.6 → 0.4. Any check without squeezing resets the target to 1 at once;
        /// UpdateSqueeze sets how fast the size follows.
        /// </summary>
        static void SqueezeCheck(State st, bool squeezing)
        {
            float floor = SqueezeFloor();
            if (squeezing && floor < 1f)
            {
                st.SizeTarget = Mathf.Max(floor, st.SizeTarget - (1f - floor) / SqueezeSteps);
                return;
            }
            st.SizeTarget = 1f;
        }

        static void UpdateSqueeze(State st, float age)
        {
            // The step is clamped to 0–0.5 seconds, so a long gap between ticks cannot snap the
            // size across its whole range.
            float dt = Mathf.Clamp(age - st.LastSizeAge, 0f, 0.5f);
            st.LastSizeAge = age;
            float floor = SqueezeFloor();
            float target = Mathf.Clamp(st.SizeTarget, floor, 1f);
            float range = 1f - floor;
            // Shrinks at range/3 per second and regrows at range/4 per second.
            float step = (target < st.Size ? range / SqueezeSteps : range / SqueezeRegrowSeconds) * dt;
            st.Size = Mathf.Clamp(Mathf.MoveTowards(st.Size, target, step), floor, 1f);
            // Scales the puff's own sphere collider along with its size, writing only changes
            // above 0.0005 to avoid needless updates.
            if (st.OwnSphere != null && st.BaseRadius > 0f)
            {
                float radius = st.BaseRadius * st.Size;
                if (Mathf.Abs(st.OwnSphere.radius - radius) > 0.0005f)
                    st.OwnSphere.radius = radius;
            }
        }

        /// <summary>
        /// Reads PendingStrength at creation time, so the caller must set it before the first
        /// InitialRise or Tick for that puff. The random first NextCheck staggers puffs so their
        /// ray casts spread across frames.
        /// </summary>
        static State NewState()
        {
            float speedVar = Mathf.Clamp(ModConfig.RiseSpeedVariance.Value, 0f, 0.5f);
            float sizeVar = Mathf.Clamp(ModConfig.PuffSizeVariance.Value, 0f, 0.6f);
            return new State
            {
                Size = 1f,
                SizeTarget = 1f,
                NextCheck = UnityEngine.Random.Range(0f, ModConfig.RecheckInterval.Value),
                SpeedMul = (1f + UnityEngine.Random.Range(-speedVar, speedVar)) * RiseFactor(PendingStrength),
                SizeMul = 1f + UnityEngine.Random.Range(-sizeVar, sizeVar),
                FireSize = FireSizeScale(PendingStrength),
                Phase1 = UnityEngine.Random.Range(0f, 6.2832f),
                Phase2 = UnityEngine.Random.Range(0f, 6.2832f)
            };
        }

        public static float InitialRise(Smoke s)
        {
            // Creates the state if needed, so the rise speed already includes this puff's random
            // and fire-strength factors.
            State st = States.GetValue(s, _ => NewState());
            return Mathf.Max(0f, ModConfig.RiseSpeed.Value) * st.SpeedMul;
        }

        public static void Tick(Smoke s, float age)
        {
            State st = States.GetValue(s, _ => NewState());
            // One-time capture of the collider, its unscaled radius, the spawn height and the
            // starting rise, taken before UpdateSqueeze changes the radius.
            if (!st.Init)
            {
                st.Init = true;
                st.Own = s.GetComponent<Collider>();
                st.OwnSphere = st.Own as SphereCollider;
                if (st.OwnSphere != null)
                    st.BaseRadius = st.OwnSphere.radius;
                st.LastSizeAge = age;
                st.SpawnY = s.transform.position.y;
                st.BaseY = Mathf.Max(0f, ModConfig.RiseSpeed.Value) * st.SpeedMul;
                // Random horizontal spread direction with length 0.5–1; it wanders on each check
                // below.
                st.Spread = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(0.5f, 1f);
            }
            st.Age = age;
            // Floored at 0.01 so the life fraction stays finite.
            st.Ttl = Mathf.Max(0.01f, s.m_ttl);

            // Runs every frame: between checks only the vertical speed is recomputed from BaseY,
            // the rise ApplyVelocity stored last, while the horizontal velocity is kept.
            float cap = CapHeight();
            if (cap > 0f)
            {
                Vector3 vel = s.m_vel;
                vel.y = st.BaseY * CapRise(s.transform.position.y - st.SpawnY, cap);
                s.m_vel = vel;
            }
            UpdateSqueeze(st, age);

            // Everything below runs only once per recheck interval, floored at 0.2 seconds.
            if (age < st.NextCheck) return;
            st.NextCheck = age + Mathf.Max(0.2f, ModConfig.RecheckInterval.Value);

            // Let the spread direction wander a little each check.
            float wander = UnityEngine.Random.Range(-SpreadWanderDegrees, SpreadWanderDegrees) * Mathf.Deg2Rad;
            float cos = Mathf.Cos(wander);
            float sin = Mathf.Sin(wander);
            Vector2 spreadDir = st.Spread.normalized;
            // The length jitters by ±0.2 within 0.3–1, then the direction is rotated by the wander
            // angle.
            float spreadLen = Mathf.Clamp(st.Spread.magnitude + UnityEngine.Random.Range(-0.2f, 0.2f), 0.3f, 1f);
            st.Spread = new Vector2(spreadDir.x * cos - spreadDir.y * sin, spreadDir.x * sin + spreadDir.y * cos) * spreadLen;

            float life = age / st.Ttl;
            Vector3 pos = s.transform.position;
            // Puffs far from the local player skip all ray work; tight checks stop at half life or
            // once the puff is Free, and level rays at 75%.
            bool far = IsFar(pos);
            bool tight = !far && !st.Free && life < UpTightCutoff;
            bool wide = !far && !st.Free && life < WideFreezeCutoff;
            WindInfo wind = ReadWind();

            if (!far && !st.Free)
                IgnoreNearbyPassThroughs(st, pos);

            // Far puffs are treated as open and uncramped, so ApplyVelocity uses the open-air
            // branch for them.
            if (far)
            {
                st.UpClear = true;
                st.Cramped = false;
            }

            if (tight)
            {
                float upDist = Cast(pos, Vector3.up, UpRayLength);
                st.UpClear = upDist >= UpRayLength - 0.001f;
                // Counts consecutive open-sky checks; any blocked check resets the count.
                st.ClearCount = st.UpClear ? st.ClearCount + 1 : 0;

                int cramped = 0;
                int covered = 0;
                for (int i = 0; i < TightCount; i++)
                {
                    float d = Cast(pos, RayDir[i], RingLength);
                    RayDist[i] = d;
                    if (d < CrampedDistance) cramped++;
                    if (d < CoverDistance) covered++;
                }
                int crampedWide = MeasureWide(pos);
                // Cramped needs more than 7 of the 14 rays, tilted and level, blocked within 1.
                st.Cramped = cramped + crampedWide > 7;

                // Searches for an updraft when there is a ceiling above or when at least four
                // tilted rays find cover.
                bool lookForUpdraft = !st.UpClear || covered >= CoverTightNeeded;
                bool hasUpdraft = false;
                Vector2 exitDir = Vector2.zero;
                if (lookForUpdraft && ModConfig.UpdraftStrength.Value > 0f)
                {
                    // Covered but with open sky straight up, the updraft goes straight up, with no
                    // sideways exit direction.
                    if (st.UpClear)
                    {
                        hasUpdraft = true;
                    }
                    else
                    {
                        ExitResult exit = FindExit(pos, upDist);
                        hasUpdraft = exit.Has;
                        exitDir = exit.Dir;
                    }
                }
                // The updraft is withheld while cramped and during the first second of the puff's
                // life.
                st.Updraft = hasUpdraft && !st.Cramped && age >= UpdraftDelaySeconds;
                st.ExitDir = st.Updraft ? exitDir : Vector2.zero;

                // Free is never cleared once set, so later checks skip the tight branch for this
                // puff.
                if (st.ClearCount >= FreeAfterClearChecks && !st.Cramped && !hasUpdraft)
                    st.Free = true;

                // The first uncramped check releases the puff; ReleaseLife sets where VisualSize
                // starts expanding it.
                if (!st.Released && !st.Cramped)
                {
                    st.Released = true;
                    st.ReleaseLife = life;
                }

                // Stuck means the puff moved less than 0.3 since the previous tight check while
                // under a ceiling.
                bool stuck = st.HasSqueezeLastPos && !st.UpClear && !st.Free
                          && (pos - st.SqueezeLastPos).magnitude < StuckDistance;
                st.SqueezeLastPos = pos;
                st.HasSqueezeLastPos = true;
                SqueezeCheck(st, st.Cramped || stuck);

                if (!st.UpClear)
                {
                    // An exit direction from FindExit overrides the ray PickPath chose.
                    PickPath(st, pos, wind);
                    if (st.Updraft && st.ExitDir.sqrMagnitude > 1e-06f)
                        st.PathDir = st.ExitDir;
                    // Only walk sideways while pressed up against the ceiling.
                    if (upDist >= WalkCeilingDistance && !stuck)
                    {
                        st.PathDir = Vector2.zero;
                        st.Chosen = -1;
                    }
                    // A valid path refreshes the hold, so the push lasts two seconds after the
                    // last sideways choice.
                    if (st.PathDir.sqrMagnitude > 1e-06f)
                    {
                        st.HoldDir = st.PathDir;
                        st.HoldUntil = Time.time + HoldSeconds;
                    }
                }
                else
                {
                    st.PathDir = Vector2.zero;
                    st.Chosen = -1;
                }
            }
            else if (wide)
            {
                // Between half and three-quarters of life only the level rays are refreshed, since
                // WindGate still reads them.
                MeasureWide(pos);
            }

            // A puff that never had an uncramped tight check is released once its tight window
            // ends.
            if (!st.Released && !tight)
            {
                st.Released = true;
                st.ReleaseLife = life;
            }
            // Outside the tight window the squeeze target returns to full size and the updraft
            // flag is dropped, so UpdraftAmount eases back down.
            if (!tight)
            {
                st.SizeTarget = 1f;
                st.Updraft = false;
            }
            // After 75% of life the gate keeps its last value.
            if (wide)
                st.Gate = WindGate(wind);

            ApplyVelocity(s, st, life, wind);
        }

        static ExitResult FindExit(Vector3 pos, float upDist)
        {
            float ceilingY = pos.y + upDist;
            // Keys on the puff's 1-unit grid cell and on the ceiling height in half-unit steps, so
            // puffs under different ceilings do not share a result.
            long key = Mathf.FloorToInt(pos.x / ExitCell) * 73856093L
                     ^ Mathf.FloorToInt(pos.z / ExitCell) * 19349663L
                     ^ Mathf.FloorToInt(ceilingY * 2f) * 83492791L;
            if (ExitCache.TryGetValue(key, out ExitResult cached) && cached.Expires > Time.time)
                return cached;

            // Probes start 1 below the ceiling, or at the puff itself when the ceiling is closer
            // than that.
            Vector3 origin = pos + Vector3.up * Mathf.Max(0f, upDist - ExitBelowCeiling);
            // A failed search is cached too, so a closed space is not reprobed for 1.5 seconds.
            ExitResult result = new ExitResult { Has = false, Dir = Vector2.zero, Expires = Time.time + ExitRecheckSeconds };
            float best = -1f;
            for (int i = 0; i < WideCount; i++)
            {
                Vector3 dir = RayDir[TightCount + i];
                float dist = Cast(origin, dir, ExitSideLength);
                // A side ray that hits nothing within 8 scores 1. Otherwise a clear spot with open
                // sky above scores 0.5 at 1.5 along and 0.45 at 3 along. The strict comparison
                // keeps the first ray among equal scores.
                if (dist >= ExitSideLength - 0.001f)
                {
                    if (1f > best)
                    {
                        best = 1f;
                        result.Has = true;
                        result.Dir = RayHoriz[TightCount + i];
                    }
                    continue;
                }
                for (int sample = 0; sample < 2; sample++)
                {
                    float along = sample == 0 ? ExitUpSampleNear : ExitUpSampleFar;
                    // A sample point needs at least 0.3 of free ray beyond it, so it never sits
                    // inside the wall the ray hit.
                    if (dist < along + 0.3f) break;
                    Vector3 point = origin + dir * along;
                    if (!Physics.CheckSphere(point, 0.2f, Mask, QueryTriggerInteraction.Ignore)
                        && Cast(point, Vector3.up, UpRayLength) >= UpRayLength - 0.001f)
                    {
                        float score = 0.5f - 0.05f * sample;
                        if (score > best)
                        {
                            best = score;
                            result.Has = true;
                            result.Dir = RayHoriz[TightCount + i];
                        }
                        break;
                    }
                }
            }
            // A full cache is emptied all at once instead of evicting single entries.
            if (ExitCache.Count >= ExitCacheMax)
                ExitCache.Clear();
            ExitCache[key] = result;
            return result;
        }

        /// <summary>
        /// A range of zero or less disables the far cutoff; with no local player nothing counts as
        /// far.
        /// </summary>
        static bool IsFar(Vector3 pos)
        {
            float range = ModConfig.DetailedRange.Value;
            if (range <= 0f) return false;
            Player player = Player.m_localPlayer;
            return player != null && (pos - player.transform.position).sqrMagnitude > range * range;
        }

        /// <summary>Casts the eight level rays and returns how many are blocked close by.</summary>
        static int MeasureWide(Vector3 pos)
        {
            int count = 0;
            for (int i = 0; i < WideCount; i++)
            {
                float d = Cast(pos, RayDir[TightCount + i], RingLength);
                RayDist[TightCount + i] = d;
                if (d < CrampedDistance) count++;
            }
            return count;
        }

        /// <summary>
        /// Converts the wind's horizontal direction to an azimuth from +z toward +x, matching the
        /// level rays, and blends the gates of the two neighbouring rays. At 100°, slot 2.22 blends
        /// level rays 2 and 3 (90° and 135°) with t 0.22. No wind, or wind with no horizontal part,
        /// lets drift through fully.
        /// </summary>
        static float WindGate(WindInfo wind)
        {
            if (!wind.Has) return 1f;
            Vector3 dir = wind.Dir;
            if (new Vector2(dir.x, dir.z).sqrMagnitude < 1e-06f) return 1f;
            float angle = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
            if (angle < 0f) angle += 360f;
            float slot = angle / 45f;
            int a = Mathf.FloorToInt(slot) % WideCount;
            int b = (a + 1) % WideCount;
            float t = slot - Mathf.Floor(slot);
            return Mathf.Lerp(Gate(RayDist[TightCount + a]), Gate(RayDist[TightCount + b]), t);
        }

        static void PickPath(State st, Vector3 pos, WindInfo wind)
        {
            // A chosen ray that moved the puff less than 0.3 is banned. BadChecks is set to 2 and
            // lowered to 1 in this same call, so the ban covers only this pick unless the puff is
            // stuck again.
            if (st.HasLastPos && st.Chosen >= 0 && (pos - st.LastPos).magnitude < StuckDistance)
            {
                st.Bad = st.Chosen;
                st.BadChecks = 2;
            }
            st.LastPos = pos;
            st.HasLastPos = true;
            if (st.BadChecks > 0)
            {
                st.BadChecks--;
                if (st.BadChecks == 0) st.Bad = -1;
            }

            Vector2 windDir = Vector2.zero;
            float intensity = 0f;
            if (wind.Has)
            {
                windDir = new Vector2(wind.Dir.x, wind.Dir.z);
                if (windDir.sqrMagnitude > 1e-06f) windDir.Normalize();
                intensity = Mathf.Clamp01(wind.Intensity);
            }
            // Wind counts fully in the choice from intensity 0.3 upward.
            float windWeight = Mathf.Clamp01(intensity / 0.3f);

            int best = -1;
            float bestScore = float.NegativeInfinity;
            for (int i = 0; i < RayCount; i++)
            {
                float d = RayDist[i];
                if (d < CrampedDistance || i == st.Bad) continue;
                // The score adds openness (0–1), up to +1 for going downwind and -1.2 for upwind,
                // +0.6 for tilted rays, +0.15 for keeping the current ray, and up to 0.05 of
                // random jitter to break ties. If every ray is cramped or banned, no direction is
                // chosen.
                float score = d / RingLength;
                float along = Vector2.Dot(RayHoriz[i], windDir);
                score += 1f * windWeight * Mathf.Max(0f, along);
                score -= 1.2f * windWeight * Mathf.Max(0f, -along);
                if (i < TightCount) score += UpwardOpeningBonus;
                if (i == st.Chosen) score += 0.15f;
                score += UnityEngine.Random.Range(0f, 0.05f);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = i;
                }
            }
            st.Chosen = best;
            st.PathDir = best >= 0 ? RayHoriz[best] : Vector2.zero;
        }

        internal static bool IsWetNow()
        {
            // Queries the environment once per frame and returns the cached answer for later calls
            // in that frame.
            int frame = Time.frameCount;
            if (frame != _wetFrame)
            {
                _wetFrame = frame;
                _wetValue = EnvMan.IsWet();
            }
            return _wetValue;
        }

        static float CapHeight()
        {
            int frame = Time.frameCount;
            if (frame != _capFrame)
            {
                _capFrame = frame;
                // Freezing is checked first and caps at two thirds of the configured height; cold
                // alone uses the full height, and warm weather returns 0, which turns the cap off.
                if (EnvMan.IsFreezing())
                    _capValue = Mathf.Max(0f, ModConfig.ColdCapHeight.Value) * (2f / 3f);
                else if (EnvMan.IsCold())
                    _capValue = Mathf.Max(0f, ModConfig.ColdCapHeight.Value);
                else
                    _capValue = 0f;
            }
            return _capValue;
        }

        static float CapRise(float height, float cap)
        {
            // With cap 10, rise stays full below 7, is 0.5 at 8.5, and reaches 0 at 10 and above.
            return 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(cap * CapSoftStart, cap, height));
        }

        static float WindInfluence(float life)
        {
            return Mathf.Lerp(Mathf.Clamp01(ModConfig.EarlyWindEffect.Value), 1f,
                Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(CoolStart, CoolEnd, life)));
        }

        static void ApplyVelocity(Smoke s, State st, float life, WindInfo wind)
        {
            // Rise is rebuilt from the configured speed each check, then pull and updraft are
            // added below.
            float rise = Mathf.Max(0f, ModConfig.RiseSpeed.Value) * st.SpeedMul;
            float cap = CapHeight();
            float capRise = 1f;
            if (cap > 0f)
                capRise = CapRise(s.transform.position.y - st.SpawnY, cap);
            float capped = 1f - capRise;

            Vector3 force = wind.Has ? wind.Force : Vector3.zero;
            // Capped puffs take the larger of the life-based wind influence and their capped
            // fraction, so smoke flattened under the cap drifts with full wind even early on.
            float drift = force.magnitude * ModConfig.WindDriftSpeed.Value * Mathf.Max(WindInfluence(life), capped);

            st.UpdraftAmount = Mathf.Lerp(st.UpdraftAmount, st.Updraft ? 1f : 0f, UpdraftEase);
            if (st.UpdraftAmount > 0.01f)
                drift *= 1f - Mathf.Clamp01(ModConfig.UpdraftWindCut.Value) * st.UpdraftAmount;

            Vector2 windDir = new Vector2(force.x, force.z);
            if (windDir.sqrMagnitude > 1e-06f) windDir.Normalize();

            float turbulence = Mathf.Clamp01(ModConfig.WindTurbulence.Value);
            if (turbulence > 0f && windDir.sqrMagnitude > 1e-06f)
            {
                float time = Time.time;
                // Turbulence adds up to ±35% slow gusts, a per-puff ±25% pulse, and a per-puff
                // swing of up to ±30° in direction.
                float gust = 1f + turbulence * 0.35f * (Mathf.PerlinNoise(time * 0.08f, 7.3f) - 0.5f) * 2f;
                float pulse = 1f + turbulence * 0.25f * Mathf.Sin(time * 0.6f + st.Phase2);
                float swing = turbulence * 30f * Mathf.Deg2Rad * Mathf.Sin(time * 0.4f + st.Phase1);
                float cos = Mathf.Cos(swing);
                float sin = Mathf.Sin(swing);
                windDir = new Vector2(windDir.x * cos - windDir.y * sin, windDir.x * sin + windDir.y * cos);
                drift *= gust * pulse;
            }

            float vx, vz;
            // In open air the puff drifts with gated wind plus its spread, plus any fading hold
            // push. Under a ceiling, wind is cut to a tenth and the chosen path dominates.
            if (st.Free || st.UpClear)
            {
                float spreadSpeed = SpreadSpeed * Mathf.Lerp(0.4f, 1f, Mathf.SmoothStep(0f, 1f, life / 0.5f))
                                  * (1f + CapBillowBoost * capped) * (st.Cramped ? 0.25f : 1f);
                Vector2 spread = st.Spread;
                float windShape = wind.Has ? Mathf.Clamp01(wind.Intensity / 0.3f) : 0f;
                if (windShape > 0f && windDir.sqrMagnitude > 1e-06f)
                {
                    // In wind the spread only fans downwind and sideways.
                    Vector2 side = new Vector2(-windDir.y, windDir.x);
                    // Taking the absolute value folds any upwind component downwind, so spread
                    // never pushes against the wind.
                    float downwind = Mathf.Abs(Vector2.Dot(spread, windDir));
                    float across = Vector2.Dot(spread, side);
                    Vector2 shaped = windDir * downwind + side * across;
                    spread = Vector2.Lerp(spread, shaped, windShape);
                }
                vx = windDir.x * drift * st.Gate + spread.x * spreadSpeed;
                vz = windDir.y * drift * st.Gate + spread.y * spreadSpeed;
                if (st.HoldDir.sqrMagnitude > 1e-06f)
                {
                    float hold = Mathf.Clamp01((st.HoldUntil - Time.time) / HoldSeconds);
                    vx += st.HoldDir.x * PathSpeed * hold;
                    vz += st.HoldDir.y * PathSpeed * hold;
                }
            }
            else
            {
                float pathSpeed = PathSpeed * (st.Cramped ? CrampedPathFactor : 1f);
                vx = windDir.x * drift * st.Gate * RoomDriftFactor + st.PathDir.x * pathSpeed;
                vz = windDir.y * drift * st.Gate * RoomDriftFactor + st.PathDir.y * pathSpeed;
            }

            // Pull eases toward 1 while the puff is cramped, adding chimney pull that grows with
            // wind intensity.
            st.Pull = Mathf.Lerp(st.Pull, st.Cramped && !st.Free ? 1f : 0f, 0.4f);
            if (st.Pull > 0.01f)
            {
                float intensity = wind.Has ? Mathf.Clamp01(wind.Intensity) : 0f;
                rise += Mathf.Max(0f, ModConfig.ChimneyPull.Value) * (1f + intensity) * st.Pull;
            }
            if (st.UpdraftAmount > 0.01f)
                rise += Mathf.Max(0f, ModConfig.UpdraftStrength.Value) * st.UpdraftAmount;

            // Stored so the per-frame cap in Tick can rebuild the vertical speed without rerunning
            // this method.
            st.BaseY = rise;
            // The cap factor scales only the vertical speed; horizontal drift and spread are left
            // as they are.
            s.m_vel = new Vector3(vx, rise * capRise, vz);
        }

        /// <summary>
        /// Turns off collisions between the puff's own collider and every ignored collider within
        /// 2.5, so the puff passes through them; the setting persists, so later calls just set it
        /// again.
        /// </summary>
        static void IgnoreNearbyPassThroughs(State st, Vector3 pos)
        {
            if (st.Own == null) return;
            int count = Physics.OverlapSphereNonAlloc(pos, IgnoreScanRadius, Overlaps, Mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Collider other = Overlaps[i];
                if (other != null && other != st.Own && IsIgnored(other))
                    Physics.IgnoreCollision(st.Own, other, true);
            }
        }

        /// <summary>
        /// Per-puff steering state, owned by the puff through States and changed only from this
        /// class.
        /// </summary>
        class State
        {
            public float NextCheck;
            public int ClearCount;
            public bool Free;
            public Vector2 Spread;
            public Vector2 PathDir;
            public int BadChecks;
            public Vector3 LastPos;
            public bool HasLastPos;
            public bool Cramped;
            public bool Released;
            public float ReleaseLife;
            public float Pull;
            public bool UpClear;
            public bool Updraft;
            public float UpdraftAmount;
            public Vector2 ExitDir;
            public Vector2 HoldDir;
            public float HoldUntil;
            public Collider Own;
            public SphereCollider OwnSphere;
            public float BaseRadius;
            public float LastSizeAge;
            public Vector3 SqueezeLastPos;
            public bool HasSqueezeLastPos;
            public bool Init;
            public float SpawnY;
            public float Phase1;
            public float Phase2;
            public float Age;
            /// <summary>
            /// A gate of 1 lets wind through fully until the level rays have been measured.
            /// </summary>
            public float Gate = 1f;
            public int Chosen = -1;
            public int Bad = -1;
            public float Size = 1f;
            public float SizeTarget = 1f;
            public float SpeedMul = 1f;
            public float SizeMul = 1f;
            public float FireSize = 1f;
            /// <summary>
            /// Defaults used before the first Tick fills Ttl and BaseY from the puff.
            /// </summary>
            public float Ttl = 60f;
            public float BaseY = 1f;
        }

        /// <summary>
        /// Has false means no exit; Expires is compared with Time.time.
        /// </summary>
        struct ExitResult
        {
            public bool Has;
            public Vector2 Dir;
            public float Expires;
        }

        /// <summary>
        /// The default value, with Has false, stands for no wind at all.
        /// </summary>
        struct WindInfo
        {
            public bool Has;
            public Vector3 Dir;
            public Vector3 Force;
            public float Intensity;
        }
    }
}
