/*
 * Places rune spell stage effects: a child object that plays a stage's sound and preset and, in
 * repeat mode, respawns the preset once its particles die. RuneStageBurst plays a stage once at a
 * world point. ChainStageVisual stretches a link effect between two points and puts a target
 * effect at the end. It hides the LineRenderer whenever its link effect has a preset, so only one
 * of the two is drawn.
 */
using UnityEngine;

namespace RenteNix.Test
{
    internal sealed class RuneStageVisual : MonoBehaviour
    {
        private GameObject visual;
        private ParticleSystem[] systems;
        private string stage, mode;
        private float next;
        /// <summary>
        /// True when the last Spawn found a preset; ChainStageVisual reads it to hide the line.
        /// </summary>
        internal bool Custom;

        internal static RuneStageVisual Attach(Transform parent, string stage)
        {
            GameObject g = new GameObject("AncientRunes_" + stage);
            g.transform.SetParent(parent, false);
            var s = g.AddComponent<RuneStageVisual>();
            s.stage = stage;
            return s;
        }

        private void Start()
        {
            RuneAudio.Play(stage, transform.position, transform);
            Spawn();
        }

        private void Spawn()
        {
            // LastInstance and LastPlayback are read right after this Play call, before another
            // Play can overwrite them.
            Custom = PresetVfx.CombustionPreset.Play(transform.position, stage);
            if (!Custom)
            {
                return;
            }
            visual = PresetVfx.CombustionPreset.LastInstance;
            mode = PresetVfx.CombustionPreset.LastPlayback;
            // The scale is restored after reparenting so the preset keeps its own scale relative
            // to this object and a stretched parent stretches it; zero position and rotation align
            // it with this object.
            Vector3 scale = visual.transform.localScale;
            visual.transform.SetParent(transform, true);
            visual.transform.localScale = scale;
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;
            systems = visual.GetComponentsInChildren<ParticleSystem>(true);
        }

        private void Update()
        {
            // Only repeat presets are renewed, checked at most every 0.25 seconds.
            if (!Custom || mode != "repeat" || Time.time < next)
            {
                return;
            }
            next = Time.time + 0.25f;
            if (visual)
            {
                // With no particle systems there is nothing to judge, so the instance is kept and
                // never replaced.
                if (systems.Length == 0)
                {
                    return;
                }
                foreach (ParticleSystem ps in systems)
                {
                    if (ps && ps.IsAlive(false))
                    {
                        return;
                    }
                }
                // Replaced only when every system has finished; if the instance was already
                // destroyed, the stage spawns anew at once.
                Object.Destroy(visual);
            }
            Spawn();
        }
    }

    internal sealed class RuneStageBurst : MonoBehaviour
    {
        private string stage;

        /// <summary>
        /// Does nothing when NetworkMagic.Graphics is false; otherwise the host object lives only
        /// until its Start plays the preset and sound.
        /// </summary>
        internal static void Play(string stage, Vector3 point)
        {
            if (!NetworkMagic.Graphics)
            {
                return;
            }
            var g = new GameObject("AncientRunes_StageBurst");
            g.transform.position = point;
            g.AddComponent<RuneStageBurst>().stage = stage;
        }

        private void Start()
        {
            PresetVfx.CombustionPreset.Play(transform.position, stage);
            RuneAudio.Play(stage, transform.position, null);
            Object.Destroy(gameObject);
        }
    }

    internal sealed class ChainStageVisual : MonoBehaviour
    {
        /// <summary>
        /// Reuses one component per LineRenderer; the new points are applied in the next
        /// LateUpdate.
        /// </summary>
        internal static void Set(LineRenderer line, Vector3 start, Vector3 end)
        {
            ChainStageVisual v = line.GetComponent<ChainStageVisual>();
            if (!v)
            {
                v = line.gameObject.AddComponent<ChainStageVisual>();
            }
            v.line = line;
            v.start = start;
            v.end = end;
        }

        private RuneStageVisual link, target;
        private LineRenderer line;
        private Vector3 start, end;

        private void Start()
        {
            link = RuneStageVisual.Attach(transform, "LightningChainLink");
            target = RuneStageVisual.Attach(transform, "LightningChainTarget");
            Position();
        }

        private void Position()
        {
            if (!link)
            {
                return;
            }
            Vector3 delta = end - start;
            link.transform.position = (start + end) * 0.5f;
            // LookRotation is skipped for a near-zero gap, keeping the last rotation.
            if (delta.sqrMagnitude > 0.001f)
            {
                link.transform.rotation = Quaternion.LookRotation(delta);
            }
            // The link spans the segment along its z axis: start (0,0,0) and end (0,0,4) put it at
            // (0,0,2) with z scale 4, and z never drops below 0.01.
            link.transform.localScale = new Vector3(1f, 1f, Mathf.Max(0.01f, delta.magnitude));
            target.transform.position = end;
        }

        private void LateUpdate()
        {
            Position();
            if (line && link)
            {
                // The line shows only while the link has no preset, so the two are never drawn
                // together.
                line.enabled = !link.Custom;
            }
        }
    }
}
