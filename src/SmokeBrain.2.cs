using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RealisticSmokeRework
{
    /// Per-puff smoke steering. Every recheck the puff casts a ring of rays and an
    /// up ray to decide whether it is in open sky, in a tight spot or somewhere
    /// in between, and then sets its velocity from rise speed, wind, its own
    /// sideways swirl and, when enclosed, the best escape route.
    ///
    ///   OUTSIDE   the cap adapts to weather: FreezingCapHeight while
    ///             EnvMan.IsFreezing, ColdCapHeight while IsCold, 0 (unlimited)
    ///             otherwise. The rise eases off over [0.7*cap, cap].
    ///   TIGHT     a cramped puff picks a route along the ring rays, favouring
    ///             downwind and the upward-tilted rays, and bans a route it stalls on.
    internal static class SmokeBrain
    {
        /// Strength of the fire whose spawner is creating smoke right now; -1 when
        /// unknown, which leaves size and rise untouched.
        internal static float PendingStrength = -1f;

        private class State
        {
            /// <summary>
            /// Game-time age at or after which the next full scan runs; seeded randomly in NewState
            /// so a burst does not scan in the same frame.
            /// </summary>
            public float NextCheck;
            // Hysteresis: only a run of clear up rays counts as truly open.
            public int ClearCount;
            public bool Free;                 // true open sky
            public Vector2 Spread;            // sideways swirl
            public Vector2 PathDir;           // where the chosen route points us
            /// <summary>
            /// Set to 2 when a route stalls; the decrement in the same PickPath call leaves it at
            /// 1, so Bad is skipped for that scan and cleared on the next one.
            /// </summary>
            public int BadChecks;             // recheck intervals left before Bad is forgotten
            // Stall detection: if the puff doesn't move along the chosen route, ban it.
            public Vector3 LastPos;
            public bool HasLastPos;
            public bool Cramped;
            public bool Released;
            public float ReleaseAge;
            public float ReleaseLife;
            /// <summary>
            /// Eased chimney-pull weight in [0,1]; moves 40% of the way to its target each scan.
            /// </summary>
            public float Pull;
            public bool UpClear;
            /// <summary>
            /// Last non-zero route, kept so an open puff still drifts along it for HoldSeconds
            /// after it is released.
            /// </summary>
            public Vector2 HoldDir;
            public float HoldUntil;
            public Collider Own;
            /// Cached <c>Own</c> as a SphereCollider; null when it isn't one.
            public SphereCollider OwnSphere;
            /// <summary>
            /// Radius read once at init, before any squeeze, so shrinking never compounds on an
            /// already shrunk radius.
            /// </summary>
            public float BaseRadius;          // sphere collider reference; everything scales from this
            public float LastSizeAge;
            public Vector3 SqueezeLastPos;
            public bool HasSqueezeLastPos;
            public bool Init;
            /// <summary>
            /// Height at first tick; the weather cap is measured from here, not from world zero.
            /// </summary>
            public float SpawnY;
            public float Phase1;
            public float Phase2;
            public float Age;
            /// <summary>
            /// Wind gate in [0,1]: how much of the wind drift is allowed given the room downwind.
            /// </summary>
            public float Gate = 1f;
            public int Chosen = -1;
            public int Bad = -1;              // last route that stalled - don't retry it yet
            public float Size = 1f;        // the ball's actual scale (eased)
            public float SizeTarget = 1f;  // shrink/regrow direction
            // Per-smoke draws, fixed at birth from the variance settings, so a burst
            // doesn't rise or puff as one synchronized block.
            public float SpeedMul = 1f;
            public float SizeMul = 1f;
            public float FireSize = 1f;
            public float Ttl = 60f;
            /// <summary>
            /// Vertical speed from the last ApplyVelocity, reused every frame between scans so the
            /// cap can scale it without a fresh scan.
            /// </summary>
            public float BaseY = 1f;
        }

        private struct WindInfo
        {
            public bool Has;
            public Vector3 Dir;
            public Vector3 Force;
            public float Intensity;
        }

        /// <summary>
        /// Keyed weakly on the Smoke so a state disappears with its puff and never keeps it alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Smoke, State> States = new ConditionalWeakTable<Smoke, State>();
        /// <summary>
        /// Shared non-alloc buffers; a cast with more hits than the buffer holds only sees the
        /// first 16 or 32.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[16];
        private static readonly Collider[] Overlaps = new Collider[32];

        private const int RayCount = 14;
        private static readonly Vector3[] RayDir = new Vector3[RayCount];
        // The same 14 directions, projected onto the horizontal plane and re-normalised (2D).
        private static readonly Vector2[] RayHoriz = new Vector2[RayCount];
        // Last cast distance per ray (hit or not).
        private static readonly float[] RayDist = new float[RayCount];
        private const float UpRayLength = 15f;
        private const float TightAngle = 45f;
        private const int TightCount = 6;
        private const float WideAngle = 90f;
        private const int WideCount = 8;
        private const float RingLength = 8f;
        private const float CrampedDistance = 1f;
        private const float GateStartDistance = 2f;
        private const float HoldSeconds = 2f;
        private const float GateFullDistance = 6f;
        private const int FreeAfterClearChecks = 3;
        /// <summary>
        /// RoomDriftFactor and SpreadSpeed double as generic 0.1 and 0.2 floors elsewhere; changing
        /// them changes those clamps too.
        /// </summary>
        private const float UpTightCutoff = 0.5f, WideFreezeCutoff = 0.75f, RoomDriftFactor = 0.1f, CrampedPathFactor = 0.3f;
        private const float PathSpeed = 0.5f;
        private const float CoolStart = 0f;
        private const float CoolEnd = 0.45f;
        private const float SpreadSpeed = 0.2f;
        private const float SpreadWanderDegrees = 45f;
        private const float CapSoftStart = 0.7f;
        private const float CapBillowBoost = 1.5f;
        private const float StuckDistance = 0.3f;
        private const float IgnoreScanRadius = 2.5f;
        private const float SqueezeSteps = 3f;
        private const float SqueezeRegrowSeconds = 4f;
        private static int _capFrame = -1;
        private static float _capValue;

        // 0 with less than 2 m of room, 1 from 6 m on.
        private static float Gate(float dist)
        {
            // Example: 4 m of room gives InverseLerp 0.5 and a gate of 0.5.
            return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(GateStartDistance, GateFullDistance, dist));
        }

        // Indexed by ray: 6 tilted 45 deg off vertical every 60 deg, then 8 horizontal every 45 deg.
        static SmokeBrain()
        {
            for (int i = 0; i < TightCount; i++) RayDir[i] = Dir(TightAngle, 60f * i);
            for (int i = 0; i < WideCount; i++) RayDir[TightCount + i] = Dir(WideAngle, 45f * i);
            for (int i = 0; i < RayCount; i++)
            {
                Vector3 h = RayDir[i];
                RayHoriz[i] = new Vector2(h.x, h.z).normalized;
            }
        }

        private static int _mask = -2;
        /// <summary>
        /// -2 marks "not yet resolved"; -1 would be a valid all-layers mask.
        /// </summary>
        private static int Mask => _mask == -2
            ? (_mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle"))
            : _mask;

        private static HashSet<string> _ignored;
        private static string _ignoredSource;
        private static HashSet<string> Ignored
        {
            get
            {
                string source = ModConfig.ExtraIgnoredObjectIds.Value;
                // Rebuilt only when the config string changes, so a live edit takes effect on the
                // next lookup.
                if (_ignored == null || source != _ignoredSource)
                {
                    _ignored = ModConfig.BuildIgnoredSet();
                    _ignoredSource = source;
                }
                return _ignored;
            }
        }

        // "Wood_arch(Clone)" -> "Wood_arch": the root prefab name, trimmed, used to
        // compare against ignore-list entries.
        private static string BaseName(Transform t)
        {
            string n = t.root.name;
            int paren = n.IndexOf("(Clone)", StringComparison.Ordinal);
            // Only the part before the first "(Clone)" is kept, so nested clone suffixes are
            // dropped too.
            return (paren >= 0 ? n.Substring(0, paren) : n).Trim();
        }

        // Nearest hit along the ray that isn't an ignored pass-through piece;
        // maxDist when nothing blocks it.
        private static float Cast(Vector3 origin, Vector3 dir, float maxDist)
        {
            int n = Physics.RaycastNonAlloc(origin, dir, Hits, maxDist, Mask, QueryTriggerInteraction.Ignore);
            float nearest = maxDist;
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = Hits[i];
                // RaycastNonAlloc returns hits in no particular order, so every hit is checked for
                // the nearest.
                if (h.distance >= nearest) continue;
                if (Ignored.Contains(BaseName(h.collider.transform))) continue;
                nearest = h.distance;
            }
            return nearest;
        }

        // Direction tilted `tiltDeg` off straight up at azimuth `azimuthDeg`.
        private static Vector3 Dir(float tiltDeg, float azimuthDeg)
        {
            float t = tiltDeg * Mathf.Deg2Rad, a = azimuthDeg * Mathf.Deg2Rad;
            // Tilt 0 points straight up; azimuth 0 points along +z and 90 along +x, matching
            // Atan2(x, z) in WindGate.
            return new Vector3(Mathf.Sin(t) * Mathf.Sin(a), Mathf.Cos(t), Mathf.Sin(t) * Mathf.Cos(a));
        }

        private static WindInfo ReadWind()
        {
            EnvMan env = EnvMan.instance;
            if (env == null) return default(WindInfo);
            return new WindInfo
            {
                Has = true,
                Dir = env.GetWindDir(),
                Force = env.GetWindForce(),
                Intensity = env.GetWindIntensity()
            };
        }

        internal static float SpawnFactor(float strength)
        {
            float effect = Mathf.Clamp01(ModConfig.FireSizeEffect.Value);
            // Weak fires spawn up to WeakFireSpawnBoost times as often, a full fire at 1; the
            // whole result is then raised by up to 25% with the effect.
            return Mathf.Lerp(Mathf.Lerp(1f, Mathf.Max(1f, ModConfig.WeakFireSpawnBoost.Value), effect), 1f, FireLevel(strength)) * (1f + 0.25f * effect);
        }

        /// <summary>
        /// Maps strength 0.1..1 to 0..1 and raises it to the power 1.5; e.g. strength 0.55 gives l
        /// 0.5 and 0.354.
        /// </summary>
        private static float FireLevel(float strength) { float l = Mathf.Clamp01((strength - RoomDriftFactor) / 0.9f); return l * Mathf.Sqrt(l); }

        // How big a puff is drawn relative to a full fire's puff.
        internal static float FireSizeScale(float strength)
        {
            if (strength < 0f) return 1f; // strength unknown, untouched
            float effect = Mathf.Clamp01(ModConfig.FireSizeEffect.Value);
            // The weak-fire size is clamped to at least 3% so a puff never shrinks to nothing.
            return Mathf.Lerp(Mathf.Lerp(1f, Mathf.Clamp(ModConfig.WeakFirePuffSize.Value, 0.03f, 1f), effect), 1f, FireLevel(strength));
        }

        // Rise speed relative to a full fire: below 1 for a weak fire.
        internal static float RiseFactor(float strength)
        {
            if (strength < 0f) return 1f; // strength unknown, untouched
            float effect = Mathf.Clamp01(ModConfig.FireSizeEffect.Value);
            // A full fire rises up to 25% faster than the plain rise speed, a weak one as slow as
            // the clamped 0.1.
            return Mathf.Lerp(Mathf.Lerp(1f, Mathf.Clamp(ModConfig.WeakFireRiseSpeed.Value, 0.1f, 1f), effect), 1f + 0.25f * effect, FireLevel(strength));
        }

        public static float VisualSize(float baseSize, Smoke s)
        {
            if (!ModConfig.Enabled.Value) return baseSize;
            if (!States.TryGetValue(s, out State st)) return baseSize;

            float life = Mathf.Clamp01(st.Age / Mathf.Max(0.01f, st.Ttl));
            float restProgress = 0f;
            if (st.Released)
            {
                float raw = Mathf.Clamp01(Mathf.InverseLerp(Mathf.Max(0.25f, st.ReleaseLife), 1f, life));
                // Ease-out quad of the life remaining after release; ReleaseLife is floored at
                // 0.25 so expansion never starts before a quarter of the life.
                restProgress = 1f - (1f - raw) * (1f - raw);
            }

            float expansion = Mathf.Lerp(1f, Mathf.Max(1f, ModConfig.SmokeExpansion.Value), restProgress);

            // Emergence: the puff grows from a fraction of its full size over EmergeTime.
            float emergence = 1f;
            float baseline = Mathf.Clamp(ModConfig.EmergeStartSize.Value, RoomDriftFactor, 1f); // the floor as a FRACTION of full size
            if (baseline < 1f)
            {
                // A small fire starts closer to its full size, since a full FireSize uses the
                // configured floor unchanged.
                baseline = Mathf.Lerp(1f, baseline, Mathf.Clamp01(st.FireSize));
                float g = Mathf.Clamp01(st.Age / Mathf.Max(SpreadSpeed, ModConfig.EmergeTime.Value));
                emergence = Mathf.Lerp(baseline, 1f, 1f - (1f - g) * (1f - g)); // ease-out quad
            }

            return baseSize * st.SizeMul * expansion * emergence * st.Size * st.FireSize * Mathf.Max(RoomDriftFactor, ModConfig.SmokeSizeMultiplier.Value);
        }

        private static float SqueezeFloor()
        {
            return Mathf.Clamp(ModConfig.FluePuffSize.Value, SpreadSpeed, 1f);
        }

        // Squeezed puffs shrink a step toward the floor per check; otherwise they regrow.
        private static void SqueezeCheck(State st, bool squeezing)
        {
            float floor = SqueezeFloor();
            if (squeezing && floor < 1f)
            {
                // Each squeeze takes a third of the gap to the floor, so three squeezes reach it;
                // e.g. floor 0.4 steps 1, 0.8, 0.6, 0.4.
                st.SizeTarget = Mathf.Max(floor, st.SizeTarget - (1f - floor) / SqueezeSteps);
                return;
            }
            st.SizeTarget = 1f;
        }

        private static void UpdateSqueeze(State st, float age)
        {
            // Capped at 0.5 s so a long gap or a rewound age cannot jump the size.
            float dt = Mathf.Clamp(age - st.LastSizeAge, 0f, 0.5f);
            st.LastSizeAge = age;
            float floor = SqueezeFloor();
            float target = Mathf.Clamp(st.SizeTarget, floor, 1f);
            float range = 1f - floor;
            // Shrinks over 3 s for the full range, regrows over SqueezeRegrowSeconds.
            float step = (target < st.Size ? range / 3f : range / SqueezeRegrowSeconds) * dt;
            st.Size = Mathf.Clamp(Mathf.MoveTowards(st.Size, target, step), floor, 1f);
            if (st.OwnSphere != null && st.BaseRadius > 0f)
            {
                float radius = st.BaseRadius * st.Size;
                // Small changes are skipped to avoid touching the collider every frame.
                if (Mathf.Abs(st.OwnSphere.radius - radius) > 0.0005f) st.OwnSphere.radius = radius;
            }
        }

        private static State NewState()
        {
            float speedVariance = Mathf.Clamp(ModConfig.RiseSpeedVariance.Value, 0f, 0.5f);
            float sizeVariance = Mathf.Clamp(ModConfig.PuffSizeVariance.Value, 0f, 0.6f);
            return new State
            {
                NextCheck = UnityEngine.Random.Range(0f, ModConfig.RecheckInterval.Value),
                SpeedMul = (1f + UnityEngine.Random.Range(-speedVariance, speedVariance)) * RiseFactor(PendingStrength),
                SizeMul = 1f + UnityEngine.Random.Range(-sizeVariance, sizeVariance),
                FireSize = FireSizeScale(PendingStrength),
                Phase1 = UnityEngine.Random.Range(0f, 6.2832f),
                Phase2 = UnityEngine.Random.Range(0f, 6.2832f)
            };
        }

        public static float InitialRise(Smoke s)
        {
            // Either this or Tick may create the state first; both use the same factory so the
            // order does not matter.
            State st = States.GetValue(s, _ => NewState());
            return Mathf.Max(0f, ModConfig.RiseSpeed.Value) * st.SpeedMul;
        }

        public static void Tick(Smoke s, float age)
        {
            State st = States.GetValue(s, _ => NewState());
            if (!st.Init)
            {
                st.Init = true;
                st.Own = s.GetComponent<Collider>();
                st.OwnSphere = st.Own as SphereCollider;
                if (st.OwnSphere != null) st.BaseRadius = st.OwnSphere.radius;
                st.LastSizeAge = age;
                st.SpawnY = s.transform.position.y;
                // Seeds the rise used by the cap path until the first ApplyVelocity sets it.
                st.BaseY = Mathf.Max(0f, ModConfig.RiseSpeed.Value) * st.SpeedMul;
                st.Spread = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(0.5f, 1f);
            }
            st.Age = age;
            st.Ttl = Mathf.Max(0.01f, s.m_ttl);

            float cap = CapHeight();
            // Runs every frame, not only on scans, so a puff never overshoots the cap between
            // rechecks.
            if (cap > 0f)
            {
                Vector3 vel = s.m_vel;
                vel.y = st.BaseY * CapRise(s.transform.position.y - st.SpawnY, cap);
                s.m_vel = vel;
            }

            UpdateSqueeze(st, age);
            if (age < st.NextCheck) return;
            // The interval is floored at 0.2 s so a tiny setting cannot cast rays every frame.
            st.NextCheck = age + Mathf.Max(SpreadSpeed, ModConfig.RecheckInterval.Value);

            // Let the sideways swirl wander in direction and strength.
            float turn = UnityEngine.Random.Range(-SpreadWanderDegrees, SpreadWanderDegrees) * Mathf.Deg2Rad;
            float cos = Mathf.Cos(turn), sin = Mathf.Sin(turn);
            Vector2 spreadDir = st.Spread.normalized;
            float spreadMag = Mathf.Clamp(st.Spread.magnitude + UnityEngine.Random.Range(-0.2f, 0.2f), 0.3f, 1f);
            st.Spread = new Vector2(spreadDir.x * cos - spreadDir.y * sin, spreadDir.x * sin + spreadDir.y * cos) * spreadMag;

            float life = age / st.Ttl;
            Vector3 pos = s.transform.position;
            bool far = IsFar(pos);
            // Enclosure scans stop after half the life, the wind ring after three quarters; an
            // open puff never scans again.
            bool tight = !far && !st.Free && life < UpTightCutoff;
            bool wide = !far && !st.Free && life < WideFreezeCutoff;
            WindInfo wi = ReadWind();

            if (!far && !st.Free) IgnoreNearbyPassThroughs(st, pos);
            if (far)
            {
                st.UpClear = true;
                st.Cramped = false;
            }

            if (tight)
            {
                // Compared to just under UpRayLength because Cast returns maxDist when nothing
                // blocks.
                st.UpClear = Cast(pos, Vector3.up, UpRayLength) >= 14.999f;
                st.ClearCount = st.UpClear ? st.ClearCount + 1 : 0;
                int blocked = 0;
                for (int i = 0; i < TightCount; i++)
                {
                    float d = Cast(pos, RayDir[i], RingLength);
                    RayDist[i] = d;
                    if (d < CrampedDistance) blocked++;
                }
                blocked += MeasureWide(pos);
                // More than 7 of the 14 rays under 1 m counts as cramped.
                st.Cramped = blocked > 7;
                // Free needs three clear up rays in a row and room around; once set it never
                // resets.
                if (st.ClearCount >= FreeAfterClearChecks && !st.Cramped) st.Free = true;
                if (!st.Released && !st.Cramped)
                {
                    st.Released = true;
                    st.ReleaseLife = life;
                    st.ReleaseAge = age;
                }

                // A puff that moved under 0.3 m since the last scan while capped above counts as
                // squeezed even when not cramped.
                bool stuck = st.HasSqueezeLastPos && !st.UpClear && !st.Free && (pos - st.SqueezeLastPos).magnitude < StuckDistance;
                st.SqueezeLastPos = pos;
                st.HasSqueezeLastPos = true;
                SqueezeCheck(st, st.Cramped || stuck);

                if (!st.UpClear)
                {
                    PickPath(st, pos, wi);
                    if (st.PathDir.sqrMagnitude > 1e-6f)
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
                MeasureWide(pos);
            }

            // Puffs that skip the tight scan are released at the first scan that does not run it.
            if (!st.Released && !tight)
            {
                st.Released = true;
                st.ReleaseLife = life;
                st.ReleaseAge = age;
            }
            if (!tight) st.SizeTarget = 1f;
            if (wide) st.Gate = WindGate(wi);

            ApplyVelocity(s, st, life, wi);
        }

        // Beyond DetailedRange from the local player the puff skips the scans.
        private static bool IsFar(Vector3 pos)
        {
            float range = ModConfig.DetailedRange.Value;
            if (range <= 0f) return false;
            Player player = Player.m_localPlayer;
            if (player != null) return (pos - player.transform.position).sqrMagnitude > range * range;
            return false;
        }

        // Casts the 8 horizontal rays; returns how many are blocked within CrampedDistance.
        private static int MeasureWide(Vector3 pos)
        {
            int blocked = 0;
            for (int i = 0; i < WideCount; i++)
            {
                float d = Cast(pos, RayDir[TightCount + i], RingLength);
                RayDist[TightCount + i] = d;
                if (d < CrampedDistance) blocked++;
            }
            return blocked;
        }

        // Room toward the wind's azimuth, blended between the two nearest horizontal rays.
        private static float WindGate(WindInfo wi)
        {
            if (!wi.Has) return 1f;
            Vector3 dir = wi.Dir;
            if (new Vector2(dir.x, dir.z).sqrMagnitude < 1e-6f) return 1f;
            float azimuth = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
            if (azimuth < 0f) azimuth += 360f;
            float slot = azimuth / 45f;
            int lo = Mathf.FloorToInt(slot) % WideCount;
            int hi = (lo + 1) % WideCount;
            float t = slot - Mathf.Floor(slot);
            return Mathf.Lerp(Gate(RayDist[TightCount + lo]), Gate(RayDist[TightCount + hi]), t);
        }

        private static void PickPath(State st, Vector3 pos, WindInfo wi)
        {
            if (st.HasLastPos && st.Chosen >= 0)
            {
                // No progress along the route since the last scan bans it.
                if ((pos - st.LastPos).magnitude < StuckDistance)
                {
                    st.Bad = st.Chosen;
                    st.BadChecks = 2;
                }
            }
            st.LastPos = pos;
            st.HasLastPos = true;

            if (st.BadChecks > 0) { st.BadChecks--; if (st.BadChecks == 0) st.Bad = -1; }

            Vector2 windDir = Vector2.zero;
            float windForce = 0f;
            if (wi.Has)
            {
                windDir = new Vector2(wi.Dir.x, wi.Dir.z);
                if (windDir.sqrMagnitude > 1e-6f) windDir.Normalize();
                windForce = Mathf.Clamp01(wi.Intensity);
            }
            // Wind steers routes fully from intensity 0.3 up.
            float wStrength = Mathf.Clamp01(windForce / 0.3f);

            int best = -1;
            float bestScore = float.NegativeInfinity;
            for (int i = 0; i < RayCount; i++)
            {
                float d = RayDist[i];
                // Rays blocked within 1 m are never chosen; if all are, the puff gets no route and
                // PathDir is zero.
                if (d < CrampedDistance) continue;
                if (i == st.Bad) continue;
                float u = d / RingLength; // farther lane = more navigable
                float dot = Vector2.Dot(RayHoriz[i], windDir);
                u += 1.0f * wStrength * Mathf.Max(0f, dot); // downwind
                u -= 1.2f * wStrength * Mathf.Max(0f, -dot); // upwind loses out
                if (i < TightCount) u += 0.15f;             // prefer the upward-tilted rays
                if (i == st.Chosen) u += 0.15f;             // soft stickiness
                u += UnityEngine.Random.Range(0f, 0.05f);   // breaks true ties between identical rays
                if (u > bestScore) { bestScore = u; best = i; }
            }

            st.Chosen = best;
            st.PathDir = best >= 0 ? RayHoriz[best] : Vector2.zero;
        }

        // The sky cap for the current weather (0 = none), resolved once per frame.
        private static float CapHeight()
        {
            int frame = Time.frameCount;
            if (frame != _capFrame)
            {
                _capFrame = frame;
                if (EnvMan.IsFreezing()) _capValue = Mathf.Max(0f, ModConfig.FreezingCapHeight.Value);
                else if (EnvMan.IsCold()) _capValue = Mathf.Max(0f, ModConfig.ColdCapHeight.Value);
                else _capValue = 0f;
            }
            return _capValue;
        }

        // Climb multiplier at height: 1 below 0.7*cap, easing to 0 at the cap.
        private static float CapRise(float height, float cap)
        {
            float ease = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(cap * CapSoftStart, cap, height));
            return 1f - ease;
        }

        // Wind influence grows from EarlyWindEffect at birth to full by CoolEnd of the puff's life.
        private static float WindInfluence(float life)
        {
            return Mathf.Lerp(Mathf.Clamp01(ModConfig.EarlyWindEffect.Value), 1f, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(CoolStart, CoolEnd, life)));
        }

        private static void ApplyVelocity(Smoke s, State st, float life, WindInfo wi)
        {
            float rise = Mathf.Max(0f, ModConfig.RiseSpeed.Value) * st.SpeedMul;
            float cap = CapHeight();
            float capRiseMul = 1f;
            if (cap > 0f) capRiseMul = CapRise(s.transform.position.y - st.SpawnY, cap);
            float holdBlend = 1f - capRiseMul; // denser billow at the cap

            Vector3 w = wi.Has ? wi.Force : Vector3.zero;
            // Near the cap holdBlend raises wind influence so a capped puff drifts like a late
            // one.
            float drift = w.magnitude * ModConfig.WindDriftSpeed.Value * Mathf.Max(WindInfluence(life), holdBlend);
            Vector2 wind = new Vector2(w.x, w.z);
            if (wind.sqrMagnitude > 1e-6f) wind.Normalize();

            // Turbulence: a slow per-puff wobble of the wind direction and strength,
            // so no puff holds a perfectly constant drift for its whole life.
            float turb = Mathf.Clamp01(ModConfig.WindTurbulence.Value);
            if (turb > 0f && wind.sqrMagnitude > 1e-6f)
            {
                float t = Time.time;
                float strengthMul = 1f + turb * 0.35f * (Mathf.PerlinNoise(t * 0.08f, 7.3f) - 0.5f) * 2f;
                float spinAngle = turb * 30f * Mathf.Deg2Rad * Mathf.Sin(t * 0.4f + st.Phase1);
                float sin = Mathf.Sin(spinAngle), cos = Mathf.Cos(spinAngle);
                wind = new Vector2(wind.x * cos - wind.y * sin, wind.x * sin + wind.y * cos);
                drift *= strengthMul * (1f + turb * 0.25f * Mathf.Sin(t * 0.6f + st.Phase2));
            }

            Vector2 h;
            if (st.Free || st.UpClear)
            {
                float spreadSpeed = SpreadSpeed * Mathf.Lerp(0.4f, 1f, Mathf.SmoothStep(0f, 1f, life / 0.5f))
                    * (1f + CapBillowBoost * holdBlend) * (st.Cramped ? 0.25f : 1f);
                // With wind, the upwind part of the swirl is folded downwind.
                Vector2 spread = st.Spread;
                float windInfluenceFactor = wi.Has ? Mathf.Clamp01(wi.Intensity / 0.3f) : 0f;
                if (windInfluenceFactor > 0f && wind.sqrMagnitude > 1e-6f)
                {
                    Vector2 windPerp = new Vector2(-wind.y, wind.x);
                    // The absolute value flips any upwind part of the swirl downwind while the
                    // sideways part is kept.
                    float forwardDecomp = Mathf.Abs(Vector2.Dot(spread, wind));
                    float lateralDecomp = Vector2.Dot(spread, windPerp);
                    spread = wind * forwardDecomp + windPerp * lateralDecomp;
                    spread = Vector2.Lerp(st.Spread, spread, windInfluenceFactor);
                }
                h = wind * drift * st.Gate + spread * spreadSpeed;
                // A short nudge along the last chosen route, fading out over HoldSeconds.
                if (st.HoldDir.sqrMagnitude > 1e-6f)
                {
                    float fade = Mathf.Clamp01((st.HoldUntil - Time.time) / HoldSeconds);
                    h.x += st.HoldDir.x * 0.5f * fade;
                    h.y += st.HoldDir.y * 0.5f * fade;
                }
            }
            else
            {
                // Enclosed puffs feel only a tenth of the wind and move mostly along the chosen
                // route.
                h = wind * drift * st.Gate * RoomDriftFactor + st.PathDir * (PathSpeed * (st.Cramped ? CrampedPathFactor : 1f));
            }

            // Chimney pull: a cramped, enclosed puff eases in extra rise.
            st.Pull = Mathf.Lerp(st.Pull, st.Cramped && !st.Free ? 1f : 0f, 0.4f);
            if (st.Pull > 0.01f)
            {
                float pullStrength = wi.Has ? Mathf.Clamp01(wi.Intensity) : 0f;
                rise += Mathf.Max(0f, ModConfig.ChimneyPull.Value) * (1f + pullStrength) * st.Pull;
            }

            st.BaseY = rise;
            // BaseY keeps the uncapped rise; the cap is applied only to the velocity.
            s.m_vel = new Vector3(h.x, rise * capRiseMul, h.y);
        }

        // Teach this smoke's own collider to ignore nearby pass-through pieces.
        private static void IgnoreNearbyPassThroughs(State st, Vector3 pos)
        {
            if (st.Own == null) return;
            int n = Physics.OverlapSphereNonAlloc(pos, IgnoreScanRadius, Overlaps, Mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider c = Overlaps[i];
                if (c == null || c == st.Own) continue;
                // The ignore is set once and never undone for that pair.
                if (Ignored.Contains(BaseName(c.transform))) Physics.IgnoreCollision(st.Own, c, true);
            }
        }
    }
}
