/*
 * Runs a ground wave that raises spikes along a path, turns each one into rock visuals, and sends
 * sound and effects bursts at each point. Every frame, TectonicWave walks its spots in order and
 * starts each spot once its delay has passed. It fires a retract burst at half the spot's lifetime
 * and removes the spot at the end, and the wave destroys itself when all spots are done. Only the
 * authority instance applies hits, recording every struck character for the whole wave.
 * TectonicRock places cached procedural meshes and moves them by the height it is given.
 * TectonicBurst defers its work to Start, where it plays a sound and then either a preset effect
 * or stripped-down copies of fallback prefabs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RenteNix.Test
{
    /// <summary>
    /// Eine Bodenwelle aus einer Reihe von Spitzen: jede bricht nach ihrer Verzoegerung hervor, faehrt zur Haelfte ihrer Lebenszeit wieder ein
    /// und verschwindet am Ende. Jeder Charakter wird von der Welle hoechstens einmal getroffen.
    /// </summary>
    internal sealed class TectonicWave : MonoBehaviour
    {
        /// <summary>
        /// Registry of active waves: Awake adds each wave and OnDestroy removes it.
        /// </summary>
        internal static readonly HashSet<TectonicWave> Live = new HashSet<TectonicWave>();
        /// <summary>
        /// One set for the whole wave, not one per spot, so a character touched by several spikes
        /// is struck only once.
        /// </summary>
        private readonly HashSet<Character> struck = new HashSet<Character>();
        private Player caster;
        private bool authority;
        private Vector3 dir;
        private int seed;
        private List<TectonicSpike.Spot> spots;
        private float born, life;
        private GameObject[] rocks;
        /// <summary>
        /// Per-spot flags, each indexed like spots: erupted and retracted make their one-shot
        /// events fire exactly once, and done makes Update skip a finished spot.
        /// </summary>
        private bool[] erupted, retracted, done;

        internal bool Authority => authority;

        internal int Count => spots.Count;

        internal int Struck => struck.Count;

        /// <summary>
        /// AddComponent runs Awake at once, so the wave is in Live before its fields are assigned.
        /// Update first runs in a later frame, after Begin has set everything. The lifetime is read
        /// once here, so every spot of this wave uses the same value.
        /// </summary>
        internal static TectonicWave Begin(Player caster, Vector3 origin, Vector3 dir, int seed, List<TectonicSpike.Spot> path, bool authority)
        {
            GameObject go = new GameObject("AncientRunes_TectonicWave");
            go.transform.position = origin;
            TectonicWave wave = go.AddComponent<TectonicWave>();
            wave.caster = caster;
            wave.authority = authority;
            wave.dir = dir;
            wave.seed = seed;
            wave.spots = path;
            wave.life = TectonicSpike.RockSeconds.Value;
            wave.born = Time.time;
            int n = path.Count;
            wave.rocks = new GameObject[n];
            wave.erupted = new bool[n];
            wave.retracted = new bool[n];
            wave.done = new bool[n];
            // The cast effect sits 0.8 units ahead of the origin along dir.
            if (NetworkMagic.Graphics) TectonicSpike.PlayCast(origin + dir * 0.8f);
            return wave;
        }

        private void Awake() => Live.Add(this);

        private void OnDestroy()
        {
            Live.Remove(this);
            // Rocks are created as separate root objects rather than children of the wave, so they
            // must be destroyed explicitly here.
            if (rocks != null) foreach (GameObject r in rocks) if (r) UnityEngine.Object.Destroy(r);
        }

        private void Update()
        {
            // All spot timing is measured from the single birth time.
            float t = Time.time - born;
            bool anyAlive = false;
            List<Character> around = null;
            for (int i = 0; i < spots.Count; i++)
            {
                if (done[i]) continue;
                anyAlive = true;
                TectonicSpike.Spot s = spots[i];
                float u = t - s.Delay;
                // This relies on spots being ordered by rising Delay: once one spot has not
                // started, later spots are not checked this frame. With delays 0, 0.1 and 0.2 at t
                // = 0.15, the third spot breaks the loop. anyAlive is already true, so the wave
                // survives.
                if (u < 0f) break;
                // Phase runs from 0 to 1 over the lifetime; with life 2 and u = 1, phase is 0.5
                // and the retract burst fires.
                float phase = u / life;

                if (!erupted[i])
                {
                    erupted[i] = true;
                    // RocksErupted counts on every instance, while RocksShown only counts where
                    // rocks are actually built.
                    TectonicSpike.RocksErupted++;
                    if (NetworkMagic.Graphics)
                    {
                        TectonicSpike.Resolve();
                        // Mixing the wave seed with the index gives each spike its own
                        // daughter-rock layout, and the same wave seed gives the same layout
                        // again.
                        rocks[i] = TectonicRock.Create(s, dir, seed * 31 + i);
                        TectonicSpike.RocksShown++;
                        // Even-indexed spots use the normal eruption effect and odd ones the quiet
                        // one, so a long row is not uniformly loud.
                        TectonicSpike.Burst("TectonicSpikeErupt", s.Pos, (i % 2 == 0) ? TectonicSpike.EruptFx : TectonicSpike.EruptQuietFx);
                    }
                }
                if (phase >= TectonicSpike.HoldEnd && !retracted[i])
                {
                    retracted[i] = true;
                    TectonicSpike.Burst("TectonicSpikeRetract", s.Pos, TectonicSpike.RetractFx);
                }
                // At the end of its life the rock is removed, and continue skips the height update
                // and hit test for that spot.
                if (phase >= 1f)
                {
                    done[i] = true;
                    if (rocks[i]) UnityEngine.Object.Destroy(rocks[i]);
                    rocks[i] = null;
                    continue;
                }
                float h = TectonicSpike.HeightAt(phase);
                // Without graphics no rock exists, so only the height drives the hit test.
                if (rocks[i]) rocks[i].GetComponent<TectonicRock>().Set(h, phase);
                // Set sinks a rock by (1 - h) of its height, so h = 1 means fully risen. Hits
                // therefore need the spike at least 0.4 of the way up, the authority role, and a
                // caster who is present and alive.
                if (authority && h >= 0.4f && caster && !caster.IsDead())
                {
                    // The character list is fetched at most once per frame and shared by all spots
                    // in that frame.
                    around = around ?? Character.GetAllCharacters();
                    foreach (Character c in around)
                    {
                        if (!c || struck.Contains(c) || !MagicSystem.IsTarget(c, caster)) continue;
                        if (TectonicSpike.Touches(s, h, c))
                        {
                            // The character is recorded before the strike, so it is never hit
                            // twice even if the strike itself triggers more work.
                            struck.Add(c);
                            TectonicSpike.Strike(caster, c, dir);
                        }
                    }
                }
            }
            // Spots still waiting on their delay count as alive, so only a fully finished wave is
            // destroyed. An empty path destroys the wave on its first Update.
            if (!anyAlive) UnityEngine.Object.Destroy(gameObject);
        }
    }

    /// <summary>
    /// Eine Felsnadel aus Polygonringen mit zwei kleineren Tochterfelsen am Fuss.
    /// </summary>
    internal sealed class TectonicRock : MonoBehaviour
    {
        /// <summary>
        /// Counts enabled rocks through OnEnable and OnDisable.
        /// </summary>
        internal static int Live;
        /// <summary>
        /// Shared across all rocks; Mesh fills it lazily with three variants.
        /// </summary>
        private static Mesh[] meshes;
        private Vector3 ground;
        private float height;
        private Vector3 shake;

        internal static GameObject Create(TectonicSpike.Spot s, Vector3 dir, int seed)
        {
            System.Random rnd = new System.Random(seed);
            GameObject go = new GameObject("AncientRunes_TectonicRock");
            TectonicRock rock = go.AddComponent<TectonicRock>();
            rock.ground = s.Pos;
            rock.height = s.Height;
            // sideA is the horizontal axis perpendicular to the wave direction, used both for
            // leaning and for placing daughter rocks sideways.
            Vector3 sideA = Vector3.Cross(Vector3.up, dir);
            // Der Fels neigt sich pro Spitze in eine eigene Richtung.
            Quaternion orient = Quaternion.AngleAxis(s.Lean, sideA) * Quaternion.AngleAxis(s.Side, dir) * Quaternion.Euler(0f, s.Yaw, 0f);
            Piece(go.transform, s.Variant, Vector3.zero, orient, new Vector3(s.Height * 0.5f, s.Height, s.Height * 0.5f));
            // Zwei kuerzere Tochterfelsen am Fuss, je mit einer anderen Mesh-Variante.
            for (int c = 0; c < 2; c++)
            {
                float side = c == 0 ? -1f : 1f;
                // Daughter height is 0.38 to 0.56 of the spike height; a spike of height 2 gets
                // daughters between 0.76 and 1.12.
                float daughterHeight = s.Height * (0.38f + 0.18f * (float)rnd.NextDouble());
                // Each daughter sits 0.22 to 0.30 of the height to its side and 0.05 to 0.15
                // behind the spike, against dir.
                Vector3 offset = sideA * side * s.Height * (0.22f + 0.08f * (float)rnd.NextDouble()) -
                              dir * s.Height * (0.05f + 0.10f * (float)rnd.NextDouble());
                // The daughter tilts 22 to 36 degrees away from its side, leans 6 degrees about
                // sideA and gets a random spin.
                Quaternion tilt = Quaternion.AngleAxis(-side * (22f + 14f * (float)rnd.NextDouble()), dir) * Quaternion.AngleAxis(6f, sideA) *
                                Quaternion.Euler(0f, (float)rnd.NextDouble() * 360f, 0f);
                // For Variant 0 to 2 this gives the daughters the two variants the main piece does
                // not use; Variant 1 yields 2 and 0.
                Piece(go.transform, (s.Variant + c + 1) % 3, offset, tilt, new Vector3(daughterHeight * 0.55f, daughterHeight, daughterHeight * 0.55f));
            }
            // Starting at height 0 places the rock fully sunk before the first Update moves it.
            rock.Set(0f, 0f);
            return go;
        }

        private static void Piece(Transform parent, int variant, Vector3 offset, Quaternion rot, Vector3 scale)
        {
            GameObject go = new GameObject("AncientRunes_TectonicStone");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = offset;
            go.transform.localRotation = rot;
            go.transform.localScale = scale;
            // The mesh and material are shared, not per-instance, so all pieces of one variant use
            // the same cached mesh.
            go.AddComponent<MeshFilter>().sharedMesh = Mesh(variant);
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = TectonicSpike.RockMaterial;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            mr.receiveShadows = true;
        }

        private void OnEnable() => Live++;

        private void OnDisable() => Live--;

        internal void Set(float h, float u)
        {
            // The shake amplitude starts at 5% of the height and fades linearly to zero by u =
            // 0.35. With height 2 and u = 0.175 it is 0.05.
            float f = u < TectonicSpike.RiseEnd ? (1f - u / TectonicSpike.RiseEnd) * 0.05f * height : 0f;
            shake = new Vector3(Mathf.Sin(Time.time * 70f) * f, 0f, Mathf.Cos(Time.time * 63f) * f);
            // The mesh tip is at y = 1, scaled by height. Sinking by 1.08 × height at h = 0
            // therefore hides the tip 8% of the height below ground.
            transform.position = ground + shake - Vector3.up * (1f - h) * height * 1.08f;
        }

        /// <summary>Drei zwischengespeicherte Mesh-Varianten aus zufaellig gestoerten Ringen mit Spitze.</summary>
        internal static Mesh Mesh(int variant)
        {
            if (meshes == null) meshes = new Mesh[3];
            // Abs before the modulo keeps negative variants in range 0 to 2.
            variant = Mathf.Abs(variant) % 3;
            if (meshes[variant]) return meshes[variant];
            // A fixed seed per variant makes each variant's shape the same every time it is built.
            System.Random rnd = new System.Random(4021 + variant * 977);
            // Variants 0 and 2 have 6 sides and variant 1 has 7.
            int segments = 6 + variant % 2;
            // The lowest ring lies below the pivot so the base stays buried, and the radii taper
            // toward the tip.
            float[] yRings = { -0.32f, 0f, 0.28f, 0.55f, 0.80f };
            float[] radRings = { 0.50f, 0.46f, 0.34f, 0.21f, 0.10f };
            Vector3[,] ring = new Vector3[yRings.Length, segments];
            for (int r = 0; r < yRings.Length; r++)
            {
                // The ring offset grows with the square of the ring height, so the outer rings
                // drift most.
                float lean = 0.07f * yRings[r] * yRings[r]; // die Ringachse laeuft leicht aus der Mitte
                // Each ring is rotated by up to half a segment so the facets do not line up
                // vertically.
                float lspin = (float)rnd.NextDouble() * 0.5f;
                for (int s = 0; s < segments; s++)
                {
                    float a = (s + lspin) / segments * Mathf.PI * 2f;
                    // Each corner's radius is jittered between 0.78 and 1.22 of the ring radius.
                    float rad = radRings[r] * (0.78f + 0.44f * (float)rnd.NextDouble());
                    ring[r, s] = new Vector3(Mathf.Cos(a) * rad + lean, yRings[r], Mathf.Sin(a) * rad);
                }
            }
            Vector3 spike = new Vector3(0.03f + (float)rnd.NextDouble() * 0.06f, 1f, (float)rnd.NextDouble() * 0.06f - 0.03f);
            List<Vector3> v = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> tri = new List<int>();
            // Every triangle gets its own three vertices, so RecalculateNormals yields flat,
            // faceted shading. UVs come from the angle around the axis and the height.
            void Tri(Vector3 a, Vector3 b, Vector3 c)
            {
                int baseIdx = v.Count;
                v.Add(a); v.Add(b); v.Add(c);
                foreach (Vector3 p in new[] { a, b, c })
                    uv.Add(new Vector2((Mathf.Atan2(p.z, p.x) / (Mathf.PI * 2f) + 0.5f) * 0.12f, p.y * 0.10f));
                // Indices are added as a, c, b, which sets the winding and so which side faces
                // outward.
                tri.Add(baseIdx); tri.Add(baseIdx + 2); tri.Add(baseIdx + 1);
            }
            // Each band between neighbouring rings is split into two triangles per segment; the
            // bottom ring has no cap.
            for (int r = 0; r < yRings.Length - 1; r++)
            {
                for (int s = 0; s < segments; s++)
                {
                    int n = (s + 1) % segments;
                    Tri(ring[r, s], ring[r, n], ring[r + 1, n]);
                    Tri(ring[r, s], ring[r + 1, n], ring[r + 1, s]);
                }
            }
            int top = yRings.Length - 1;
            // The top ring closes in a fan onto the single tip vertex.
            for (int s = 0; s < segments; s++)
                Tri(ring[top, s], ring[top, (s + 1) % segments], spike);
            Mesh mesh = new Mesh();
            mesh.name = "AncientRunes_TectonicSpike" + variant;
            mesh.SetVertices(v);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(tri, 0);
            mesh.SetColors(Enumerable.ToList(Enumerable.Repeat(Color.white, v.Count)));
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            return meshes[variant] = mesh;
        }
    }

    /// <summary>
    /// Spielt an einem Punkt Ton und Effekt einer Phase ab; ohne Preset-Effekt werden die Ersatz-Prefabs ohne Netzwerk-, Kamera- und
    /// Physikkomponenten erzeugt.
    /// </summary>
    internal sealed class TectonicBurst : MonoBehaviour
    {
        internal static int Spawned;
        private string stage;
        private TectonicSpike.FxPart[] fallback;

        /// <summary>
        /// Only records the stage and fallback; the sound and effects happen in Start.
        /// </summary>
        internal static void Play(string stage, Vector3 point, TectonicSpike.FxPart[] fallback)
        {
            GameObject go = new GameObject("AncientRunes_" + stage);
            go.transform.position = point;
            TectonicBurst burst = go.AddComponent<TectonicBurst>();
            burst.stage = stage;
            burst.fallback = fallback;
        }

        private void Start()
        {
            Vector3 p = transform.position;
            // The sound plays whether or not any effect is shown.
            RuneAudio.Play(stage, p, null);
            // Combustion-Preset zuerst, sonst die Ersatzeffekte.
            if (!PresetVfx.CombustionPreset.Play(p, stage) && fallback != null)
                foreach (TectonicSpike.FxPart f in fallback) Spawn(f.Prefab, p, f.Scale, f.Dust);
            // The helper object is used once and destroyed after starting its effects.
            UnityEngine.Object.Destroy(gameObject);
        }

        internal static void Spawn(GameObject prefab, Vector3 point, float scale, bool dustOnly)
        {
            if (!prefab) return;
            GameObject staging = new GameObject("AncientRunes_TectonicStaging");
            // An inactive parent keeps the copy inactive, so none of its components wake or enable
            // before they are stripped.
            staging.SetActive(false);
            try
            {
                GameObject burst = UnityEngine.Object.Instantiate(prefab, staging.transform, false);
                // Netzwerk-, Kamera- und Physikkomponenten der Fremdvorlage vor dem Einschalten entfernen.
                foreach (var nt in burst.GetComponentsInChildren<ZSyncTransform>(true)) UnityEngine.Object.DestroyImmediate(nt);
                foreach (var nt in burst.GetComponentsInChildren<ZSyncAnimation>(true)) UnityEngine.Object.DestroyImmediate(nt);
                foreach (var td in burst.GetComponentsInChildren<TimedDestruction>(true)) UnityEngine.Object.DestroyImmediate(td);
                foreach (var cs in burst.GetComponentsInChildren<CamShaker>(true)) UnityEngine.Object.DestroyImmediate(cs);
                foreach (ZNetView nv in burst.GetComponentsInChildren<ZNetView>(true)) UnityEngine.Object.DestroyImmediate(nv);
                // DestroyImmediate is needed because the copy becomes active within this same
                // call.
                foreach (Collider col in burst.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(col);
                foreach (Rigidbody rb in burst.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(rb);
                foreach (ParticleSystem ps in burst.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var pr = ps.GetComponent<ParticleSystemRenderer>();
                    string mat = pr && pr.sharedMaterial ? pr.sharedMaterial.name.ToLowerInvariant() : "";
                    // A dust-only part drops particle systems whose material name contains rock or
                    // stone, removing the renderer first. A system without a renderer or material
                    // has an empty name and is kept.
                    if (dustOnly && (mat.Contains("rock") || mat.Contains("stone")))
                    {
                        if (pr) UnityEngine.Object.DestroyImmediate(pr);
                        UnityEngine.Object.DestroyImmediate(ps);
                        continue;
                    }
                    var main = ps.main;
                    // Hierarchy scaling lets the transform scale set below also resize the
                    // particles.
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                }
                burst.name = "AncientRunes_TectonicFx_" + prefab.name;
                // Moving the copy to the root takes it out from under the inactive staging object,
                // so it becomes active here, already stripped.
                burst.transform.SetParent(null, false);
                burst.transform.position = point;
                burst.transform.rotation = Quaternion.identity;
                // The scale is relative to the prefab's own scale; a factor of 1 keeps it
                // unchanged.
                burst.transform.localScale = prefab.transform.localScale * scale;
                Spawned++;
                // Each copy lives six seconds, since its own timed destruction was removed above.
                UnityEngine.Object.Destroy(burst, 6f);
            }
            finally
            {
                // The staging object is destroyed even if copying or stripping throws.
                UnityEngine.Object.Destroy(staging);
            }
        }
    }
}
