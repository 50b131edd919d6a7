/*
 * Draws a short-lived lightning line between two characters. Jump and Echo differ only in
 * lifetime, width and colours. Create builds a 14 point line, shapes it at once and schedules
 * destruction after the lifetime. Update reshapes the jagged points about every 0.045 seconds so
 * the arc follows moving ends, and shrinks the width to zero over the lifetime. Live counts the
 * currently enabled arcs.
 */
using UnityEngine;

namespace RenteNix.Test;

internal sealed class BondArc : MonoBehaviour
{
    private Character a;

    private Character b;

    /// <summary>
    /// Last known endpoints, reused if a character is destroyed before the arc ends.
    /// </summary>
    private Vector3 pa;

    private Vector3 pb;

    private LineRenderer line;

    private float life;

    private float age;

    private float width;

    private float nextShape;

    internal static int Live;

    internal static void Jump(Character from, Character to)
    {
        Create(from, to, 0.55f, 0.09f, new Color(1f, 1f, 1f, 1f), new Color(0.62f, 0.42f, 1f, 0.75f));
    }

    internal static void Echo(Character from, Character to)
    {
        Create(from, to, 0.3f, 0.05f, new Color(1f, 0.92f, 0.95f, 0.9f), new Color(0.75f, 0.15f, 0.3f, 0.6f));
    }

    private static void Create(Character from, Character to, float life, float width, Color start, Color end)
    {
        if (NetworkMagic.Graphics && from && to)
        {
            GameObject go = new GameObject("AncientRunes_FatalBondsArc");
            BondArc arc = go.AddComponent<BondArc>();
            arc.a = from;
            arc.b = to;
            arc.life = life;
            arc.width = width;
            arc.pa = from.GetCenterPoint();
            arc.pb = to.GetCenterPoint();
            arc.line = LightningVisual.Line(go, 14, width);
            arc.line.startColor = start;
            arc.line.endColor = end;
            arc.Shape();
            UnityEngine.Object.Destroy(go, life);
        }
    }

    private void OnEnable()
    {
        Live++;
    }

    private void OnDisable()
    {
        Live--;
    }

    private void Shape()
    {
        if (a)
        {
            pa = a.GetCenterPoint();
        }
        if (b)
        {
            pb = b.GetCenterPoint();
        }
        Vector3 span = pb - pa;
        // A sideways axis perpendicular to the arc; it falls back to right when the arc is nearly
        // vertical and the cross product vanishes.
        Vector3 side = Vector3.Cross((span.sqrMagnitude > 0.01f) ? span.normalized : UnityEngine.Vector3.forward, UnityEngine.Vector3.up);
        if (side.sqrMagnitude < 0.01f)
        {
            side = UnityEngine.Vector3.right;
        }
        side.Normalize();
        Vector3 lift = Vector3.Cross(side, span.normalized);
        // Jitter grows with length: 5 units gives 0.3, short arcs keep at least 0.08, and arcs of
        // 7.5 or more cap at 0.45.
        float jitter = Mathf.Clamp(span.magnitude * 0.06f, 0.08f, 0.45f);
        for (int i = 0; i < 14; i++)
        {
            float u = i / 13f;
            // The sine envelope is zero at both ends, so the endpoints stay pinned to the
            // characters and the middle jitters most.
            float dip = Mathf.Sin(u * Mathf.PI);
            line.SetPosition(i, Vector3.Lerp(pa, pb, u) + (side * UnityEngine.Random.Range(-1f, 1f) + lift * UnityEngine.Random.Range(-1f, 1f)) * jitter * dip);
        }
    }

    private void Update()
    {
        age += Time.deltaTime;
        if (Time.time >= nextShape)
        {
            nextShape = Time.time + 0.045f;
            Shape();
        }
        // Width fades linearly: halfway through the lifetime the multiplier is 0.5.
        line.widthMultiplier = Mathf.Clamp01(1f - age / life);
    }
}
