/*
 * Each frame, this turns airport ground-light fixtures into three outputs: camera-facing glow
 * particles, ground "pool" particles under floodlights, and up to four real spot Lights. Update
 * counts the fixtures that can be drawn, skips airports marked GameLights, and culls a whole kind
 * at an airport when even its nearest extent is out of range. DrawKind picks colour, gain and size
 * for each fixture and writes it into the glow buffer. Pool-casting floodlights also go into the
 * pool buffer and into _near. UpdateSpots reads _near later in the same Update, so it must run
 * after every DrawKind call.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AirportLights;

/// <summary>
/// The cheap tier: real ground lights as camera-facing glow sprites, floodlight pools,
/// real Light components on the nearest ones.
/// </summary>
internal sealed class LightField : System.IDisposable
{
    private readonly Valdaren.Shared.GlowBatch _glows = new("AirportLights Lights", 9, Shapes.GlowTexture);
    private readonly PoolBatch _pools = new();
    /// <summary>
    /// Fixed slots cap the real lights at four whatever RealLights asks for. Spot creates each
    /// slot's Light on first use.
    /// </summary>
    private readonly Light[] _spots = new Light[4];
    /// <summary>
    /// Pool-casting floodlights found in range this frame, as (airport, fixture index, distance).
    /// DrawKind refills it and UpdateSpots sorts it by distance.
    /// </summary>
    private readonly List<(Airport Ap, int Idx, float Dist)> _near = new();
    /// <summary>
    /// Created by the first Spot call, kept across scene loads, and destroyed only in Dispose.
    /// </summary>
    private GameObject _spotRoot;

    public int Drawn { get; private set; }
    public int PoolsDrawn { get; private set; }
    public int SpotsOn { get; private set; }

    /// <summary>Per-frame inputs that change with settings and weather.</summary>
    public struct Frame
    {
        public Vector3 Camera;
        public Vector3 Offset;          // floating origin
        public float MetresPerPixel;
        public float SizeScale;
        public float FarClip;
        public float Night;             // 0..1
        public bool DayPapi;
        public float Time;
        public float Tint;              // intensity multiplier
        public float VisibilityRange;
        public int RealLights;          // floodlight Light components
        public float FixtureDistance;   // distance within which the lens fade applies
    }

    public void Update(List<Airport> airports, in Frame f)
    {
        Drawn = 0;
        PoolsDrawn = 0;

        // n is an upper bound on glow particles, used to size the buffer.
        int n = 0;
        foreach (var ap in airports)
            n += ap.GameLights ? 0 : ap.Fixtures.Count;   // GameLights runways show vanilla's own fixtures

        // With night at about zero and DayPapi off, no kind can produce gain, so everything is
        // hidden.
        if (n == 0 || (f.Night <= 0.001f && !f.DayPapi))
        {
            Hide();
            return;
        }

        // If the glow batch can't be set up, nothing draws this frame.
        if (!_glows.Ensure()) { Hide(); return; }
        // The buffer length is the hard cap on count in both loops.
        _glows.Reserve(n + 64);
        var buf = _glows.Buffer;

        // Pools only appear at night. When pools is false, the pool batch is hidden after the
        // loop.
        bool pools = f.Night > 0.001f && _pools.Ensure();
        if (pools) _pools.Reserve(64);
        var poolBuf = _pools.Buffer;

        int count = 0;
        int poolCount = 0;
        _near.Clear();

        var cam = f.Camera;
        var off = f.Offset;
        float night = f.Night;
        // In daylight, PAPI gain uses this floor in place of night.
        float dayPapi = f.DayPapi ? 0.85f : 0f;
        float t = f.Time;
        // 72 degrees per second, so at t = 2.5 the beacon points at 180.
        float beaconAngle = t * 72f % 360f;             // 5 s revolution
        bool skipNight = night <= 0.001f;

        foreach (var ap in airports)
        {
            if (ap.GameLights) continue;
            var ix = ap.GetIndex();
            if (ix.All.Length == 0) continue;

            float toAp = (cam - ix.Centre).magnitude;
            for (int k = 0; k < ix.ByKind.Length; k++)
            {
                var list = ix.ByKind[k];
                if (list.Length == 0) continue;
                Kind kind = (Kind)k;
                if (skipNight && kind != Kind.Papi) continue;

                float maxD = Mathf.Min(MaxDistance(kind), f.FarClip);
                // toAp minus the kind's extent is the closest any of its fixtures can be. For
                // example, with toAp 20000, Extent 3000 and Taxi's range of 6000, 17000 > 6000 and
                // the kind is skipped.
                if (toAp - ix.Extent[k] > maxD) continue;

                DrawKind(ap, ix.All, list, f, cam, off, night, dayPapi, t, beaconAngle,
                    buf, ref count, pools, poolBuf, ref poolCount);
                // Once the buffer is full, later DrawKind calls exit at once through their loop
                // test.
                if (count >= buf.Length) break;
            }
        }

        Drawn = count;
        _glows.Submit(count, new Color(f.Tint, f.Tint, f.Tint, 1f));

        PoolsDrawn = poolCount;
        if (pools)
        {
            // Pools are drawn at 30% of the glow tint.
            float gain = 0.30f * f.Tint;
            _pools.Submit(poolCount, new Color(gain, gain, gain, 1f));
        }
        else _pools.Hide();

        UpdateSpots(f);
    }

    private void DrawKind(Airport ap, Fixture[] all, int[] indices, in Frame f, Vector3 cam, Vector3 off,
        float night, float dayPapi, float t, float beaconAngle,
        ParticleSystem.Particle[] buf, ref int count, bool pools, ParticleSystem.Particle[] poolBuf, ref int poolCount)
    {
        for (int a = 0; a < indices.Length && count < buf.Length; a++)
        {
            int i = indices[a];
            ref var fx = ref all[i];
            var toCam = cam - fx.P;
            float d2 = toCam.sqrMagnitude;
            // Skipping fixtures within 0.3 m keeps inv = 1/d from blowing up.
            if (d2 < 0.09f) continue;       // within 0.3 m
            float maxD = Mathf.Min(MaxDistance(fx.Kind), f.FarClip);
            if (d2 > maxD * maxD) continue;

            float d = Mathf.Sqrt(d2);
            float inv = 1f / d;

            Color col;
            float gain;
            float size = 1f;

            switch (fx.Kind)
            {
                case Kind.Edge:
                {
                    // Caution amber over the last stretch of the strip in the direction of travel.
                    float along = toCam.x * fx.Dir.x + toCam.z * fx.Dir.z;
                    // Seen from the negative side, the amber stretch is the last Caution metres
                    // before Length. For example, with Length 3000 and Caution 600, that is Along
                    // > 2400. From the other side, it is Along < 600.
                    bool caution = fx.Caution > 0f &&
                                   (along < 0f ? fx.Along > fx.Length - fx.Caution : fx.Along < fx.Caution);
                    col = caution ? Layout.Amber : Layout.White;
                    gain = night * fx.Intensity;
                    break;
                }
                case Kind.Threshold:
                {
                    // Green seen from the approach side, red from the runway side.
                    float along = toCam.x * fx.Dir.x + toCam.z * fx.Dir.z;
                    col = along < 0f ? Layout.Green : Layout.Red;
                    gain = night * fx.Intensity * (along < 0f ? 1f : 0.75f);
                    break;
                }
                case Kind.Centre:
                {
                    float along = toCam.x * fx.Dir.x + toCam.z * fx.Dir.z;
                    // rel is the distance remaining to the strip's far end. Under 300 it is red,
                    // 300 to 900 alternates red and white by Seq parity, and beyond that it is
                    // white. For example, rel 500 with Seq 3 gives white.
                    float rel = along < 0f ? fx.Length - fx.Along : fx.Along;
                    col = rel < 300f ? Layout.Red
                        : rel < 900f ? ((fx.Seq & 1) == 0 ? Layout.Red : Layout.White)
                        : Layout.White;
                    gain = night * fx.Intensity;
                    break;
                }
                case Kind.Tdz:
                case Kind.Approach:
                {
                    float facing = Facing(toCam, fx.Dir, inv);
                    if (facing <= 0f) continue;
                    col = Layout.White;
                    gain = night * fx.Intensity * facing;
                    break;
                }
                case Kind.Flasher:
                {
                    float facing = Facing(toCam, fx.Dir, inv);
                    if (facing <= 0f) continue;
                    // Bars fire in sequence across 0.3 s, twice a second.
                    float phase = fx.SeqCount > 1 ? fx.Seq * (0.3f / (fx.SeqCount - 1)) : 0f;
                    float fl = Pulse(t, 0.5f, phase, 0.022f);
                    if (fl < 0.02f) continue;
                    col = Layout.FlashWhite;
                    gain = night * fx.Intensity * facing * fl * 1.6f;
                    size = 0.7f + 0.8f * fl;
                    break;
                }
                case Kind.Reil:
                {
                    // The ramp is 0 at a cosine of -0.2 and full at 0.4, so REILs are visible over
                    // a wider angle than Facing allows.
                    float facing = Mathf.Clamp01(((-(toCam.x * fx.Dir.x + toCam.z * fx.Dir.z)) * inv + 0.2f) / 0.6f);
                    if (facing <= 0f) continue;
                    float fl = Pulse(t, 1.0f, 0f, 0.03f);
                    if (fl < 0.02f) continue;
                    col = Layout.FlashWhite;
                    gain = night * facing * fl * 1.5f;
                    size = 0.7f + 0.7f * fl;
                    break;
                }
                case Kind.Papi:
                {
                    // Visible only from the approach side of the unit.
                    float horiz = Mathf.Sqrt(toCam.x * toCam.x + toCam.z * toCam.z);
                    float along = toCam.x * fx.Dir.x + toCam.z * fx.Dir.z;
                    // Past the unit or right above it.
                    if (along >= 0f || horiz < 1f) continue;
                    // bearing is the horizontal angle off the reversed Dir. The mask halves at 20
                    // degrees and reaches zero at 30.
                    float bearing = Mathf.Acos(Mathf.Clamp(-along / horiz, -1f, 1f)) * Mathf.Rad2Deg;
                    float elevation = Mathf.Atan2(toCam.y, horiz) * Mathf.Rad2Deg;
                    // Fades beyond 10 degrees off the axis, below the ground and above 9 degrees of elevation.
                    float bandmask = Mathf.Clamp01(1f - (bearing - 10f) / 20f)
                                     * Mathf.Clamp01((elevation + 0.5f) / 0.5f)
                                     * Mathf.Clamp01(1f - (elevation - 9f) / 3f);
                    if (bandmask <= 0f) continue;
                    // Red below the unit's setting angle, white above it, with a narrow blend.
                    float white = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(fx.Setting - 0.05f, fx.Setting + 0.05f, elevation));
                    col = Color.Lerp(Layout.Red, Layout.PapiWhite, white);
                    gain = Mathf.Max(night, dayPapi) * fx.Intensity * bandmask;
                    // PAPIs are drawn larger while it is darker than half night.
                    if (night < 0.5f) size = 1.4f;
                    break;
                }
                case Kind.Taxi:
                    col = Layout.Blue;
                    gain = night * fx.Intensity;
                    break;
                case Kind.Beacon:
                {
                    // Rotating beacon: green beam, white beam opposite (two guard beams for seq 1),
                    // plus a near-field glow.
                    float az = Mathf.Atan2(toCam.x, toCam.z) * Mathf.Rad2Deg;
                    float beam = Beam(az, beaconAngle);
                    // Seq 1 gives two guard beams 8 degrees either side of the opposite bearing.
                    // Other values give one beam exactly opposite.
                    float guards = fx.Seq == 1 ? Mathf.Max(Beam(az, beaconAngle + 172f), Beam(az, beaconAngle + 188f))
                                               : Beam(az, beaconAngle + 180f);
                    // The near-field glow fades linearly to zero at 600.
                    float glow = Mathf.Clamp01(1f - d / 600f) * 0.25f;
                    col = Layout.BeaconGreen * (beam + glow * 0.5f)
                          + Layout.PapiWhite * guards
                          + Layout.BeaconGreen * 0.03f;
                    gain = night * fx.Intensity * 1.4f;
                    size = 0.6f + 1.2f * Mathf.Max(beam, guards);
                    break;
                }
                default: // Flood
                {
                    // Brighter when the lamp faces the camera.
                    float toward = (toCam.x * fx.Dir.x + toCam.z * fx.Dir.z) * inv;
                    col = Layout.FloodColour;
                    // The factor runs from 0.2 to 1 and is full once toward reaches 0.35.
                    gain = night * fx.Intensity * Mathf.Lerp(0.2f, 1f, Mathf.Clamp01(toward * 2f + 0.3f));
                    // The fixture is added before the gain and fade tests, so a floodlight can
                    // feed UpdateSpots even when its glow is dropped.
                    if (fx.Pool) _near.Add((ap, i, d));

                    if (pools && fx.Pool && poolCount < poolBuf.Length && d < 4000f)
                    {
                        // Pools are full strength up to 2500 and fade to zero at 4000. At d = 3250
                        // the factor is 0.5.
                        float k = Mathf.Clamp01(1f - (d - 2500f) / 1500f);
                        // Pool positions are shifted by the floating origin.
                        poolBuf[poolCount].position = fx.PoolPos - off;
                        poolBuf[poolCount].rotation3D = new Vector3(0f, fx.PoolHeading, 0f);
                        poolBuf[poolCount].startSize3D = new Vector3(fx.PoolSize, 1f, fx.PoolSize * 1.3f);
                        poolBuf[poolCount].startColor = Rgb(Layout.FloodColour, k * night);
                        poolCount++;
                    }
                    break;
                }
            }

            // Below this gain, Rgb would give an almost black particle, so it is skipped.
            if (gain <= 0.004f) continue;

            // Where fixtures are drawn as shapes, fade the glow as the lens grows past a few pixels
            // so it never pops.
            if (ap.FixturesLive && d < f.FixtureDistance)
            {
                float lens = FixtureField.LensSize(in fx);
                if (lens > 0f)
                {
                    // pixels is the lens's on-screen size. The glow is full below 1.5 px and gone
                    // at 5 px. At 3.25 px it is halved.
                    float pixels = lens / (d * f.MetresPerPixel);
                    gain *= Mathf.Clamp01((5f - pixels) / 3.5f);
                    if (gain <= 0.004f) continue;
                }
            }

            // Fade out over the last fifth of the range, never pop.
            float fadeStart = maxD * 0.8f;
            // For example, with maxD 10000 the fade starts at 8000, and d = 9000 gives a factor of
            // 0.5.
            float k0 = d > fadeStart ? 1f - (d - fadeStart) / (maxD * 0.2f) : 1f;
            // Range fog from the visibility distance; 40% always remains, so it reads as a haze, not a wall.
            float fog = Mathf.Exp(-d / f.VisibilityRange);
            gain *= k0 * (0.4f + 0.6f * fog);
            if (gain <= 0.004f) continue;

            // The size grows with distance so the glow keeps roughly Pixels(kind) on screen.
            // MinSize stops near fixtures from shrinking below a world size.
            float world = Mathf.Max(MinSize(fx.Kind), d * f.MetresPerPixel * Pixels(fx.Kind) * f.SizeScale) * size;
            // Pull the sprite toward the camera so it clears the ground; the cap keeps close ones
            // short of the camera, and the size shrinks to keep the same on-screen size.
            float stand = Mathf.Min(1f + world * 0.5f, d * 0.25f);
            // Shrinking by (d - stand)/d keeps the angular size the same after moving the sprite
            // stand metres closer.
            world *= (d - stand) * inv;

            var cell = fx.P + toCam * (inv * stand);
            var p = buf[count];
            p.position = cell - off;
            p.startSize = world;
            p.startColor = Rgb(col, gain);
            buf[count] = p;
            count++;
        }
    }

    private void UpdateSpots(in Frame f)
    {
        // Real lights are used only above 5% night.
        int max = f.Night > 0.05f ? Mathf.Clamp(f.RealLights, 0, _spots.Length) : 0;
        int used = 0;
        if (max > 0 && _near.Count > 0)
        {
            _near.Sort((x, y) => x.Dist.CompareTo(y.Dist));
            // used advances with k, so each entry taken fills the next slot in order.
            for (int k = 0; k < _near.Count && used < max; k++, used++)
            {
                var (ap, i, dist) = _near[k];
                // The list is sorted, so once one floodlight is past 450, all later ones are too.
                if (dist > 450f) break;
                var fx = ap.Fixtures[i];
                // Fade from 300 to 450 m so the spot retires smoothly.
                float spotK = Mathf.Clamp01(1f - (dist - 300f) / 150f);
                var s = Spot(used);
                s.transform.position = fx.P - f.Offset;
                // The spot aims from the lamp toward its pool position.
                s.transform.rotation = Quaternion.LookRotation(fx.PoolPos - fx.P, Vector3.up);
                s.color = Layout.FloodColour;
                // Tint is capped at 3 so high settings can't overdrive the real lights.
                s.intensity = 60f * spotK * f.Night * Mathf.Min(f.Tint, 3f);
                if (!s.enabled) s.enabled = true;
            }
        }

        // Slots not filled this frame are switched off, not destroyed, so they can be reused.
        for (int i = used; i < _spots.Length; i++)
        {
            if (_spots[i] != null && _spots[i].enabled) _spots[i].enabled = false;
        }

        SpotsOn = used;
    }

    /// <summary>
    /// Returns the Light for a slot, creating the shared root and a shadowless spot light on first
    /// use.
    /// </summary>
    private Light Spot(int slot)
    {
        var s = _spots[slot];
        if (s != null) return s;
        if (_spotRoot == null)
        {
            _spotRoot = new GameObject("AirportLights Real Lights");
            Object.DontDestroyOnLoad(_spotRoot);
        }
        var go = new GameObject("Floodlight " + slot);
        go.transform.SetParent(_spotRoot.transform, false);
        s = go.AddComponent<Light>();
        s.type = LightType.Spot;
        s.spotAngle = 110f;
        s.innerSpotAngle = 60f;
        s.range = 70f;
        s.shadows = LightShadows.None;
        s.renderMode = LightRenderMode.Auto;
        _spots[slot] = s;
        return s;
    }

    /// <summary>
    /// Gives 0 at a cosine of 0.15 or less between the camera direction and the reversed Dir, and
    /// is full at 0.65.
    /// </summary>
    private static float Facing(Vector3 to, Vector3 dir, float inv)
        => Mathf.Clamp01((-(to.x * dir.x + to.z * dir.z) * inv - 0.15f) / 0.5f);

    /// <summary>A Gaussian flash of the given width once per period, offset by <paramref name="at"/>.</summary>
    private static float Pulse(float time, float period, float at, float width)
    {
        // The offset from the flash time is wrapped into ±period/2, so the Gaussian repeats once
        // per period.
        float d = (time % period) - at;
        if (d > period * 0.5f) d -= period;
        if (d < -period * 0.5f) d += period;
        float x = d / width;
        return Mathf.Exp(-x * x);
    }

    private static float Beam(float bearing, float beam)
    {
        // DeltaAngle takes the shortest signed difference, so beams wrap across 0/360. The value
        // falls to about 0.37 at 4.5 degrees off.
        float d = Mathf.DeltaAngle(bearing, beam) / 4.5f;
        return Mathf.Exp(-d * d);
    }

    /// <summary>
    /// Per-kind draw range, also capped by FarClip in both culling steps.
    /// </summary>
    private static float MaxDistance(Kind k) => k switch
    {
        Kind.Edge or Kind.Threshold => 16000f,
        Kind.Centre => 10000f,
        Kind.Tdz => 8000f,
        Kind.Approach => 22000f,
        Kind.Flasher => 28000f,
        Kind.Reil => 18000f,
        Kind.Papi => 14000f,
        Kind.Taxi => 6000f,
        Kind.Beacon => 40000f,
        _ => 15000f,
    };

    /// <summary>
    /// Target on-screen size in pixels for each kind.
    /// </summary>
    private static float Pixels(Kind k) => k switch
    {
        Kind.Edge => 2.6f,
        Kind.Threshold => 3f,
        Kind.Centre or Kind.Tdz => 2.2f,
        Kind.Approach => 2.8f,
        Kind.Flasher => 5f,
        Kind.Reil => 4.5f,
        Kind.Papi => 3.4f,
        Kind.Taxi => 2.2f,
        Kind.Beacon => 6f,
        _ => 4.5f,
    };

    /// <summary>
    /// Smallest world size a sprite may have, before the per-case size factor.
    /// </summary>
    private static float MinSize(Kind k) => k switch
    {
        Kind.Centre or Kind.Tdz or Kind.Taxi => 0.4f,
        Kind.Edge or Kind.Threshold => 0.5f,
        Kind.Approach => 0.6f,
        Kind.Papi => 0.7f,
        Kind.Reil => 1f,
        Kind.Flasher => 1.2f,
        Kind.Beacon => 1.5f,
        _ => 1.6f,
    };

    /// <summary>
    /// Bakes gain into the RGB bytes with alpha always 255. Values over 1 saturate at 255.
    /// </summary>
    private static Color32 Rgb(Color c, float k) =>
        new(ToByte(c.r * k), ToByte(c.g * k), ToByte(c.b * k), 255);

    private static byte ToByte(float v)
    {
        if (v <= 0f) return 0;
        if (v >= 1f) return 255;
        return (byte)(v * 255f);
    }

    /// <summary>
    /// Turns off all three outputs and zeroes the counters without freeing anything.
    /// </summary>
    public void Hide()
    {
        _glows.Hide();
        _pools.Hide();
        for (int i = 0; i < _spots.Length; i++)
            if (_spots[i] != null && _spots[i].enabled) _spots[i].enabled = false;
        Drawn = 0;
        PoolsDrawn = 0;
        SpotsOn = 0;
    }

    /// <summary>
    /// Frees both batches and destroys the spot root, which also removes every spot Light under it.
    /// </summary>
    public void Dispose()
    {
        _glows.Dispose();
        _pools.Dispose();
        if (_spotRoot != null) Object.Destroy(_spotRoot);
        _spotRoot = null;
    }
}
