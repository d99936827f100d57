/*
 * Builds all the mod's visual and audio assets from resources embedded in the assembly, then plays
 * explosions with them. Art.Load must run before anything reads Enamel, Models, Icons or Clips. It
 * decodes textures, a compressed mesh stream and a raw PCM sound bank, reading each in the order
 * its bytes are laid out. Helper methods attach children, renderers and 3D audio sources, and
 * lazily build seven-segment digits out of cubes. BlastSound.Play picks the listener, computes a
 * Mix through Route, shakes the camera once, and spawns a short-lived object whose LateUpdate
 * recomputes that Mix every frame until the clip ends.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;

namespace VolatileScrap;

/// Every original mesh, sprite, shader, tone and camera shove in the mod lives
/// here. No asset or resource is taken from the game or any other mod.
internal static class Art
{
    internal static Material Enamel, Ember, Flame, Plumes;
    /// <summary>
    /// Four slots, one per salvage model, filled by Load and named from Rules.Labels.
    /// </summary>
    internal static readonly Mesh[] Models = new Mesh[4];
    internal static readonly Sprite[] Icons = new Sprite[4];
    /// <summary>
    /// Eight slots filled in bank order by Load; Play indexes this by blast kind.
    /// </summary>
    internal static readonly AudioClip[] Clips = new AudioClip[8];
    static Mesh cube;

    /// <summary>
    /// Resource names are the file name prefixed with "Volatile.".
    /// </summary>
    static Stream Read(string file) =>
        typeof(Art).Assembly.GetManifestResourceStream("Volatile." + file);

    static Texture2D Image(string name)
    {
        using Stream stream = Read(name);
        using var r = new BinaryReader(stream);
        // The 2x2 size is only a placeholder, because LoadImage resizes the texture to the decoded
        // image; passing true to it afterwards makes the texture non-readable.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true) { hideFlags = HideFlags.HideAndDontSave };
        if (!texture.LoadImage(r.ReadBytes((int)stream.Length), true)) throw new IOException(name);
        return texture;
    }
    static Material Tint(Color color, float glow = 0)
    {
        var material = new Material(Shader.Find("HDRP/Lit")) { hideFlags = HideFlags.HideAndDontSave };
        material.SetColor("_BaseColor", color);
        material.SetFloat("_Smoothness", 0.26f);   // a touch wetter, brighter highlights against the tiles
        // Emission is the linear colour scaled by glow, so Flame at 11 glows about twice as
        // strongly as Ember at 5.
        if (glow > 0) material.SetColor("_EmissiveColor", color.linear * glow);
        return material;
    }

    internal static void Load()
    {
        // One white enamel texture serves as both the base colour and the emission map.
        var enamel = Image("enamel.png");
        Enamel = Tint(Color.white, 0.084f);
        Enamel.SetTexture("_BaseColorMap", enamel);
        Enamel.SetFloat("_Metallic", 0.19f);
        // The keyword is needed for HDRP to sample the emissive map; without it the enamel texture
        // would only tint the base colour.
        Enamel.EnableKeyword("_EMISSIVE_COLOR_MAP");
        Enamel.SetTexture("_EmissiveColorMap", enamel);
        Ember = Tint(new Color(1, 0.18f, 0.035f), 5f);
        Flame = Tint(new Color(1, 0.68f, 0.17f), 11f);
        var sheet = Image("plumes.png");
        sheet.wrapMode = TextureWrapMode.Clamp; sheet.filterMode = FilterMode.Trilinear;
        Plumes = new Material(Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default"))
        {
            name = "Volatile | Turbulence",
            mainTexture = sheet,
            hideFlags = HideFlags.HideAndDontSave
        };

        // Each of the four records holds a vertex count and an index count, then eight floats per
        // vertex (position, normal, UV), then the indices as 16-bit values; reading in any other
        // order misaligns every following record.
        using (var gz = new DeflateStream(Read("salvage.mesh"), CompressionMode.Decompress))
        using (var r = new BinaryReader(gz))
            for (int o = 0; o < 4; o++)
            {
                int vertices = r.ReadInt32();
                var triangles = new int[r.ReadInt32()];
                var points = new Vector3[vertices]; var normals = new Vector3[vertices];
                var map = new Vector2[vertices];
                for (int i = 0; i < vertices; i++)
                {
                    points[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    normals[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    map[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                }
                // Indices are stored as UInt16, which matches Unity's default 16-bit mesh index
                // format.
                for (int i = 0; i < triangles.Length; i++) triangles[i] = r.ReadUInt16();
                Models[o] = new Mesh
                {
                    name = Rules.Labels[o], hideFlags = HideFlags.HideAndDontSave,
                    vertices = points, normals = normals, uv = map, triangles = triangles
                };
                Models[o].RecalculateBounds();
                var icon = Image("icon" + o + ".png");
                // The pivot is at the centre and 100 pixels map to one world unit.
                Icons[o] = Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height),
                    Vector2.one / 2, 100, 0, SpriteMeshType.FullRect);
                Icons[o].name = Rules.Labels[o]; Icons[o].hideFlags = HideFlags.HideAndDontSave;
            }

        // The bank holds eight clips in sequence, each a sample count followed by that many 16-bit
        // PCM samples.
        using (var r = new BinaryReader(Read("sound.bank")))
            for (int o = 0; o < 8; o++)
            {
                int count = r.ReadInt32();
                var samples = new float[count];
                byte[] pcm = r.ReadBytes(2 * count);
                // Dividing by 32768 maps the signed 16-bit range onto -1 to just under 1, for
                // example -32768 to -1 and 16384 to 0.5.
                for (int i = 0; i < count; i++) samples[i] = System.BitConverter.ToInt16(pcm, i * 2) / 32768f;
                // Clips are mono at 32000 Hz, so a count of 32000 gives one second.
                AudioClip clip = Clips[o] = AudioClip.Create("Volatile " + o, count, 1, 32000, false);
                if (clip) { clip.hideFlags = HideFlags.HideAndDontSave; clip.SetData(samples, 0); }
            }
    }

    internal static Transform Child(Transform root, string name, Vector3 pos)
    {
        var child = new GameObject(name);
        // Passing false keeps the child's local transform rather than its world transform, so
        // localPosition is relative to root.
        child.transform.SetParent(root, false);
        child.transform.localPosition = pos;
        return child.transform;
    }
    internal static MeshRenderer Visible(Transform t, Mesh mesh, Material mat)
    {
        t.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        var r = t.gameObject.AddComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = ShadowCastingMode.Off;
        return r;
    }
    internal static AudioSource Audio(GameObject obj, float near, float far)
    {
        var s = obj.AddComponent<AudioSource>();
        // Full 3D blend with linear rolloff: volume falls linearly from near to far, and Doppler
        // is off.
        s.playOnAwake = false; s.spatialBlend = 1; s.minDistance = near; s.maxDistance = far;
        s.rolloffMode = AudioRolloffMode.Linear; s.dopplerLevel = 0;
        return s;
    }

    /// <summary>
    /// Takes Unity's built-in cube mesh by creating a primitive once and caching its shared mesh.
    /// </summary>
    internal static Mesh Block
    {
        get
        {
            if (cube) return cube;
            var primitive = GameObject.CreatePrimitive(PrimitiveType.Cube);
            cube = primitive.GetComponent<MeshFilter>().sharedMesh;
            // Destroy is deferred to the end of the frame, so the primitive is deactivated first
            // to keep it from rendering meanwhile.
            primitive.SetActive(false);
            Object.Destroy(primitive);
            return cube;
        }
    }
    /// Seven-segment bit patterns for the digits 0-9; digit meshes are built lazily.
    static readonly int[] segments = { 0x3f, 0x06, 0x5b, 0x4f, 0x66, 0x6d, 0x7d, 0x07, 0x7f, 0x6f };
    static Mesh[] digits = new Mesh[10];
    /// <summary>
    /// The number must be 0-9, or the array lookups throw; each mesh is built once and cached.
    /// </summary>
    internal static Mesh Digit(int number)
    {
        if (digits[number]) return digits[number];
        var parts = new List<CombineInstance>();
        // Segment centres, in metres.
        int[] x = { 0, 1, 1, 0, -1, -1, 0 }, y = { 2, 1, -1, -2, -1, 1, 0 };
        // Bit o of the pattern selects the segment centred at (x[o], y[o]) times 0.021 m. Segments
        // on the centre line (x == 0) are flattened horizontally, the others vertically, and all
        // are 4 mm deep.
        for (int o = 0; o < 7; o++) if ((segments[number] & (1 << o)) != 0)
            parts.Add(new CombineInstance
            {
                mesh = Block,
                transform = Matrix4x4.TRS(new Vector3(x[o] * .021f, y[o] * .021f, 0), Quaternion.identity,
                x[o] == 0 ? new Vector3(.037f, .008f, .004f) : new Vector3(.008f, .037f, .004f))
            });
        var m = new Mesh { hideFlags = HideFlags.HideAndDontSave };
        m.CombineMeshes(parts.ToArray());
        return digits[number] = m;
    }

}

/// Plays one blast and keeps routing it to the listener while it rings.
internal sealed class BlastSound : MonoBehaviour
{
    /// <summary>
    /// Kept so LateUpdate can recompute the route each frame with the same inputs as Play.
    /// </summary>
    int kind; Vector3 origin; bool indoor;
    static readonly ExitLink[] None = new ExitLink[0];
    ExitLink[] doors;
    internal AudioSource Speaker; internal AudioLowPassFilter Filter;

    /// <summary>
    /// Point is where the speaker sits, Spatial is the 3D blend and Hz is the low-pass cutoff; a
    /// null Shake means no shake.
    /// </summary>
    internal struct Mix
    {
        internal Vector3 Point; internal float Volume, Spatial, Hz;
        internal ScreenShakeType? Shake;
    }

    /// <summary>
    /// A dead local player who is spectating hears through the spectated player.
    /// </summary>
    internal static PlayerControllerB Listener()
    {
        var player = Wire.Me;
        return player && player.isPlayerDead && player.spectatedPlayerScript
            ? player.spectatedPlayerScript : player;
    }
    internal static Vector3 Ear(PlayerControllerB player)
    {
        // Only the local player's camera is read; any other player gets a point 1.65 m above their
        // feet.
        return player == Wire.Me && player.gameplayCamera
            ? player.gameplayCamera.transform.position : player.transform.position + Vector3.up * 1.65f;
    }
    internal static float Best(ExitLink[] exits, int k, Vector3 at, Vector3 ear, bool tick, out Vector3 point)
    {
        // Tick sounds carry less far. For a blast of kind 0 the reach is 25, so an ear 13.5 m from
        // a mouth gets InverseLerp 0.5, SmoothStep 0.5, and half of that exit's remaining
        // strength.
        float reach = tick ? k == 3 ? 54 : k == 2 ? 32 : 14
                       : k == 3 ? 105 : k == 2 ? 56 : k == 1 ? 34 : 25;
        float best = 0; point = default(Vector3);
        foreach (var e in exits)
        {
            float left = e.Reach(k, at);
            // Exits with nothing left to pass are skipped, and the strongest remaining exit wins,
            // giving its mouth as the sound point.
            if (left <= 0) continue;
            float measured = Vector3.Distance(ear, e.Mouth);
            float pass = left * (1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(2, reach, measured)));
            if (pass > best) { best = pass; point = e.Mouth; }
        }
        return best;
    }
    internal static Mix Route(int k, Vector3 at, bool inside, ExitLink[] exits, Vector3 ear, bool earInside)
    {
        bool heavy = k >= 2;
        float floor = k == 3 ? .13f : k == 2 ? .145f : 0;
        var m = new Mix { Point = ear, Volume = floor, Spatial = 0, Hz = k == 3 ? 600 : 720 };
        if (heavy) m.Shake = ScreenShakeType.Big;
        // When the ear and the blast are on the same side, loudness falls off with direct
        // distance. For kind 1, near is 5 and far is 72, so at 38.5 m the signal is 0.5.
        if (earInside == inside)
        {
            float measured = Vector3.Distance(ear, at);
            float near = k == 3 ? 38 : 3 + 2 * k, far = k == 3 ? 245 : 48 + 24 * k;
            float signal = 1 - Mathf.InverseLerp(near, far, measured);
            m.Point = at;
            m.Volume = heavy ? Mathf.Max(floor, signal) : signal;
            // Heavy blasts stay audible at the floor and turn 3D only above it. For kind 3 with a
            // signal of 0.2, Spatial is 0.07 / 0.22, about 0.32, and the cutoff rises from 600 Hz
            // to about 2760 Hz.
            m.Spatial = heavy ? Mathf.Clamp01((signal - floor) / .22f) : 1;
            m.Hz = heavy ? Mathf.Lerp(m.Hz, 22000, m.Spatial * m.Spatial) : 22000;
            if (measured < Rules.Radius[k] * 1.8f)
                m.Shake = measured < Rules.Radius[k] * .75f ? ScreenShakeType.Small : ScreenShakeType.Big;
        }
        else if (inside)
        {
            // A blast inside heard from outside comes out of the best exit mouth, louder and
            // brighter as more of it passes.
            float pass = Best(exits, k, at, ear, false, out Vector3 mouth);
            if (pass <= 0) return m;
            m.Point = mouth; m.Volume = Mathf.Lerp(floor, .69f, pass);
            m.Spatial = Mathf.Min(1, pass * 3.5f); m.Hz = Mathf.Lerp(m.Hz, 2200, pass);
            float measured = Vector3.Distance(ear, mouth);
            if (measured < Rules.Radius[k] * .85f && pass > .09f)
                m.Shake = heavy && measured < (k == 3 ? 16 : 7) && pass > .46f
                    ? ScreenShakeType.Small : ScreenShakeType.Big;
        }
        // With the ear inside and the blast outside, the default Mix stays in place: a flat,
        // muffled floor at the ear, and silence for kinds below 2.
        return m;
    }
    internal static void Play(int k, Vector3 at, bool inside, ExitLink[] exits)
    {
        var player = Listener(); if (!player) return;
        Vector3 ear = Ear(player);
        var sound = Route(k, at, inside, exits ?? None, ear, player.isInsideFactory);
        // Shake is applied only here, once per blast; LateUpdate never shakes.
        if (sound.Shake.HasValue && HUDManager.Instance) HUDManager.Instance.ShakeCamera(sound.Shake.Value);
        if (sound.Volume <= 0) return;
        var d = new GameObject("Volatile Scrap | Blast sound");
        var voice = d.AddComponent<BlastSound>();
        voice.kind = k; voice.origin = at; voice.indoor = inside; voice.doors = exits ?? None;
        // Near and far distances of 900 and 901 leave Unity's rolloff out of the way, so Route's
        // volume alone sets loudness.
        voice.Speaker = Art.Audio(d, 900, 901);
        voice.Filter = d.AddComponent<AudioLowPassFilter>(); voice.Filter.lowpassResonanceQ = 1;
        voice.Set(sound);
        AudioClip clip = Art.Clips[k];
        voice.Speaker.PlayOneShot(clip, k == 3 ? 1.65f : .84f);
        // If the clip is missing, the object is removed after one second.
        Destroy(d, clip ? clip.length + .16f : 1);
    }
    void Set(Mix m)
    {
        transform.position = m.Point;
        Speaker.volume = m.Volume; Speaker.spatialBlend = m.Spatial;
        Filter.cutoffFrequency = m.Hz;
    }
    void LateUpdate()
    {
        var player = Listener();
        if (!player) { Speaker.volume = 0; return; }
        // Rerouting each frame follows the listener as they move, switch spectated player, or
        // cross between inside and outside.
        Set(Route(kind, origin, indoor, doors, Ear(player), player.isInsideFactory));
    }
}
