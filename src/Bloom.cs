/*
 * Spawns a self-contained explosion effect as a GameObject whose only visual is one dynamic mesh
 * of camera-facing cards, rebuilt every frame. Create or Exit configures a Bloom; Allocate fills
 * per-kind seeds and quad buffers; StartCloud hooks Face into HDRP's per-camera callback. Update
 * then advances age, and Simulate regenerates every card through Aftershock or DoorwayPlume into
 * the shared cards array. Fill sorts the cards back to front for each camera orientation and
 * writes the vertices. When FogAtlas is active, Paint first renders each card's sprite into its
 * own atlas square and Map points the world quads at those squares; otherwise SpriteUV samples the
 * sprite sheet directly and uses vertex colours.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace VolatileScrap
{
    // FX-only smoke, dust, flame, shrapnel and compact streaks. Nothing here
    // scans entities, changes health or affects collision tables.
    public sealed class Bloom : MonoBehaviour
    {
        /// <summary>
        /// Cell indices in the 4 by 4 sprite sheet read by SpriteUV. Cells 12 to 15 form its last
        /// row, while cells 0 to 11 hold the per-seed puff sprites chosen as tile, tile + 4 and
        /// tile + 8.
        /// </summary>
        private const int Halo = 12;
        private const int Streak = 13;
        private const int Chip = 14;
        private const int Jet = 15;
        /// <summary>
        /// Sector and ring counts used by SampleFloor for the large kind; smaller kinds use 12
        /// sectors and 3 rings.
        /// </summary>
        private const int Sectors = 32, Rings = 6;
        // Level-scaled durations: the large explosion lasts longest,
        // with smaller kinds finishing sooner instead of sharing one clock.
        private static readonly float[] durations = { 3.3f, 4.5f, 6f, 13.5f };
        /// <summary>
        /// Per-kind tables indexed by kind 0 to 3, where index 3 is the large kind (big). The size
        /// is the world scale multiplied into every offset and card dimension.
        /// </summary>
        private static readonly float[] sizes = { 1.7f, 3.45f, 5.9f, 34f };
        /// <summary>
        /// Doorway plume size and lifetime per kind, before Exit scales them by strength.
        /// </summary>
        private static readonly float[] exitSizes = { 1f, 1.45f, 2.15f, 3.5f };
        private static readonly float[] exitLives = { 1.65f, 2.05f, 2.65f, 3.55f };
        /// <summary>
        /// count is the number of cards filled this tick; plumeCount marks where the plume cards
        /// end, which FogAtlas.Pack uses to give them the largest atlas squares.
        /// </summary>
        private int kind, count, plumeCount;
        private FogAtlas fog;
        private float age, life, scale;
        /// <summary>
        /// ground is the starting floor offset relative to the origin; spacing and steps describe
        /// the radial sample grid stored in elevations.
        /// </summary>
        private float ground, spacing;
        private int directions, steps;
        private bool big;
        private Mesh cloud;
        private Light glow;
        private Seed[] seeds;
        private Card[] cards;
        private float[] elevations;
        private Vector3[] positions;
        private Vector2[] uv;
        private Color[] colors;
        /// <summary>
        /// order and depths are scratch arrays for the per-camera sort; indices holds two fixed
        /// triangles per card and is not changed after Allocate.
        /// </summary>
        private int[] indices, order;
        private float[] depths;
        /// <summary>
        /// Frame number of the last Fill. A value of -1 forces the next Fill to rebuild even if the
        /// camera has not moved.
        /// </summary>
        private int prepared = -1;
        private Vector3 priorFacing, priorTop;
        /// <summary>
        /// wind is a fixed horizontal drift direction added to plume puffs, spray dust and doorway
        /// fire.
        /// </summary>
        private static readonly Vector3 up = Vector3.up, wind = new Vector3(0.85f, 0f, -0.32f);
        private static readonly Color warm = new Color(1f, 0.53f, 0.11f), amber = new Color(1f, 0.17f, 0.012f);
        private bool isExit;
        private Vector3 exitForward, exitRight;
        private float intensity;
        private int puffs;

        /// <summary>
        /// Each blast is its own GameObject at the blast position; Build schedules its destruction,
        /// so the caller keeps no reference.
        /// </summary>
        internal static void Create(int k, Vector3 position)
        {
            GameObject group = new GameObject("Volatile Scrap | Aftershock");
            group.transform.position = position;
            group.AddComponent<Bloom>().Build(k);
        }

        /// <summary>
        /// Smoothstep on a clamped input: 0 at or below 0, 1 at or above 1, and 0.5 at 0.5.
        /// </summary>
        private static float Ease(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }
        /// <summary>
        /// Returns 1 until t reaches a and 0 once t passes b, with a smooth ramp between; for
        /// example, Fade(0.5, 0, 1) gives 0.5.
        /// </summary>
        private static float Fade(float t, float a, float b) { return 1f - Ease((t - a) / (b - a)); }
        /// <summary>
        /// Rises from 0 toward 1 as 1 − e^−x, so Open(1) is about 0.63 and negative inputs give 0.
        /// </summary>
        private static float Open(float x) { return 1f - Mathf.Exp(-Mathf.Max(0f, x)); }

        /// <summary>
        /// kind must be set before Allocate because the seed generator is keyed on it. SampleFloor
        /// must run before StartCloud because the first Simulate already queries Height through
        /// GroundFront and Spray.
        /// </summary>
        private void Build(int k)
        {
            kind = k; big = k == 3; scale = sizes[k]; life = durations[k];
            // The flash light sits above the origin at 0.4 of the scale, capped at 4 units.
            glow = Art.Child(transform, "Bounce light", up * Mathf.Min(scale * 0.4f, 4f)).gameObject.AddComponent<Light>();
            glow.type = LightType.Point; glow.shadows = LightShadows.None; glow.range = scale * 2.4f;
            // Every seed index read by Plume, GroundFront and Spray stays below the seed count:
            // the large kind reaches index 530 of 640, and kind 2 reaches 327 of 340.
            Allocate(big ? 1450 : 620, big ? 640 : 340);
            ground = -Rules.Floor[k]; SampleFloor();
            StartCloud("Aftershock plume");
            // The object lives for the effect life plus 0.1 s, extended to the length of
            // Art.Clips[k] plus 0.15 s when that entry exists. Update stops drawing at life
            // regardless.
            Destroy(gameObject, Mathf.Max(life + 0.1f, Art.Clips[k] ? Art.Clips[k].length + 0.15f : 0f));
        }
        /// <summary>
        /// Sizes every buffer from capacity once, so no per-frame allocation happens; Add drops
        /// cards beyond capacity.
        /// </summary>
        private void Allocate(int capacity, int seedCount)
        {
            cards = new Card[capacity]; order = new int[capacity]; depths = new float[capacity];
            positions = new Vector3[capacity * 4]; uv = new Vector2[positions.Length]; colors = new Color[positions.Length]; indices = new int[capacity * 6];
            // Each card owns four consecutive vertices and six consecutive indices, forming the
            // triangles (v, v+1, v+2) and (v, v+2, v+3).
            for (int i = 0; i < capacity; i++) { int v = i * 4, t = i * 6; indices[t] = v; indices[t + 1] = v + 1; indices[t + 2] = v + 2; indices[t + 3] = v; indices[t + 4] = v + 2; indices[t + 5] = v + 3; }
            // The generator is seeded only by kind, so every blast of the same kind, and every
            // doorway plume of the same k, unfolds identically.
            System.Random rng = new System.Random(721 + kind * 2713);
            Func<float> Pick = () => (float) rng.NextDouble();
            seeds = new Seed[seedCount];
            // Seed directions step by about 2.399963 radians with a little jitter, spreading
            // consecutive seeds evenly around the circle. a to d are uniform in [0, 1), turn is in
            // [-1, 1), and tile picks one of four puff sprites.
            for (int i = 0; i < seeds.Length; i++) { float a = i * 2.399963f + 0.18f * Pick(); seeds[i] = new Seed { a = Pick(), b = Pick(), c = Pick(), d = Pick(), turn = Pick() * 2f - 1f, dir = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)), tile = rng.Next(4) }; }
        }
        /// <summary>
        /// Must follow Allocate, since FogAtlas sizes its squares from cards. Subscribing Face
        /// makes every HDRP camera re-sort the cards before rendering. The immediate Simulate and
        /// Fill fill the mesh from the local player's camera rotation, or identity, before the
        /// first camera callback.
        /// </summary>
        private void StartCloud(string title)
        {
            cloud = new Mesh { name = title }; cloud.MarkDynamic();
            MeshRenderer visual = Art.Visible(transform, cloud, Art.Plumes);
            visual.receiveShadows = false; visual.allowOcclusionWhenDynamic = true;
            // Returns null when the atlas path cannot be used, leaving the material passed to
            // Art.Visible on the renderer.
            fog = FogAtlas.TryCreate(this, visual);
            RenderPipelineManager.beginCameraRendering += Face;
            Simulate();
            GameNetcodeStuff.PlayerControllerB me = Wire.Me;
            Fill(me && me.gameplayCamera ? me.gameplayCamera.transform.rotation : Quaternion.identity);
        }
        /// <summary>
        /// This also runs at end of life, because Update sets enabled to false, so Face stops being
        /// called.
        /// </summary>
        private void OnDisable() { RenderPipelineManager.beginCameraRendering -= Face; }
        private void OnDestroy() { fog?.Dispose(); if (cloud) Destroy(cloud); }
        private void Update()
        {
            age += Time.deltaTime;
            // At end of life the mesh is emptied, the atlas is released and the component disables
            // itself; the object remains until the Destroy scheduled at creation.
            if (age >= life) { if (glow) glow.enabled = false; cloud.Clear(); fog?.Dispose(); fog = null; enabled = false; return; }
            Simulate();
        }

        private void Simulate()
        {
            // Cards are rebuilt from scratch each tick; resetting prepared makes the next Fill
            // re-sort even for an unchanged camera.
            count = 0; prepared = -1;
            if (isExit) DoorwayPlume(); else Aftershock();
            // Fall back for the whole group as soon as the atlas pass fails,
            // so the plume does not remain on a material it cannot feed.
            if (fog != null && count > 0 && !fog.Paint(this)) { fog.Dispose(); fog = null; }
        }
        /// <summary>
        /// Emits cards in category order: plume first (its end recorded in plumeCount), then the
        /// ground front, then spray and chips, then the lens flash.
        /// </summary>
        private void Aftershock()
        {
            float a = age;
            // Light intensity is the sum of a fast and a slow exponential decay. For the large
            // kind it starts at 5200 × 1.22 = 6344 and falls to about 5200 × (0.050 + 0.048) ≈ 509
            // at age 1.
            glow.intensity = (big ? 5200f : 90f + kind * 190f) * (Mathf.Exp(-a * (big ? 3f : 13f)) + 0.22f * Mathf.Exp(-a * (big ? 1.52f : 5f)));
            // The colour slides from pale yellow to deep orange, about 63% of the way after 1/16 s
            // for small kinds or 1/4 s for the large one.
            glow.color = Color.Lerp(new Color(1f, 0.95f, 0.73f), new Color(1f, 0.29f, 0.048f), Open(a * (big ? 4 : 16)));
            // Once disabled the light stays off; later ticks only update its intensity value.
            if (glow.intensity < 0.03f) glow.enabled = false;
            Plume(); plumeCount = count; GroundFront(); Spray();
            // The flash lasts 0.62 s for the large kind and 0.16 + 0.045 × kind s otherwise, for
            // example 0.25 s for kind 2.
            float lens = Fade(a, 0f, big ? 0.62f : 0.16f + kind * 0.045f);
            if (lens > 0f)
            {
                // Flash width grows from 0.55 to 2.3 times the scale.
                float w = scale * (0.55f + 1.75f * Open(a * (big ? 7 : 23)));
                // Two Halo cards with colour channels above 1, one tall glow and one flat wide
                // streak, both sorted as if 5 units below the origin rather than at their own
                // position.
                Add(up * (0.27f * w), Halo, 2.2f * w, 1.92f * w, 0f, new Color(4f, 1.8f, 0.59f), lens * 0.63f, default, -up * 5f);
                Add(up * 0.04f * w, Halo, 4.1f * w, 0.44f * w, 0f, new Color(3f, 1.4f, 0.29f), lens * 0.87f, default, -up * 5f);
            }
        }
        /// <summary>
        /// Rejects near-invisible or degenerate cards and ignores cards past capacity; opacity
        /// becomes the tint's alpha. A zero key means the card sorts by its own position, and a
        /// zero axis means it turns by angle instead of aligning to a direction.
        /// </summary>
        private void Add(Vector3 p, int tile, float w, float h, float angle, Color tint, float opacity, Vector3 axis = default(Vector3), Vector3 key = default(Vector3))
        {
            if (opacity < 0.002f || w < 0.001f || h < 0.001f || count >= cards.Length) return;
            tint.a = Mathf.Clamp01(opacity);
            cards[count++] = new Card { p = p, cell = tile, w = w, h = h, angle = angle, tint = tint, axis = axis, key = key == default(Vector3) ? p : key };
        }
        // Blend each puff between smoke, lit ash and flame sprites by its
        // heat, all sorted by the same key.
        private void Billow(Seed s, Vector3 pos, float w, float h, float spin, float heat, float opacity, float shade, Vector3 key)
        {
            if (opacity < 0.002f) return;
            int tile = s.tile;
            // Ash reaches 1 at heat 0.417; flame begins above 0.4 and is full at about 0.83. For
            // heat 0.3, ash is about 0.81 and flame 0, so smoke is drawn at opacity × 0.35 and lit
            // ash at opacity × 0.81.
            float flame = Ease((heat - 0.4f) * 2.35f), ash = Ease(heat * 2.4f);
            if (ash < 1f) Add(pos, tile + 8, w, h, spin, new Color(shade * 1.04f, shade, shade * 0.96f), opacity * (1f - ash * ash), default, key);
            if (ash > 0f && flame < 1f) Add(pos, tile + 4, w, h, spin, new Color(1.04f, 0.94f, 0.83f), opacity * ash * (1f - flame * flame), default, key);
            if (flame > 0f) Add(pos, tile, w, h, spin, new Color(1.3f + heat, 0.96f + 0.42f * heat, 0.78f + 0.32f * heat), opacity * flame, default, key);
        }
        /// <summary>
        /// Builds the rising plume from the first n seeds. Small kinds use one formula; the large
        /// kind splits into a column and cap (i &lt; 66) and a stacked stem (66 to 121).
        /// </summary>
        private void Plume()
        {
            float p = age / life;
            // 23, 31 or 39 puffs for kinds 0 to 2, and 122 for the large kind.
            int n = big ? 122 : 23 + kind * 8;
            for (int i = 0; i < n; i++)
            {
                Seed s = seeds[i];
                bool piling = big && i >= 66;
                // The first four puffs start at once. The rest start after up to 0.145 s for small
                // kinds, 0.38 s for the column and 0.47 s for the stem.
                float delay = i < 4 ? 0f : s.c * (big ? piling ? 0.47f : 0.38f : 0.145f);
                float local = age - delay; if (local < 0f) continue;
                // u is the puff's outward growth, which saturates faster for smaller kinds; for
                // kind 0 at local 0.1 s it is Open(1.23) ≈ 0.71.
                float u = Open((local + 0.016f) * (big ? 2.85f : 10.6f - kind * 1.9f));
                // Each puff fades over its own window of normalised life between 0.31 and 1, so
                // the plume thins gradually instead of vanishing at once.
                float fade = Fade(p, 0.31f + 0.22f * s.d, 0.72f + 0.28f * s.b); if (fade <= 0f) continue;
                float radial, lift, w, h, heat, shade, opacity, spin;
                if (!big)
                {
                float curl = Open(local * 1.32f), late = Ease((p - 0.12f) / 0.77f);
                radial = (0.13f + 0.59f * s.a) * u + 0.15f * Mathf.Sin(4f * s.b + 2f * local) * curl + (0.15f + 0.75f * s.c) * late;
                lift = (0.05f + 0.65f * (1f - s.a) + s.d * 0.29f) * u + (0.21f + s.b * 0.61f) * curl + p * (0.14f + 1.12f * s.c);
                // Small puffs also get a second, earlier fade multiplied into fade.
                w = (0.46f + 0.69f * s.b) * u + 0.33f * curl + 0.23f * p; fade *= Fade(p, 0.17f + s.d * 0.24f, 0.6f + 0.4f * s.a);
                // heat starts near 1 and falls with local time, faster for smaller kinds, so puffs
                // turn from flame through ash to smoke.
                h = w * (0.87f + 0.36f * s.c); heat = 1.03f + s.turn * 0.23f - local / (0.38f + kind * 0.125f + s.d * 0.28f) - s.a * 0.23f;
                spin = s.turn * (0.67f + curl * 1.38f + local * 0.31f) + Mathf.Sin(2.9f * local + s.c * 6f) * 0.13f;
                shade = 0.34f + 0.53f * s.c + 0.24f * p; opacity = 0.13f + 0.59f * s.a;
                }
                else if (!piling)
                {
                // Separate the dense column, low skirt and short mushroom cap
                // so the mushroom reads as billowing smoke rather than a tube.
                float skirt = i < 19 ? s.b * 0.34f : 0.47f + 0.32f * s.b;
                // turn and bow add a circular churn to each column puff's radius and height.
                float turn = local * (0.97f + 0.39f * s.c) + s.d * 6.28f;
                float @out = Open(local * 0.93f), bow = Open(local * 1.62f);
                radial = skirt * (1.04f * u + 0.56f * p) + 0.128f * Mathf.Sin(turn) * bow;
                // Column puffs rise about 1.5 scale units as @out saturates, then keep climbing
                // with p; outer skirt puffs rise slightly less.
                lift = (1.5f + 0.22f * (1f - skirt) + 0.22f * s.a) * @out + 0.148f * Mathf.Cos(turn) * bow + 0.69f * p;
                w = (0.67f + 0.52f * s.a) * u + 0.25f * @out + 0.28f * p;
                // The heat value falls slowly here (divisor of at least 2.35), so the large column
                // stays hot for seconds.
                h = w * (0.65f + 0.31f * s.d); heat = 1.04f + 0.42f * s.turn - local / (2.35f + 1.3f * s.a) - skirt * 0.18f;
                spin = 0.61f * s.turn + (0.52f + local * 0.26f) * s.turn + 0.41f * Mathf.Sin(turn);
                shade = 0.31f + 0.65f * s.a + 0.27f * p; opacity = skirt;
                }
                else
                {
                // level spaces the 56 stem puffs from 0 to 55/56 by index, so each stacks at its
                // own fraction of the column height.
                float level = (i - 66) / 56f, buoyancy = Open(local * 0.91f), wobble = Mathf.Sin(2f * local + 19f * level) * 0.065f;
                lift = (1.83f * buoyancy + 0.69f * p) * level + 0.06f * u;
                // Through |2 × level − 1|, stem puffs stay narrow in the middle of the stack and
                // are wider at its bottom and top.
                radial = (0.09f + 0.18f * Mathf.Abs(2f * level - 1f) + wobble) * u;
                w = (0.34f + s.b * 0.33f + 0.37f * Mathf.Abs(2f * level - 1f)) * u + 0.27f * p;
                h = w * (1.23f + 0.33f * s.d); heat = 0.85f + 0.28f * s.turn - local / (1.19f + 1.24f * level);
                spin = s.turn * (0.47f + local * 0.21f) + 0.28f * Mathf.Sin(level * 6.28f + local * 1.7f);
                shade = 0.29f + 0.52f * s.c; opacity = 0.12f + 0.1f * s.b;
                }
                // Wind drift grows with the square of normalised life and with height, so high
                // puffs shear further late in the effect.
                Vector3 centre = s.dir * radial + up * lift + wind * (p * p * (big ? 0.73f : 1.06f) * (lift * 0.38f + 0.12f));
                // The sort key mixes the puff's direction, weighted by the branch's opacity value,
                // with its height, rather than using the centre itself.
                Vector3 key = s.dir * opacity + up * lift;
                // All lengths are scaled to world units here.
                Billow(s, centre * scale, w * scale, h * scale, spin, heat, fade * (0.84f + 0.15f * s.c), shade, key * scale);
            }
        }
        /// <summary>
        /// Builds a polar height map around the origin, one row per sector holding the starting
        /// ground value and then one raycast sample per step outward. A step with no hit repeats
        /// the previous height. A hit may only move the height a bounded amount from the previous
        /// step, for example −0.93 to +0.63 for kind 1.
        /// </summary>
        private void SampleFloor()
        {
            // The large kind uses 32 sectors × 7 samples at 15-unit spacing; smaller kinds use 12
            // × 4 at 0.72 of the scale.
            directions = big ? Sectors : 12; steps = big ? Rings : 3; spacing = big ? 15f : scale * 0.72f; elevations = new float[directions * (steps + 1)];
            StartOfRound round = StartOfRound.Instance;
            for (int sector = 0; sector < directions; sector++)
            {
                float angle = sector * 2f * Mathf.PI / directions; Vector3 dir = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                float e = ground; int row = sector * (steps + 1); elevations[row] = e;
                for (int step = 1; step <= steps; step++)
                {
                    Vector3 from = transform.position + dir * (step * spacing) + up * (big ? 9 : 1); RaycastHit hit;
                    // Raycasts ignore triggers and run only when the round instance exists;
                    // heights are stored relative to the blast origin.
                    if (round && Physics.Raycast(from, Vector3.down, out hit, big ? 35 : 21, round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) e = Mathf.Clamp(hit.point.y - transform.position.y, e - (big ? 17f : scale * 0.27f), e + (big ? 8f : 0.63f));
                    elevations[row + step] = e;
                }
            }
        }
        /// <summary>
        /// Interpolates bilinearly between the two nearest sectors by angle and the two nearest
        /// steps by distance. Atan2 gives −π to π, so adding one turn keeps fine positive, and the
        /// modulo wraps the last sector to the first. With 12 sectors, +z gives fine = 12, which is
        /// sector 0 with no blend. Distances beyond the last ring clamp just inside it.
        /// </summary>
        private float Height(Vector3 dir, float distance)
        {
            float fine = (Mathf.Atan2(dir.x, dir.z) / (2f * Mathf.PI) + 1f) * directions; int sector = Mathf.FloorToInt(fine);
            int row = (sector % directions) * (steps + 1), next = ((sector + 1) % directions) * (steps + 1);
            float position = Mathf.Min(distance / spacing, steps - 0.001f); int step = Mathf.FloorToInt(position);
            return Mathf.Lerp(Mathf.Lerp(elevations[row + step], elevations[row + step + 1], position - step), Mathf.Lerp(elevations[next + step], elevations[next + step + 1], position - step), fine - sector);
        }
        private void GroundFront()
        {
            // A rolling dust ring that hugs the sampled floor and is skipped after 73% of life;
            // travel measures age in units of the kind's front time.
            float travel = age / (big ? 1.54f : 0.36f + 0.115f * kind), p = age / life; if (p > 0.73f) return;
            int n = big ? 165 : 33 + 9 * kind;
            for (int i = 0; i < n; i++)
            {
                // Seeds from index 87 on. The first 82 (large) or 22 (small) form the fast outer
                // front; the rest fill in nearer the centre.
                Seed s = seeds[i + 87]; bool fast = i < (big ? 82 : 22);
                float delay = s.c * 0.073f, edge = travel - delay; if (edge <= 0f) continue;
                // Fast puffs settle at 0.86 to 1.09 of the arrival radius, slow ones at 0.13 to
                // 0.92; for kind 0 the arrival radius is 1.52 × 1.7 ≈ 2.58 units.
                float arrival = (big ? 2.4f : 1.52f) * scale; float distance = arrival * Open(edge * (fast ? 1.75f : 1.19f)) * (fast ? 0.86f + 0.23f * s.d : 0.13f + 0.79f * s.d);
                float fade = Fade(p, fast ? 0.1f : 0.23f, (fast ? 0.31f : 0.42f) + s.a * 0.29f); if (fade <= 0f) continue;
                // draped lifts the puff off the floor as it grows and as the effect ages.
                float draped = (0.03f + s.b * 0.061f) * scale * Open(5f * edge) + p * (0.12f + 0.31f * s.c) * scale;
                Vector3 d = s.dir * distance + up * (Height(s.dir, distance) + draped);
                float width = scale * (0.28f + 0.33f * s.c + p * 0.7f) * Open(5f * edge), spin = s.turn * (0.35f + Open(edge) * 1.2f + 0.51f * edge);
                // blast adds a hot tint that fades with edge time; brightness is higher for the
                // fast front.
                float blast = Mathf.Exp(-edge * 2.4f), brightness = (0.64f + 0.57f * s.a) * (fast ? 1.64f : 0.94f);
                Color front = new Color(brightness + blast * 2.2f, brightness * 0.8f + blast * 0.57f, brightness * 0.66f + blast * 0.09f);
                // Smoke tiles 8 to 11; smaller kinds draw the front at 69% of the opacity.
                Add(d, 8 + s.tile, width * 1.38f, width * (0.63f + 0.41f * s.a), spin, front, fade * (fast ? 0.78f : 0.66f) * (big ? 1f : 0.69f));
                // While the fast front is young, a Jet card trails each puff along its outward
                // direction, set back by 0.37 of its width so it streaks behind the dust.
                if (fast && edge < 1.85f)
                {
                    Vector3 vent = s.dir + up * (0.016f + 0.081f * s.a);
                    Add(d - vent * width * 0.37f, Jet, width * 0.43f, width * 1.73f, 0f, front, fade * 0.42f * Fade(edge, 0.53f, 1.85f), vent);
                    if (big)
                    {
                        // The large kind adds a second, thinner streak whose length is capped at
                        // 0.89 of the distance travelled.
                        float stub = Mathf.Min(distance * 0.89f, width * (1.4f + s.b * 1.95f)); Vector3 origin = d + vent * (s.c * width * 0.54f) + up * (s.b * width * 0.18f);
                        Add(origin - vent * stub * 0.41f, Jet, width * (0.18f + 0.24f * s.d), stub, 0f, front, fade * 0.77f * Fade(edge, 0.63f, 1.85f), vent);
                    }
                }
            }
        }
        private void Spray()
        {
            // Debris jets with trailing dust, then chips and sparks, during the first half of
            // life; p is age in units of 2.6 s for the large kind or 0.47 + 0.16 × kind s
            // otherwise.
            if (age > life * 0.5f) return;
            int n = big ? 35 : 11 + kind * 4; float p = age / (big ? 2.6f : 0.47f + 0.16f * kind);
            for (int i = 0; i < n; i++)
            {
                // Each jet starts after up to 0.19 units of p and is dropped after 1.49.
                Seed s = seeds[49 + i]; float local = p - 0.19f * s.c; if (local <= 0f || local > 1.49f) continue;
                // velocity tilts further up for high d and bends down as local grows; delta is the
                // jet's current offset.
                float speed = scale * (0.91f + 0.91f * s.a) * Open(4f * local); Vector3 velocity = s.dir * (1.13f - 0.76f * s.d) + up * (0.16f + s.d * 1.34f - 0.35f * local), delta = velocity * speed;
                float opacity = Fade(local, 0.18f, 1.43f), stretch = scale * (0.15f + 0.33f * s.b) * Open(5f * local);
                // The jet card sits at about half the offset, stretched to 1.15 times its length
                // and aligned along velocity.
                Add(delta * 0.56f, Jet, stretch, delta.magnitude * 1.15f, 0f, new Color(0.22f, 0.138f, 0.091f), opacity * 0.92f, velocity);
                // Three dust puffs at 64%, 81% and 98% of the offset, pushed by wind and shrinking
                // with k, use successive sprite tiles.
                for (int k = 0; k < 3; k++)
                {
                    Vector3 q = delta * (0.64f + 0.17f * k) + wind * (0.14f * local * speed); float size = stretch * (1.22f - k * 0.25f + 0.72f * local);
                    Add(q, 8 + (s.tile + k) % 4, size, size * 1.22f, s.turn * 2f * local, new Color(0.46f, 0.38f, 0.31f), 0.77f * opacity);
                }
            }
            int chips = big ? 414 : 115 + 48 * kind;
            for (int i = 0; i < chips; i++)
            {
                // Two of every three fragments are sparks and every third is a dark chip; for the
                // large kind, three of every five follow the longer, flatter venting path.
                Seed s = seeds[117 + i]; bool sparkish = i % 3 != 0; bool venting = big && i % 5 < 3;
                float local = p - (sparkish ? 0.32f : 0.11f) * s.d; if (local <= 0f) continue;
                float lifespan = 0.52f + s.b * (venting ? 1.27f : 1.07f), phase = local / lifespan; if (phase >= 1f) continue;
                // Travel eases out as 1 − (1 − phase)^2.4, so at phase 0.5 a fragment has covered
                // about 81% of its length.
                float length = (venting ? 2.75f : 1.77f) * (0.38f + 0.74f * s.a) * scale, travel = length * (1f - Mathf.Pow(1f - phase, 2.4f));
                // Height is the floor under the fragment plus a hop of 4 × bounce × phase × (1 −
                // phase), which peaks at bounce at phase 0.5 and returns to the floor at phase 1.
                float bounce = (0.07f + 0.41f * s.c) * (venting ? 0.8f : 3.53f) * scale, floorY = Height(s.dir, travel) + 4f * bounce * phase * (1f - phase);
                Vector3 d = s.dir * travel + up * floorY; float width = (0.009f + 0.025f * s.b) * (big ? (venting && !sparkish ? 1.54f : 0.8f) : 1f) * scale, opacity = Fade(phase, 0.52f, 1f);
                if (sparkish)
                {
                    // travelStep follows the rate of change of the path, so the streak points
                    // along the motion and lengthens while the fragment is fast. Its colour cools
                    // to amber by phase 0.73.
                    Vector3 travelStep = s.dir * (length * 2.4f * Mathf.Pow(1f - phase, 1.4f)) + up * (4f * bounce * (1f - 2f * phase)); Color core = Color.Lerp(new Color(3f, 1.23f, 0.31f), amber, Mathf.Clamp01(phase * 1.37f));
                    Add(d, Streak, width * 1.32f, width * 1.9f + travelStep.magnitude * (big ? 0.017f : 0.036f), 0f, core, opacity, travelStep);
                    // Sparks whose index is a multiple of four also get a soft amber halo.
                    if (i % 4 == 0) Add(d, Halo, width * 6f, width * 6f, 0f, amber, 0.33f * opacity);
                }
                else { float height = width * (1f + 2.75f * s.d); Add(d, Chip, width * (1.46f + 0.78f * Mathf.Sin(16f * local)), height, s.turn * 19f * local, new Color(0.094f, 0.067f, 0.048f), opacity); }
            }
        }
        /// <summary>
        /// Runs for every camera HDRP renders. It skips cameras that cannot see layer 0, an empty
        /// mesh, and cameras farther than their far clip plus nine times the scale, then rebuilds
        /// the mesh for that camera's rotation.
        /// </summary>
        private void Face(ScriptableRenderContext context, Camera cam)
        {
            if (!cam || !cloud || count == 0 || (cam.cullingMask & 1) == 0) return;
            Transform t = cam.transform; float margin = cam.farClipPlane + scale * 9f;
            if ((t.position - transform.position).sqrMagnitude > margin * margin) return;
            Fill(t.rotation);
        }
        /// <summary>
        /// Turns the cards into world-space quads for one camera orientation; further cameras in
        /// the same frame re-sort only when their facing or up differs from the previous one.
        /// </summary>
        private void Fill(Quaternion rotation)
        {
            Vector3 facing = rotation * Vector3.forward, rightAxis = rotation * Vector3.right, upAxis = rotation * up;
            if (prepared == Time.frameCount && priorFacing == facing && priorTop == upAxis) return;
            prepared = Time.frameCount; priorFacing = facing; priorTop = upAxis;
            // Depth is the negated distance along the view direction and uses only the camera's
            // rotation. An ascending sort puts the farthest cards first, so blending runs back to
            // front; the tiny index term keeps equal depths in creation order.
            for (int i = 0; i < count; i++) { order[i] = i; depths[i] = -Vector3.Dot(facing, cards[i].key) + i * 1e-6f; }
            Array.Sort(depths, order, 0, count);
            for (int i = 0; i < count; i++)
            {
                Card c = cards[order[i]]; float cosine = Mathf.Cos(c.angle), sine = Mathf.Sin(c.angle);
                // Cards with an axis are turned so their height runs along that axis as seen on
                // screen; cosine and sine are the axis' projections on camera up and right,
                // normalised.
                if (c.axis != default(Vector3))
                {
                    Vector3 along = c.axis.normalized; cosine = Vector3.Dot(upAxis, along); sine = Vector3.Dot(rightAxis, along);
                    float span = Mathf.Sqrt(cosine * cosine + sine * sine);
                    // An axis pointing straight at the camera has no screen direction, so the card
                    // stays upright.
                    if (span < 0.001f) { sine = 0f; cosine = 1f; } else { sine /= span; cosine /= span; }
                    // Length shrinks with foreshortening but never below the width, so end-on
                    // streaks become round dots rather than slivers.
                    c.h = Mathf.Max(c.w, c.h * span);
                }
                Vector3 width = (rightAxis * cosine - upAxis * sine) * (0.5f * c.w), tall = (upAxis * cosine + rightAxis * sine) * (0.5f * c.h);
                // Corners run bottom-left, top-left, top-right, bottom-right, matching the UV
                // order in SpriteUV and Map.
                int v = i * 4; positions[v] = c.p - width - tall; positions[v + 1] = c.p - width + tall; positions[v + 2] = c.p + width + tall; positions[v + 3] = c.p + width - tall;
                // Map takes the unsorted card index, because atlas squares were assigned in
                // creation order.
                if (fog != null) fog.Map(order[i], uv, v);
                else SpriteUV(c, uv, colors, v);
            }
            cloud.Clear(false); cloud.SetVertices(positions, 0, count * 4); cloud.SetUVs(0, uv, 0, count * 4);
            // On the atlas path the tint is already painted into the atlas, so vertex colours are
            // not uploaded.
            if (fog == null) cloud.SetColors(colors, 0, count * 4); cloud.SetTriangles(indices, 0, count * 6, 0, false);
            // Fixed bounds 9 × scale wide, centred one scale above the origin, avoid recomputing
            // bounds each frame.
            cloud.bounds = new Bounds(up * scale, Vector3.one * scale * 9f);
        }
        /// <summary>
        /// The column is cell % 4 and the row counts from the top, so cell 0 is top-left and cell
        /// 15 bottom-right. An inset of 0.0026 on each side leaves a span of 0.25 − 2 × 0.0026 =
        /// 0.2448.
        /// </summary>
        private static void SpriteUV(Card c, Vector2[] tex, Color[] tint, int v)
        {
            const float tile = 0.25f, inset = 0.0026f; float x = (c.cell % 4) * tile + inset, y = (3 - c.cell / 4) * tile + inset;
            tex[v] = new Vector2(x, y); tex[v + 1] = new Vector2(x, y + 0.2448f); tex[v + 2] = new Vector2(x + 0.2448f, y + 0.2448f); tex[v + 3] = new Vector2(x + 0.2448f, y);
            tint[v] = tint[v + 1] = tint[v + 2] = tint[v + 3] = c.tint;
        }

        /// <summary>
        /// Invalid kinds (the unsigned cast also rejects negatives), strengths that are zero,
        /// negative or NaN, and near-vertical outward directions produce nothing.
        /// </summary>
        internal static void Exit(int k, Vector3 origin, Vector3 outward, float strength)
        {
            outward.y = 0f;
            if ((uint) k >= exitSizes.Length || !(strength > 0f) || outward.sqrMagnitude < 1e-4f) return;
            GameObject group = new GameObject("Volatile Scrap | Doorway plume"); group.transform.position = origin;
            Bloom fx = group.AddComponent<Bloom>(); fx.isExit = true; fx.kind = k;
            // exitRight is the horizontal perpendicular of the outward direction, used for
            // sideways drift and spread.
            fx.exitForward = outward.normalized; fx.exitRight = Vector3.Cross(up, fx.exitForward);
            // Square root keeps a weak opening visible while stronger doors
            // scale toward the same large plume as the severity rises.
            fx.intensity = Mathf.Sqrt(Mathf.Clamp01(strength));
            fx.glow = Art.Child(group.transform, "Door flash", fx.exitForward * 0.85f).gameObject.AddComponent<Light>();
            fx.glow.type = LightType.Point; fx.glow.shadows = LightShadows.None;
            fx.glow.color = new Color(1f, 0.53f, 0.19f); fx.glow.range = 3f + 1.5f * k;
            float level = Mathf.Lerp(0.55f, 1f, fx.intensity);
            // For k = 1 and strength 0.25: intensity 0.5, level 0.775, scale 1.124, life 2.05 ×
            // 0.85 ≈ 1.74 s.
            fx.scale = exitSizes[k] * level; fx.life = exitLives[k] * Mathf.Lerp(0.7f, 1f, fx.intensity);
            // In the same example, puffs = ceil(9.3) = 10 and plume = 10 + ceil(27.9) = 38.
            fx.puffs = Mathf.CeilToInt((8 + 4 * k) * level);
            int plume = fx.puffs + Mathf.CeilToInt((20 + 16 * k) * level);
            // Capacity is exactly the puffs, one flash and one card per debris seed. kind and
            // isExit must already be set, since Allocate and StartCloud read them.
            fx.Allocate(plume + 1, plume); fx.StartCloud("Doorway plume"); Destroy(group, fx.life + 0.1f);
        }
        /// <summary>
        /// Odd-indexed puffs are fire that rises and drifts; even ones are smoke pushed low out of
        /// the opening. The flash card follows plumeCount, and shrapnel uses the remaining seeds.
        /// </summary>
        private void DoorwayPlume()
        {
            if (glow.enabled)
            {
                // Light decays at a rate of 15 − 2 × kind per second, so larger doors glow longer.
                glow.intensity = intensity * (24 + 28 * kind) * Mathf.Exp(-age * (15 - 2 * kind));
                if (glow.intensity < 0.1f) glow.enabled = false;
            }
            for (int i = 0; i < puffs; i++)
            {
                // The first two puffs start at once; otherwise fire waits up to 15% of life and
                // smoke up to 5%, and p is measured over the life remaining after the delay.
                Seed s = seeds[i]; bool fire = (i & 1) != 0; float delay = i < 2 ? 0f : s.c * life * (fire ? 0.15f : 0.05f);
                float local = age - delay; if (local < 0f) continue; float p = local / (life - delay);
                float fade = fire ? Fade(p, 0.28f + s.b * 0.14f, 0.78f + 0.22f * s.a) : Fade(p, 0.09f, 0.34f + 0.22f * s.a);
                if (fade <= 0f) continue;
                // Smoke spreads faster and wider than fire.
                float radiate = Open(p * (fire ? 8f : 15f)), radius = scale * (fire ? 0.45f + s.b : 1.3f + 0.95f * s.b) * radiate;
                float centreline = 0.32f + radius, sideways = s.dir.x * (0.14f + 0.42f * radius);
                if (fire) sideways += scale * p * (0.31f * Mathf.Sin(s.c * 6f + p * 5f) + 0.4f * Vector3.Dot(wind, exitRight));
                // Smoke sits below the opening height and lifts slightly as it spreads, while fire
                // climbs with p.
                float rise = fire ? 0.36f * s.turn + scale * p * (0.6f + 1.12f * s.d) : -0.56f - 0.33f * s.d + 0.18f * radiate;
                // Width is capped at 1.26 times the distance ahead of the opening, so puffs close
                // to it stay small.
                float width = Mathf.Min(centreline * 1.26f, 0.31f + scale * ((0.56f + 0.53f * s.a) * radiate + p * 0.94f));
                float height = width * (fire ? 1.05f : 0.63f);
                // The Max keeps each puff from sinking far below −1.14 relative to the origin.
                Vector3 centre = exitForward * centreline + exitRight * sideways + up * Mathf.Max(rise, -1.14f + height * 0.4f);
                float spin = s.turn * (1.5f + 1.6f * p) + 0.25f * Mathf.Sin(p * 8f + s.d * 6f);
                Color tint = fire ? new Color(1.18f, 0.95f, 0.72f) : new Color(0.71f, 0.7f, 0.69f);
                Add(centre, 8 + s.tile, width, height, spin, tint * (0.7f + 0.48f * s.c), intensity * fade * (fire ? 0.53f : 0.74f));
            }
            plumeCount = count;
            Add(exitForward * 0.68f, Halo, 0.76f, 1.05f, 0f, new Color(2.6f, 1.2f, 0.37f), intensity * 0.82f * Fade(age, 0f, 0.10f + kind * 0.045f));
            for (int i = puffs; i < seeds.Length; i++)
            {
                Seed s = seeds[i]; float delay = s.d * 0.07f, local = age - delay;
                float lifetime = 0.32f + 0.38f * s.b + 0.08f * kind, p = local / lifetime; if (p < 0f || p >= 1f) continue;
                Vector3 origin = exitForward * 0.23f + exitRight * (0.26f * s.dir.x) + up * (0.46f * s.turn);
                Vector3 outward = (exitForward + exitRight * (0.53f * s.dir.z)) * ((1.52f + 1.74f * s.a) * scale);
                float arc = scale * (0.10f + 0.81f * s.c);
                // Outward motion eases out as p(2 − p). Vertically, a hop of height arc is
                // combined with a linear drop, so at p = 1 the fragment lands 1.14 below the
                // origin whatever its starting height.
                Vector3 delta = origin + outward * (p * (2f - p)) + up * (4f * arc * p * (1f - p) - (1.14f + origin.y) * p);
                float opacity = intensity * Fade(p, 0.53f, 1f), debris = (0.018f + 0.032f * s.b) * Mathf.Sqrt(scale);
                // Every third fragment is a tumbling chip. Others are streaks aligned with
                // velocity, the derivative of the path above, with length capped at 1.5 times the
                // forward distance so streaks near the opening stay short.
                if (i % 3 == 0) Add(delta, Chip, debris * 1.8f, debris * (1.5f + s.c), s.turn * 17f * local, new Color(0.1f, 0.075f, 0.06f), opacity);
                else { Vector3 velocity = outward * (2f - 2f * p) + up * (4f * arc * (1f - 2f * p) - 1.14f - origin.y); float stretch = Mathf.Min(Vector3.Dot(delta, exitForward) * 1.5f, 0.07f + 0.055f * velocity.magnitude); Add(delta, Streak, debris, stretch, 0f, Color.Lerp(new Color(3f, 1.36f, 0.38f), amber, p), opacity, velocity); }
            }
            // Empties the mesh once every card has expired, because Face skips Fill when count is
            // zero.
            if (count == 0) cloud.Clear();
        }

        /// <summary>
        /// p is the centre, key the point used for depth sorting, axis an optional direction the
        /// card stretches along, and cell the sprite sheet index.
        /// </summary>
        private struct Card { public Vector3 p, axis, key; public float w, h, angle; public Color tint; public int cell; }
        /// <summary>
        /// Per-puff random values from Allocate: a to d in [0, 1), turn in [-1, 1), a horizontal
        /// unit direction and a puff tile from 0 to 3.
        /// </summary>
        private struct Seed { public float a, b, c, d, turn; public Vector3 dir; public int tile; }

        // HDRP renders transparent plumes against camera fog. HDRP ignores
        // source colour, so a command-buffer pass applies the original sprite
        // texture and vertex colour to an atlas sampled by an HDRP surface.
        // Material creation or command-buffer setup failures revert this whole
        // group to the old sprite material.
        private sealed class FogAtlas : IDisposable
        {
            /// <summary>
            /// Set after the first failure and shared by all instances, so later effects skip the
            /// atlas path; the warning is logged once.
            /// </summary>
            private static bool unavailable;
            private readonly MeshRenderer renderer;
            private readonly Vector3[] squares;
            /// <summary>
            /// Atlas edge in pixels: 512 for doorway plumes, 1792 for the large kind and 1280
            /// otherwise.
            /// </summary>
            private readonly int size;
            private Material surface;
            private RenderTexture atlas;
            private Mesh paint;
            private CommandBuffer draw;

            private FogAtlas(Bloom fx, MeshRenderer target)
            {
                renderer = target;
                // One square per card slot, stored as (x, y, side) in 0 to 1 atlas coordinates.
                squares = new Vector3[fx.cards.Length];
                size = fx.isExit ? 512 : fx.big ? 1792 : 1280;
            }

            /// <summary>
            /// Offered only under HDRP with half-float render textures, when the plume material
            /// uses Sprites/Default and HDRP/Unlit is supported. A failure in Init logs, marks the
            /// path unavailable and returns null.
            /// </summary>
            public static FogAtlas TryCreate(Bloom fx, MeshRenderer target)
            {
                if (unavailable || !(GraphicsSettings.currentRenderPipeline is UnityEngine.Rendering.HighDefinition.HDRenderPipelineAsset)
                    || !SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBHalf) || !Art.Plumes
                    || Art.Plumes.shader.name != "Sprites/Default") return null;
                Shader unlit = Shader.Find("HDRP/Unlit");
                if (!unlit || !unlit.isSupported) return null;
                FogAtlas self = new FogAtlas(fx, target);
                try { self.Init(unlit); return self; }
                catch (Exception error) { self.Fallback(error); self.Dispose(); return null; }
            }

            private void Init(Shader shader)
            {
                // A half-float linear target can hold tint values above 1.
                atlas = RenderTexture.GetTemporary(size, size, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear);
                atlas.wrapMode = TextureWrapMode.Clamp; atlas.filterMode = FilterMode.Bilinear;
                // HDRP Unlit is configured as a transparent surface with fog enabled, no depth
                // writes and no culling, sampling the atlas as its colour map.
                surface = new Material(shader) { name = "Volatile | Atmospheric plume", hideFlags = HideFlags.HideAndDontSave };
                surface.SetTexture("_UnlitColorMap", atlas); surface.SetColor("_UnlitColor", Color.white);
                surface.SetFloat("_SurfaceType", 1f); surface.SetFloat("_BlendMode", 4f);
                surface.SetFloat("_EnableFogOnTransparent", 1f); surface.SetFloat("_TransparentZWrite", 0f);
                surface.SetFloat("_ZTestTransparent", (float) CompareFunction.LessEqual);
                surface.SetFloat("_TransparentCullMode", (float) CullMode.Off);
                surface.renderQueue = (int) RenderQueue.Transparent;
                // Validate the transparent fog variants HDRP will actually run.
                if (!UnityEngine.Rendering.HighDefinition.HDMaterial.ValidateMaterial(surface)
                    || !surface.IsKeywordEnabled("_SURFACE_TYPE_TRANSPARENT")
                    || !surface.IsKeywordEnabled("_ENABLE_FOG_ON_TRANSPARENT"))
                    throw new InvalidOperationException("HDRP transparent fog variant unavailable.");
                paint = new Mesh { name = "Volatile | Sprite colour pass" }; paint.MarkDynamic();
                // The renderer's material is swapped only after validation has passed.
                draw = new CommandBuffer { name = "Volatile | Tint plume atlas" }; renderer.sharedMaterial = surface;
            }

            private void Fallback(Exception e)
            {
                if (!unavailable) Debug.LogWarning("[Volatile Scrap] Using sprite fallback. " + e.Message);
                unavailable = true;
            }

            /// <summary>
            /// Puts the sprite material back on the renderer and frees the command buffer,
            /// material, mesh and temporary texture; it runs from the failure paths, from Update at
            /// end of life and from OnDestroy.
            /// </summary>
            public void Dispose()
            {
                if (renderer) renderer.sharedMaterial = Art.Plumes;
                draw?.Release(); draw = null;
                if (surface) Destroy(surface);
                if (paint) Destroy(paint);
                if (atlas) { RenderTexture.ReleaseTemporary(atlas); atlas = null; }
            }

            /// <summary>
            /// Shelf packer with three passes: plume cards in large squares, other smoke and light
            /// cards in medium squares, chips and streaks in 16-pixel squares. A full row wraps to
            /// the next shelf, and running past the atlas height returns false; for size 1280 and
            /// large 96, one shelf holds 13 plume squares.
            /// </summary>
            private bool Pack(Bloom fx, int large, int medium)
            {
                int row = 0;
                for (int band = 0; band < 3; band++)
                {
                    int top = band == 0 ? large : band == 1 ? medium : 16;
                    int x = 0;
                    for (int i = 0; i < fx.count; i++)
                    {
                        int cell = fx.cards[i].cell, category = i < fx.plumeCount ? 0 : cell == Chip || cell == Streak ? 2 : 1;
                        if (category != band) continue;
                        if (x + top > size) { x = 0; row += top; }
                        if (row + top > size) return false;
                        squares[i] = new Vector3(x, row, top) / size; x += top;
                    }
                    // A shelf is advanced only after a band that placed something, so empty bands
                    // take no space.
                    if (x > 0) row += top;
                }
                return true;
            }

            public bool Paint(Bloom fx)
            {
                try
                {
                    // Tries the roomier sizes first, then a denser 52/24 layout before failing.
                    if (!Pack(fx, fx.big ? 88 : 96, 40) && !Pack(fx, 52, 24))
                        throw new InvalidOperationException("Sprite atlas is full.");
                    // The world buffers are borrowed to hold atlas-space quads; Fill overwrites
                    // positions and UVs afterwards, which is why Simulate calls Paint before any
                    // Fill.
                    for (int i = 0; i < fx.count; i++)
                    {
                        Vector3 q = squares[i]; int v = i * 4;
                        fx.positions[v] = new Vector3(q.x, q.y, 0f); fx.positions[v + 1] = new Vector3(q.x, q.y + q.z, 0f);
                        fx.positions[v + 2] = new Vector3(q.x + q.z, q.y + q.z, 0f); fx.positions[v + 3] = new Vector3(q.x + q.z, q.y, 0f);
                        SpriteUV(fx.cards[i], fx.uv, fx.colors, v);
                    }
                    paint.Clear(false); paint.SetVertices(fx.positions, 0, fx.count * 4); paint.SetUVs(0, fx.uv, 0, fx.count * 4);
                    paint.SetColors(fx.colors, 0, fx.count * 4); paint.SetTriangles(fx.indices, 0, fx.count * 6, 0, false);
                    paint.bounds = new Bounds(new Vector3(0.5f, 0.5f, 0f), Vector3.one);
                    // Clears the atlas to transparent, then draws every card's tinted sprite into
                    // its square with the sprite material under a unit orthographic projection,
                    // executed immediately.
                    draw.Clear(); draw.SetRenderTarget(atlas); draw.ClearRenderTarget(false, true, Color.clear);
                    draw.SetViewProjectionMatrices(Matrix4x4.identity, Matrix4x4.Ortho(0f, 1f, 0f, 1f, -1f, 1f));
                    draw.DrawMesh(paint, Matrix4x4.identity, Art.Plumes);
                    Graphics.ExecuteCommandBuffer(draw); return true;
                }
                catch (Exception error) { Fallback(error); return false; }
            }

            public void Map(int index, Vector2[] uv, int v)
            {
                // UVs are inset by 0.55 texel on each side so bilinear sampling does not pick up
                // neighbouring squares.
                Vector3 q = squares[index]; float bleed = 0.55f / size;
                float x = q.x + bleed, y = q.y + bleed, span = q.z - 2f * bleed;
                uv[v] = new Vector2(x, y); uv[v + 1] = new Vector2(x, y + span);
                uv[v + 2] = new Vector2(x + span, y + span); uv[v + 3] = new Vector2(x + span, y);
            }
        }
    }
}
