/*
 * Draws local debug markers for spell areas. Show builds three perpendicular circles and three
 * diameter lines with LineRenderers around a center, but only when graphics are on and the given
 * config toggle is set. Each marker watches its toggle and removes itself when it is switched off,
 * or when its lifetime ends if one was given. Contains provides the matching sphere test, with an
 * optional line-of-sight check.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace RenteNix.Test
{
    internal sealed class RuneAreaDebug : MonoBehaviour
    {
        /// <summary>
        /// Bound in Initialize, which must run before Show reads them.
        /// </summary>
        internal static ConfigEntry<bool> Combustion, Poison;
        private ConfigEntry<bool> setting;
        private Material material;

        internal static void Initialize(Plugin p)
        {
            Combustion = p.Config.Bind("Debug.Areas", "InnerCombustion", false, "Mostra o raio da Inner Combustion durante 3 segundos apos usar. Apenas visual e local.");
            Poison = p.Config.Bind("Debug.Areas", "PoisonNova", false, "Mostra o raio enquanto sua nuvem de Poison Nova existir. Ative antes de usar. Apenas visual e local.");
        }

        /// <summary>
        /// Lines use local space, so a marker parented to a moving transform follows it. When
        /// seconds is zero or negative, the marker lasts until its toggle is turned off or its
        /// parent is destroyed.
        /// </summary>
        internal static void Show(Vector3 center, float radius, ConfigEntry<bool> setting, Color color, float seconds, Transform parent = null)
        {
            if (!NetworkMagic.Graphics || !setting.Value) return;
            var shader = Shader.Find("Sprites/Default");
            if (!shader) return;
            var root = new GameObject("AncientRunes_DebugArea");
            root.transform.position = center;
            if (parent) root.transform.SetParent(parent, true);
            var marker = root.AddComponent<RuneAreaDebug>();
            marker.setting = setting;
            marker.material = new Material(shader);
            // Axis 0 draws the horizontal circle on the root itself. Axes 1 and 2 draw vertical
            // circles on child objects, because a GameObject holds only one LineRenderer.
            for (int axis = 0; axis < 3; axis++)
            {
                var line = CreateLine(root, marker.material, color, axis == 0);
                line.loop = true; line.positionCount = 96;
                for (int i = 0; i < 96; i++)
                {
                    // 96 points spaced 3.75 degrees apart; loop joins the last point back to the
                    // first.
                    float angle = i * Mathf.PI * 2 / 96;
                    float a = Mathf.Cos(angle) * radius, b = Mathf.Sin(angle) * radius;
                    line.SetPosition(i, axis == 0 ? new Vector3(a, 0, b) : axis == 1 ? new Vector3(a, b, 0) : new Vector3(0, a, b));
                }
            }
            foreach (var direction in new[] { Vector3.right, Vector3.up, Vector3.forward })
            {
                var line = CreateLine(root, marker.material, color, false);
                line.positionCount = 2;
                line.SetPosition(0, -direction * radius); line.SetPosition(1, direction * radius);
            }
            if (seconds > 0) Destroy(root, seconds);
        }

        /// <summary>
        /// Inclusive sphere test on squared distances: with radius 5, a point exactly 5 units away
        /// counts. When line of sight is required, any world-mask collider between center and point
        /// excludes it.
        /// </summary>
        internal static bool Contains(Vector3 center, Vector3 point, float radius, bool requireLineOfSight)
            => (point - center).sqrMagnitude <= radius * radius
            && (!requireLineOfSight || !Physics.Linecast(center, point, MagicSystem.WorldMask, QueryTriggerInteraction.Ignore));

        private static LineRenderer CreateLine(GameObject root, Material material, Color color, bool onRoot)
        {
            var owner = onRoot ? root : new GameObject("AreaAxis");
            if (!onRoot) owner.transform.SetParent(root.transform, false);
            var line = owner.AddComponent<LineRenderer>();
            line.sharedMaterial = material;
            line.useWorldSpace = false; line.widthMultiplier = .04f;
            line.startColor = line.endColor = color;
            return line;
        }

        private void Update()
        {
            if (!setting.Value) Destroy(gameObject);
        }

        /// <summary>
        /// Each marker gets its own material in Show, and it is destroyed along with the marker.
        /// </summary>
        private void OnDestroy()
        {
            if (material) Destroy(material);
        }
    }
}
