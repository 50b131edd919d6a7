/*
 * Draws a short electric burst. Burst builds a self-destroying object with a 49-point ring, ten
 * 5-point rays and a light, and Update grows and fades them over 0.65 s. Line is also the shared
 * factory used for the missile's arc.
 */
using UnityEngine;

namespace RenteNix.Test
{
    public sealed class LightningVisual : MonoBehaviour
    {
        private LineRenderer[] rays;
        private LineRenderer ring;
        private Light flash;
        private float age, radius;

        /// <summary>
        /// Creates a world-space line that narrows to 45% of its width and shifts from white to
        /// translucent blue.
        /// </summary>
        internal static LineRenderer Line(GameObject go, int points, float width)
        {
            var line = go.AddComponent<LineRenderer>();
            line.sharedMaterial = MagicSystem.GetGlow();
            line.useWorldSpace = true; line.positionCount = points; line.startWidth = width; line.endWidth = width * 0.45f;
            line.startColor = Color.white; line.endColor = new Color(0.15f, 0.6f, 1f, 0.7f);
            return line;
        }

        internal static void Burst(Vector3 position, float radius)
        {
            var go = new GameObject("RenteNix_ElectricImpact"); go.transform.position = position;
            // Fields are set directly on the new component, so radius, ring, rays and flash must
            // all exist before its first Update runs.
            var visual = go.AddComponent<LightningVisual>(); visual.radius = radius; visual.ring = Line(go, 49, 0.12f);
            visual.rays = new LineRenderer[10];
            for (var i = 0; i < visual.rays.Length; i++) { var child = new GameObject("Arc"); child.transform.SetParent(go.transform); visual.rays[i] = Line(child, 5, 0.09f); }
            visual.flash = go.AddComponent<Light>(); visual.flash.color = new Color(0.2f, 0.65f, 1f); visual.flash.range = radius * 3f;
            // The 0.65 s lifetime equals the fade period in Update, so intensity reaches zero as
            // the object is destroyed.
            Destroy(go, .65f);
        }

        private void Update()
        {
            age += Time.deltaTime;
            // Intensity falls linearly from 1 to 0 over 0.65 s, while the radius grows to full
            // size in the first 0.18 s. For example, at 0.09 s with radius 3, the ring is 1.5 m
            // wide.
            var intensity = Mathf.Clamp01(1f - age / .65f);
            var currentRadius = radius * Mathf.Clamp01(age / .18f);
            var center = transform.position;
            // With 49 points at a step of 2π/48, the last point lands on the first and closes the
            // ring, 0.04 m above the center.
            for (var i = 0; i < 49; i++) { var angle = i * Mathf.PI * 2f / 48f; ring.SetPosition(i, center + new Vector3(Mathf.Cos(angle), .04f, Mathf.Sin(angle)) * currentRadius); }
            ring.widthMultiplier = intensity;
            for (var r = 0; r < rays.Length; r++)
            {
                var angle = r * Mathf.PI * 2f / rays.Length;
                var dir = new Vector3(Mathf.Cos(angle), .15f, Mathf.Sin(angle));
                // Each ray's 5 points are spaced a quarter of the current radius apart, with a
                // vertical sine wobble whose phase shifts per ray.
                for (var i = 0; i < 5; i++) rays[r].SetPosition(i, center + dir * (currentRadius * i / 4f) + Vector3.up * Mathf.Sin(i * 2f + age * 90f + r) * .15f);
                rays[r].widthMultiplier = intensity;
            }
            flash.intensity = intensity * 5f;
        }
    }
}
