/*
 * Implements a root cage cast in two steps. TryCast enters selection mode and shows a LineRenderer
 * circle. Tick, run every frame, aims that circle from the camera centre and calls Confirm on
 * Attack. Confirm validates a ring of ground points, charges stamina, starts the cooldown and
 * builds one CageRoot per ring edge. All state is static and shared: selector marks selection
 * mode, owner and expires decide when Roots are removed, and swallowAttack works with the Harmony
 * prefix so a confirming or cancelling press never becomes a weapon attack. Prepare builds a
 * stripped TentaRoot copy once, and CreateRoot clones it for each segment.
 */
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RenteNix.Test
{
    // Jaula de raízes. A runa só inicia a mira; a área é confirmada
    // com o ataque principal.
    internal static class RootCage
    {
        internal const string RuneName = "RenteNix_RootCageRune";
        /// <summary>
        /// All of these are bound in Initialize. Reading .Value before that throws.
        /// </summary>
        internal static ConfigEntry<float> Radius, Range, Duration, Cost, Cooldown, Health, AttackRange, AttackDamage, AttackInterval;
        internal static bool Ready;
        private static Player selector;
        private static Player owner;
        private static Player lastPlayer;
        /// <summary>
        /// Segments of the single live cage. Confirm clears the list before building, so there is
        /// at most one cage at a time.
        /// </summary>
        internal static readonly List<CageRoot> Roots = new List<CageRoot>();
        private static GameObject holder, template;
        private static LineRenderer preview;
        private static Material previewMaterial;
        private static float expires;
        /// <summary>
        /// Time.time at which the next selection may start. It is reset to 0 when a different
        /// Player object casts.
        /// </summary>
        internal static float NextCast;
        /// <summary>
        /// Set by a confirm or cancel press and kept until both attack buttons are released, so the
        /// held press stays blocked.
        /// </summary>
        private static bool swallowAttack;
        internal static bool Selecting => selector;
        /// <summary>
        /// One segment per roughly 1.35 m of circumference. For radius 4: 2π·4 = 25.13, divided by
        /// 1.35 gives 18.6, rounded up to 19. The allowed radius range 2–8 gives 10 to 38 segments.
        /// </summary>
        internal static int SegmentCount => Mathf.CeilToInt(2 * Mathf.PI * Radius.Value / 1.35f);

        internal static void Initialize(Plugin host, Harmony harmony)
        {
            Radius = Bind(host, "Radius", 4f, 2f, 8f, "Raio da jaula em metros.");
            Range = Bind(host, "Range", 25f, 5f, 60f, "Alcance de selecao.");
            Duration = Bind(host, "Duration", 15f, 1f, 120f, "Tempo ate as raizes desaparecerem.");
            Cost = Bind(host, "ActivationStamina", 20f, 0f, 200f, "Cobrada apenas ao confirmar uma area valida.");
            Cooldown = Bind(host, "Cooldown", 6f, 0f, 120f, "Recarga iniciada na confirmacao.");
            Health = Bind(host, "RootHealth", 80f, 1f, 2000f, "Vida de cada segmento destrutivel.");
            AttackRange = Bind(host, "RootAttackRange", 4f, 1f, 10f, "Alcance de ataque individual de cada raiz.");
            AttackDamage = Bind(host, "RootAttackDamage", 12f, 0f, 200f, "Dano contundente provisório por golpe de uma raiz.");
            AttackInterval = Bind(host, "RootAttackInterval", 2.5f, 0.5f, 10f, "Intervalo entre ataques de cada raiz.");
            // Registration waits for vanilla prefabs because the item is cloned from "Stone".
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            CommandManager.Instance.AddConsoleCommand(new CageCommand());
            // The prefix on PlayerAttackInput lets attacks be blocked during selection.
            harmony.Patch(AccessTools.Method(typeof(Player), "PlayerAttackInput"), prefix: new HarmonyMethod(typeof(RootCage), nameof(AttackInput)));
        }

        private static ConfigEntry<float> Bind(Plugin host, string key, float value, float min, float max, string description)
        {
            // AcceptableValueRange clamps each value, and the attribute marks it admin-only for
            // the configuration manager.
            return host.Config.Bind("RootCage", key, value, new ConfigDescription(description, new AcceptableValueRange<float>(min, max),
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        private static void Register()
        {
            var item = new CustomItem(RuneName, "Stone", new ItemConfig { Name = "Runa de Root Cage", Description = "Selecione uma area no chao e confirme com ataque para erguer uma jaula de raizes destrutiveis. Reutilize para cancelar a selecao." });
            var data = item.ItemDrop.m_itemData.m_shared;
            data.m_itemType = ItemDrop.ItemData.ItemType.Material; data.m_maxStackSize = 1; data.m_maxQuality = 1; data.m_weight = .2f;
            // The icon is drawn in code. Pixels farther than 29 from the centre are transparent. A
            // ring at distance 23±2 and three bars near x 21, 32 and 43 (for y 19–47) are light,
            // and the rest is dark blue.
            var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            var pixels = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float dist = new Vector2(x - 32, y - 32).magnitude;
                    bool rune = y > 18 && y < 48 && (Math.Abs(x - 21) < 2 || Math.Abs(x - 32) < 2 || Math.Abs(x - 43) < 2);
                    bool ring = Mathf.Abs(dist - 23) < 2f;
                    pixels[y * 64 + x] = dist > 29 ? Color.clear : rune || ring ? new Color(.9f, 1f, 1f) : new Color(.12f, .17f, .32f);
                }
            }
            texture.SetPixels(pixels); texture.Apply();
            data.m_icons = new[] { Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(.5f, .5f)) };
            // Ready is set only after the registry accepts the item; a rejection throws instead.
            if (!RuneRegistry.RegisterItem(item)) throw new InvalidOperationException("Root Cage registration failed");
            Ready = true;
            // Unsubscribing makes registration run once.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            Plugin.instance.InfoLog("RENTENIX_ROOTCAGE_REGISTERED");
        }

        /// <summary>
        /// True only for the living local player while a network session exists, and not while
        /// teleporting or in a cutscene.
        /// </summary>
        private static bool Local(Player player) => player && player == Player.m_localPlayer && ZNet.instance && !player.IsDead() && !player.IsTeleporting() && !player.InCutscene();

        internal static bool TryCast(Player player)
        {
            if (!Local(player)) return false;
            // Using the rune again during selection cancels it and still counts as handled.
            if (selector) { Cancel(); return true; }
            if (player.IsAttached() || player.InAttack() || player.IsStaggering() || player.IsDodgeInvincible()) return false;
            // The cooldown belongs to one Player object; a different player starts with none.
            if (lastPlayer != player) { NextCast = 0f; lastPlayer = player; }
            if (Time.time < NextCast) { MagicSystem.Say(player, "Root Cage recarregando."); return false; }
            Prepare();
            selector = player;
            if (!previewMaterial) previewMaterial = new Material(Shader.Find("Sprites/Default"));
            preview = new GameObject("RenteNix_CageArea").AddComponent<LineRenderer>();
            preview.sharedMaterial = previewMaterial; preview.sortingOrder = 20; preview.widthMultiplier = .1f;
            // 65 points cover 64 arcs, and the last point at angle 2π closes the circle onto the
            // first.
            preview.positionCount = 65; preview.useWorldSpace = true;
            MagicSystem.Say(player, "Root Cage: mire no chao. Ataque confirma; bloquear, Esc ou reutilizar cancela.");
            return true;
        }

        internal static void Prepare()
        {
            // Idempotent: once the template exists, later calls return at once.
            if (template) return;
            var source = PrefabManager.Instance.GetPrefab("TentaRoot"); if (!source) throw new InvalidOperationException("Native Elder TentaRoot prefab missing");
            Plugin.instance.InfoLog("RENTENIX_CAGE_SOURCE " + string.Join(",", source.GetComponentsInChildren<Component>(true).Where(c => c).Select(c => c.GetType().Name).Distinct()));
            // The holder is inactive and survives scene loads, so the template persists and its
            // children never run.
            holder = new GameObject("RenteNix_CageTemplates"); holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            template = UnityEngine.Object.Instantiate(source, holder.transform, false);
            // Behaviours, colliders, rigidbodies and audio are removed immediately, leaving a
            // purely visual template before this method returns. Animator is not a MonoBehaviour,
            // so it survives this pass.
            foreach (var c in template.GetComponentsInChildren<MonoBehaviour>(true)) UnityEngine.Object.DestroyImmediate(c);
            foreach (var c in template.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
            foreach (var c in template.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(c);
            foreach (var c in template.GetComponentsInChildren<AudioSource>(true)) UnityEngine.Object.DestroyImmediate(c);
            foreach (var animator in template.GetComponentsInChildren<Animator>(true))
            {
                var clips = animator.runtimeAnimatorController.animationClips;
                Plugin.instance.InfoLog("RENTENIX_CAGE_CLIPS " + string.Join(",", clips.Select(c => c.name)));
                // The pose is frozen by sampling the first clip whose name contains "idle" at time
                // 0, then disabling the animator.
                var idle = clips.FirstOrDefault(c => c.name.IndexOf("idle", StringComparison.OrdinalIgnoreCase) >= 0);
                if (idle) idle.SampleAnimation(animator.gameObject, 0f);
                animator.enabled = false;
            }
            foreach (var c in template.GetComponentsInChildren<LODGroup>(true)) UnityEngine.Object.DestroyImmediate(c);
            template.name = "RenteNix_ElderRootVisual"; template.SetActive(false);
        }

        internal static bool GroundArea(Player player, Vector3 candidate, out Vector3 center, out Vector3[] ring)
        {
            center = candidate; ring = null;
            // The distance limit is measured from the eye point, not the camera.
            if (!Local(player) || Vector3.Distance(player.GetEyePoint(), candidate) > Range.Value) return false;
            // A 2 m probe starts 0.5 m above the candidate. It rejects slopes whose normal y is
            // below 0.75 (steeper than about 41°) and ground that is part of an existing cage.
            if (!Physics.Raycast(candidate + Vector3.up * .5f, Vector3.down, out var ground, 2f, MagicSystem.WorldMask, QueryTriggerInteraction.Ignore) || ground.normal.y < .75f || ground.collider.GetComponentInParent<CageRoot>()) return false;
            center = ground.point;
            // Requires a clear line from the eyes to 0.15 m above the snapped centre.
            if (Physics.Linecast(player.GetEyePoint(), center + Vector3.up * .15f, MagicSystem.WorldMask, QueryTriggerInteraction.Ignore)) return false;
            var points = new Vector3[SegmentCount];
            for (int i = 0; i < SegmentCount; i++)
            {
                float angle = i * Mathf.PI * 2f / SegmentCount;
                var direction = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
                // Each ring probe starts 1.5 m up and reaches 3 m down, with normal y at least 0.7
                // and height within 1 m of the centre. Any failing point rejects the whole area.
                if (!Physics.Raycast(center + direction * Radius.Value + Vector3.up * 1.5f, Vector3.down, out var hit, 3f, MagicSystem.WorldMask, QueryTriggerInteraction.Ignore) || hit.normal.y < .7f || Mathf.Abs(hit.point.y - center.y) > 1f || hit.collider.GetComponentInParent<CageRoot>()) return false;
                points[i] = hit.point;
            }
            ring = points; return true;
        }

        private static bool Aim(out Vector3 point, out Vector3[] ring)
        {
            point = Vector3.zero; ring = null;
            if (!selector || !Camera.main) return false;
            var ray = Camera.main.ViewportPointToRay(new Vector3(.5f, .5f));
            // Adding the camera-to-eye distance keeps a third-person camera offset from shortening
            // reach; GroundArea then enforces the real limit from the eyes.
            if (!Physics.Raycast(ray, out var hit, Range.Value + Vector3.Distance(ray.origin, selector.GetEyePoint()), MagicSystem.WorldMask, QueryTriggerInteraction.Ignore)) return false;
            point = hit.point;
            // GroundArea first copies the hit into the centre, so point stays nonzero even when
            // the area is invalid. Tick then shows a red circle rather than hiding it.
            return GroundArea(selector, point, out point, out ring);
        }

        internal static bool Confirm(Vector3 candidate)
        {
            var player = selector;
            // The area is validated again here and stamina is checked before anything is spent. A
            // null selector fails inside GroundArea, and the message is guarded.
            if (!GroundArea(player, candidate, out var center, out var ring) || !player.HaveStamina(Cost.Value))
            {
                if (player) MagicSystem.Say(player, "Area invalida ou estamina insuficiente.");
                return false;
            }
            ClearCage(); owner = player; expires = Time.time + Duration.Value;

            for (int i = 0; i < SegmentCount; i++)
            {
                // Each segment spans consecutive ring points, and the modulo closes the loop. Its
                // capsule radius of 0.49·L+0.02 gives a diameter above L for any edge under 2 m.
                // For example, with L = 1.317, 1.331 > 1.317, so neighbours overlap without gaps.
                var a = ring[i]; var b = ring[(i + 1) % SegmentCount];
                var middle = (a + b) / 2f; var dir = (b - a).normalized;
                Roots.Add(CreateRoot(player, middle, Quaternion.LookRotation(Vector3.Cross(dir, Vector3.up)), Vector3.Distance(a, b) * .49f + .02f, Health.Value, false, i));
            }
            // Stamina is spent and the cooldown starts only after the roots exist. Cancel then
            // leaves selection mode.
            player.UseStamina(Cost.Value); NextCast = Time.time + Cooldown.Value; Cancel();
            Plugin.instance.InfoLog("RENTENIX_CAGE_CAST roots=" + Roots.Count + " center=" + center);
            return true;
        }

        internal static CageRoot CreateRoot(Player player, Vector3 position, Quaternion rotation, float radius, float health, bool replica, int index)
        {
            Prepare();
            var go = new GameObject("RenteNix_CageRoot"); go.layer = LayerMask.NameToLayer("static_solid"); go.transform.position = position; go.transform.rotation = rotation;
            var root = go.AddComponent<CageRoot>(); root.Health = health; root.Owner = player; root.Replica = replica; root.NetworkIndex = index;
            // The capsule stands on the position, 3.3 m tall with its centre at half height.
            var collider = go.AddComponent<CapsuleCollider>(); collider.center = Vector3.up * 1.65f; collider.height = 3.3f; collider.radius = radius;
            // Replicas without graphics get only the collider and the component.
            if (replica && !NetworkMagic.Graphics) return root;
            var visual = UnityEngine.Object.Instantiate(template, go.transform, false); visual.SetActive(true);
            visual.transform.localPosition = Vector3.zero; visual.transform.localRotation = Quaternion.identity; visual.transform.localScale = Vector3.one;
            // Only the baked skinned mesh is measured to fit the visual to the collider.
            Bounds bounds = default; bool first = true;
            foreach (var sm in visual.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // BakeMesh captures the sampled idle pose, and the vertices are mapped into the
                // visual's local space.
                var baked = new Mesh(); sm.BakeMesh(baked); sm.updateWhenOffscreen = true;
                foreach (var vertex in baked.vertices)
                {
                    var point = visual.transform.InverseTransformPoint(sm.transform.TransformPoint(vertex));
                    if (first) { bounds = new Bounds(point, Vector3.zero); first = false; } else bounds.Encapsulate(point);
                }
                UnityEngine.Object.Destroy(baked);
            }
            // Height is scaled to 3.3 m, and the wider horizontal extent to the capsule diameter.
            // A mesh 6.6 m tall gives a vertical scale of 0.5. The 0.1 floor guards against empty
            // bounds.
            float vertical = 3.3f / Mathf.Max(.1f, bounds.size.y);
            float across = collider.radius * 2f / Mathf.Max(.1f, Mathf.Max(bounds.size.x, bounds.size.z));
            visual.transform.localScale = new Vector3(across, vertical, across);
            // Shifts the scaled mesh so it is centred horizontally and its lowest vertex sits on
            // the ground.
            root.BaseOffset = new Vector3(-bounds.center.x * across, -bounds.min.y * vertical, -bounds.center.z * across);
            visual.transform.localPosition = root.BaseOffset;
            root.VisualScale = visual.transform.localScale;
            root.SetupAnimation(visual.GetComponentInChildren<Animator>(true)); root.Visual = visual.transform;
            return root;
        }

        internal static void Cancel()
        {
            // Ends selection only; an existing cage is untouched.
            selector = null;
            if (preview) UnityEngine.Object.Destroy(preview.gameObject);
            preview = null;
        }

        internal static void ClearCage()
        {
            // Iterates a copy, and entries that are already destroyed are skipped.
            foreach (var root in Roots.ToArray()) if (root) UnityEngine.Object.Destroy(root.gameObject);
            Roots.Clear(); owner = null;
        }

        private static bool AttackInput(Player __instance)
        {
            // Acts only for the local player while selecting or swallowing. Returning false skips
            // the original method, and the queued timers are zeroed so a buffered press cannot
            // fire later.
            if (__instance != Player.m_localPlayer || (!selector && !swallowAttack)) return true;
            typeof(Player).GetField("m_queuedAttackTimer", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(__instance, 0f);
            typeof(Player).GetField("m_queuedSecondAttackTimer", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(__instance, 0f);
            return false;
        }

        internal static void Tick()
        {
            // The cage vanishes at expiry or as soon as its owner is no longer a valid local
            // player.
            if (Roots.Count > 0 && (!Local(owner) || Time.time >= expires)) ClearCage();
            if (swallowAttack && !ZInput.GetButton("Attack") && !ZInput.GetButton("SecondaryAttack")) swallowAttack = false;
            if (!selector) return;
            // Selection also ends whenever RuneHotbar.CanUseInput refuses the selector.
            if (!Local(selector) || !RuneHotbar.CanUseInput(selector)) { Cancel(); return; }
            if (Input.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("Block") || ZInput.GetButtonDown("SecondaryAttack")) { Cancel(); swallowAttack = true; return; }
            bool valid = Aim(out var point, out var ring);
            // A zero point means the camera ray hit nothing, so the circle is hidden.
            if (point == Vector3.zero) preview.enabled = false;
            else
            {
                preview.enabled = true;
                preview.startColor = preview.endColor = valid ? new Color(.2f, .85f, 1f) : new Color(1f, .2f, .15f);
                // Circle point i reuses the ring height at the nearest lower sample. With 19
                // segments, i = 32 maps to 608/64 = 9, and i = 64 wraps to 0.
                for (int i = 0; i < 65; i++) { float angle = i * Mathf.PI * 2f / 64; int id = i * SegmentCount / 64 % SegmentCount; var p = point + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * Radius.Value + Vector3.up * .1f; if (valid) p.y = ring[id].y + .1f; preview.SetPosition(i, p); }
            }
            if (ZInput.GetButtonDown("Attack"))
            {
                // The press is swallowed whether or not the area is valid.
                swallowAttack = true;
                if (valid) Confirm(point); else MagicSystem.Say(selector, "Mire em uma area livre e relativamente plana dentro do alcance.");
            }
        }

        internal static ItemDrop.ItemData Give(Player player)
        {
            // A clone of the prefab's item data, tied to its drop prefab, is added. If the
            // inventory is full, nothing is added and null is returned.
            var prefab = PrefabManager.Instance.GetPrefab(RuneName); var data = prefab.GetComponent<ItemDrop>().m_itemData.Clone(); data.m_dropPrefab = prefab;
            if (!player.GetInventory().AddItem(data)) { MagicSystem.Say(player, "Inventario cheio."); return null; }
            return data;
        }

        /// <summary>
        /// Gives the rune to the local player only while a network session exists.
        /// </summary>
        private sealed class CageCommand : ConsoleCommand { public override string Name => "rentenix_cage"; public override string Help => "Entrega a runa Root Cage experimental."; public override void Run(string[] args) { if (Player.m_localPlayer && ZNet.instance) RootCage.Give(Player.m_localPlayer); } }
    }
}
