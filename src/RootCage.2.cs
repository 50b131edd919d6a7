/*
 * Adds the Root Cage rune. Using the item starts an area selection with a ring preview. An attack
 * press confirms it, spending stamina, starting the cooldown and building a ring of destructible
 * root capsules around the aimed point. Initialize binds admin-only settings and patches item use
 * and attack input, and Register creates the item once vanilla prefabs exist. Tick, called every
 * frame by the plugin, drives the preview, reads confirm and cancel keys, and removes the cage
 * when it expires or its owner stops qualifying as the live local player.
 */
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
    internal static class RootCage
    {
        internal const string RuneName = "RenteNix_RootCageRune";
        /// <summary>
        /// Null until Initialize runs; every other member reads .Value at the moment of use.
        /// </summary>
        internal static ConfigEntry<float> Radius, Range, Duration, Cost,
            Cooldown, Health, AttackRange, AttackDamage, AttackInterval;
        internal static bool Ready;
        /// <summary>
        /// Time.time before which TryCast refuses; it is reset to zero when a different Player
        /// casts.
        /// </summary>
        internal static float NextCast;
        /// <summary>
        /// selector is the player mid-selection, and non-null means Selecting; owner holds the
        /// current cage; lastPlayer detects a change of player for the cooldown reset.
        /// </summary>
        static Player selector, owner, lastPlayer;
        static GameObject holder, template;
        static LineRenderer preview;
        static Material previewMaterial;
        internal static readonly List<CageRoot> Roots = new List<CageRoot>();
        /// <summary>
        /// Time.time at which Tick removes the cage.
        /// </summary>
        static float expires;
        /// <summary>
        /// Set when the rune consumed an attack or cancel press; AttackInput keeps blocking attacks
        /// until Tick sees both attack buttons released.
        /// </summary>
        static bool swallowAttack;

        /// <summary>
        /// Uses Unity's object truth test, so a destroyed player also counts as not selecting.
        /// </summary>
        internal static bool Selecting { get { return selector; } }
        /// <summary>
        /// One root per roughly 1.35 m of circumference, rounded up: the default 4 m radius gives
        /// 2π·4/1.35 ≈ 18.6, so 19 roots, and the 2–8 m config range spans 10 to 38.
        /// </summary>
        internal static int SegmentCount
        {
            get
            {
                return Mathf.CeilToInt(
                    2f * Mathf.PI * Radius.Value / 1.35f);
            }
        }

        internal static void Initialize(Plugin host, Harmony harmony)
        {
            Radius = Bind(host, "Radius", 4f, 2f, 8f,
                "Raio da jaula em metros.");
            Range = Bind(host, "Range", 25f, 5f, 60f,
                "Alcance de selecao.");
            Duration = Bind(host, "Duration", 15f, 1f, 120f,
                "Tempo ate as raizes desaparecerem.");
            Cost = Bind(host, "ActivationStamina", 20f, 0f, 200f,
                "Cobrada apenas ao confirmar uma area valida.");
            Cooldown = Bind(host, "Cooldown", 6f, 0f, 120f,
                "Recarga iniciada na confirmacao.");
            Health = Bind(host, "RootHealth", 80f, 1f, 2000f,
                "Vida de cada segmento destrutivel.");
            AttackRange = Bind(host, "RootAttackRange", 4f, 1f, 10f,
                "Alcance de ataque individual de cada raiz.");
            AttackDamage = Bind(host, "RootAttackDamage", 12f, 0f, 200f,
                "Dano contundente provisório por golpe de uma raiz.");
            AttackInterval = Bind(host, "RootAttackInterval", 2.5f, 0.5f, 10f,
                "Intervalo entre ataques de cada raiz.");
            // The item is cloned from the vanilla Stone prefab, so registration has to wait for
            // vanilla prefabs.
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            CommandManager.Instance.AddConsoleCommand(new CageCommand());
            harmony.Patch(AccessTools.Method(
                typeof(Humanoid), "UseItem"),
                prefix: new HarmonyMethod(typeof(RootCage),
                nameof(Use)));
            harmony.Patch(AccessTools.Method(
                typeof(Player), "PlayerAttackInput"),
                prefix: new HarmonyMethod(typeof(RootCage),
                nameof(AttackInput)));
        }

        /// <summary>
        /// Every setting goes in the RootCage section, clamped to its range and marked admin-only.
        /// </summary>
        static ConfigEntry<float> Bind(Plugin host, string key, float value,
            float min, float max, string description)
        {
            return host.Config.Bind(
                "RootCage", key, value,
                new ConfigDescription(description,
                    new AcceptableValueRange<float>(min, max),
                    new ConfigurationManagerAttributes
                    { IsAdminOnly = true }));
        }

        /// <summary>
        /// Unsubscribes only after a successful add, so a thrown failure leaves Ready false and the
        /// handler still attached for the next event.
        /// </summary>
        static void Register()
        {
            CustomItem item = new CustomItem(RuneName, "Stone",
                new ItemConfig
                {
                    Name = "Runa de Root Cage",
                    Description = "Selecione uma area no chao e confirme " +
                        "com ataque para erguer uma jaula de raizes " +
                        "destrutiveis. Reutilize para cancelar a selecao."
                });
            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            shared.m_maxStackSize = 1;
            shared.m_maxQuality = 1;
            shared.m_weight = 0.2f;
            // Draws the icon by hand. Pixels more than 29 px from the centre are transparent. A
            // ring 21–25 px out and three bars at columns 20–22, 31–33 and 42–44 over rows 19–47
            // are pale, and the rest of the disc is dark blue.
            Texture2D icon = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            Color[] pixels = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    float distance = new Vector2(x - 32, y - 32).magnitude;
                    bool bars = y > 18 && y < 48 && (Math.Abs(x - 21) < 2 ||
                        Math.Abs(x - 32) < 2 || Math.Abs(x - 43) < 2);
                    bool ring = Mathf.Abs(distance - 23f) < 2f;
                    pixels[y * 64 + x] = distance > 29f ? Color.clear :
                        bars || ring ? new Color(0.90f, 1f, 1f) :
                        new Color(0.12f, 0.17f, 0.32f);
                }
            icon.SetPixels(pixels);
            icon.Apply();
            shared.m_icons = new[] { Sprite.Create(icon,
                new Rect(0, 0, 64, 64), new Vector2(.5f, .5f)) };
            if (!ItemManager.Instance.AddItem(item))
                throw new InvalidOperationException(
                    "Root Cage registration failed");
            Ready = true;
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            Plugin.instance.InfoLog("RENTENIX_ROOTCAGE_REGISTERED");
        }

        /// <summary>
        /// Prefix on Humanoid.UseItem. Other items pass through. For the rune it always returns
        /// false, so the game's own use and consumption never run. Only the local player using a
        /// rune held in their own inventory starts a cast.
        /// </summary>
        static bool Use(Humanoid __instance, Inventory inventory,
            ItemDrop.ItemData item)
        {
            if (item?.m_dropPrefab == null ||
                item.m_dropPrefab.name != RuneName) return true;
            Player player = __instance as Player;
            if (player && player == Player.m_localPlayer &&
                (inventory == null || inventory == player.GetInventory()) &&
                player.GetInventory().ContainsItem(item)) TryCast(player);
            return false;
        }

        /// <summary>
        /// Requires the local, living player with a network instance, not teleporting and not in a
        /// cutscene; Tick also uses this to drop the selection and the cage.
        /// </summary>
        static bool Local(Player player)
        {
            return player && player == Player.m_localPlayer && ZNet.instance &&
                !player.IsDead() && !player.IsTeleporting() &&
                !player.InCutscene();
        }

        /// <summary>
        /// Acts as a toggle: using the rune again while selecting cancels and counts as handled.
        /// </summary>
        internal static bool TryCast(Player player)
        {
            if (!Local(player)) return false;
            if (selector) { Cancel(); return true; }
            if (player.IsAttached() || player.InAttack() ||
                player.IsStaggering() || player.IsDodgeInvincible())
                return false;
            // Cooldown is tracked for one player at a time, so switching character clears it.
            if (lastPlayer != player)
            {
                NextCast = 0f;
                lastPlayer = player;
            }
            if (Time.time < NextCast)
            {
                MagicSystem.Say(player, "Root Cage recarregando.");
                return false;
            }
            // Building the template here means a missing TentaRoot prefab throws at first use,
            // before any preview exists.
            Prepare();
            selector = player;
            if (!previewMaterial)
                previewMaterial = new Material(Shader.Find("Sprites/Default"));
            preview = new GameObject("RenteNix_CageArea").AddComponent<LineRenderer>();
            preview.sharedMaterial = previewMaterial;
            preview.sortingOrder = 20;
            preview.widthMultiplier = .1f;
            // 65 points trace 64 arcs, with the last repeating the first to close the circle Tick
            // draws.
            preview.positionCount = 65;
            preview.useWorldSpace = true;
            MagicSystem.Say(player, "Root Cage: mire no chao. Ataque confirma; bloquear, Esc ou reutilizar cancela.");
            return true;
        }

        internal static void Prepare()
        {
            if (template) return;
            GameObject source = PrefabManager.Instance.GetPrefab("TentaRoot");
            if (!source) throw new InvalidOperationException(
                "Native Elder TentaRoot prefab missing");
            Plugin.instance.InfoLog("RENTENIX_CAGE_SOURCE " +
                string.Join(",", source.GetComponentsInChildren<Component>(true)
                .Where(c => c).Select(c => c.GetType().Name).Distinct()));
            // The holder is inactive and kept across scene loads, so the template beneath it never
            // renders or runs on its own.
            holder = new GameObject("RenteNix_CageTemplates");
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            template = UnityEngine.Object.Instantiate(source, holder.transform, false);
            // Scripts, colliders, rigidbodies and audio are stripped so copies are purely visual;
            // CreateRoot adds its own collider and behaviour.
            foreach (MonoBehaviour script in template.GetComponentsInChildren<MonoBehaviour>(true))
                UnityEngine.Object.DestroyImmediate(script);
            foreach (Collider collider in template.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(collider);
            foreach (Rigidbody body in template.GetComponentsInChildren<Rigidbody>(true))
                UnityEngine.Object.DestroyImmediate(body);
            foreach (AudioSource audio in template.GetComponentsInChildren<AudioSource>(true))
                UnityEngine.Object.DestroyImmediate(audio);
            foreach (Animator animator in template.GetComponentsInChildren<Animator>(true))
            {
                // The first clip whose name contains "idle" is sampled at time zero to fix a
                // resting pose before the animator is disabled; without such a clip the current
                // pose stays.
                AnimationClip[] clips = animator.runtimeAnimatorController.animationClips;
                Plugin.instance.InfoLog("RENTENIX_CAGE_CLIPS " +
                    string.Join(",", clips.Select(c => c.name)));
                AnimationClip idle = clips.FirstOrDefault(c =>
                    c.name.IndexOf("idle", StringComparison.OrdinalIgnoreCase) >= 0);
                if (idle) idle.SampleAnimation(animator.gameObject, 0f);
                animator.enabled = false;
            }
            foreach (LODGroup group in template.GetComponentsInChildren<LODGroup>(true))
                UnityEngine.Object.DestroyImmediate(group);
            template.name = "RenteNix_ElderRootVisual";
            template.SetActive(false);
        }

        /// <summary>
        /// center is written even when validation fails. It holds the candidate, or the floor point
        /// once the floor ray hits, and Tick draws that position as a red preview.
        /// </summary>
        internal static bool GroundArea(Player player, Vector3 candidate,
            out Vector3 center, out Vector3[] ring)
        {
            center = candidate;
            ring = null;
            if (!Local(player) || Vector3.Distance(player.GetEyePoint(), candidate) > Range.Value)
                return false;
            // The floor must lie between 0.5 m above and 1.5 m below the candidate, with normal.y
            // at least 0.75 (about 41° of slope at most), and not on an existing cage root.
            if (!Physics.Raycast(candidate + Vector3.up * .5f, Vector3.down,
                out RaycastHit floor, 2f, MagicSystem.WorldMask,
                QueryTriggerInteraction.Ignore) || floor.normal.y < .75f ||
                floor.collider.GetComponentInParent<CageRoot>())
                return false;
            center = floor.point;
            // Any world geometry between the eye and a point 0.15 m above the centre rejects the
            // area, so cages cannot be placed through walls.
            if (Physics.Linecast(player.GetEyePoint(), center + Vector3.up * .15f,
                MagicSystem.WorldMask, QueryTriggerInteraction.Ignore)) return false;
            // Each of SegmentCount evenly spaced rim points needs its own ground hit from 1.5 m
            // above, with normal.y at least 0.7 and height within 1 m of the centre; one bad point
            // rejects the whole area.
            Vector3[] points = new Vector3[SegmentCount];
            for (int i = 0; i < SegmentCount; i++)
            {
                float angle = i * Mathf.PI * 2f / SegmentCount;
                if (!Physics.Raycast(center + new Vector3(Mathf.Cos(angle), 0,
                    Mathf.Sin(angle)) * Radius.Value + Vector3.up * 1.5f,
                    Vector3.down, out RaycastHit hit, 3f, MagicSystem.WorldMask,
                    QueryTriggerInteraction.Ignore) || hit.normal.y < .7f ||
                    Mathf.Abs(hit.point.y - center.y) > 1f ||
                    hit.collider.GetComponentInParent<CageRoot>())
                    return false;
                points[i] = hit.point;
            }
            ring = points;
            return true;
        }

        /// <summary>
        /// Casts from the screen centre. The reach adds the camera-to-eye distance so a
        /// third-person camera offset does not eat into Range, while GroundArea still measures
        /// Range from the eye.
        /// </summary>
        static bool Aim(out Vector3 point, out Vector3[] ring)
        {
            point = Vector3.zero;
            ring = null;
            if (!selector || !Camera.main) return false;
            Ray ray = Camera.main.ViewportPointToRay(new Vector3(.5f, .5f));
            if (!Physics.Raycast(ray, out RaycastHit hit,
                Range.Value + Vector3.Distance(ray.origin, selector.GetEyePoint()),
                MagicSystem.WorldMask, QueryTriggerInteraction.Ignore)) return false;
            point = hit.point;
            // point is both the candidate and the out centre, so afterwards it holds whatever
            // GroundArea last wrote; it is only zero when nothing was hit.
            return GroundArea(selector, point, out point, out ring);
        }

        internal static bool Confirm(Vector3 candidate)
        {
            Player player = selector;
            Vector3 center;
            Vector3[] ring;
            // Re-validates at confirm time; stamina and cooldown are charged only after the area
            // passes and the roots are built.
            if (!GroundArea(player, candidate, out center, out ring) ||
                !player.HaveStamina(Cost.Value))
            {
                if (player) MagicSystem.Say(player,
                    "Area invalida ou estamina insuficiente.");
                return false;
            }
            // Only one cage exists at a time: confirming a new one removes the previous one.
            ClearCage();
            owner = player;
            expires = Time.time + Duration.Value;
            for (int i = 0; i < SegmentCount; i++)
            {
                // Each root sits at the midpoint of a rim chord, with the modulo closing the last
                // chord back to point 0. It faces horizontally toward the centre, using the chord
                // crossed with up. Its radius is just over half the chord: a 4 m cage with 19
                // points has chords of about 1.32 m, giving 0.665 m, so neighbours overlap
                // slightly.
                Vector3 a = ring[i], b = ring[(i + 1) % SegmentCount];
                Vector3 mid = (a + b) * .5f;
                Roots.Add(CreateRoot(player, mid,
                    Quaternion.LookRotation(Vector3.Cross(
                        (b - a).normalized, Vector3.up)),
                    Vector3.Distance(a, b) * .49f + .02f,
                    Health.Value, false, i));
            }
            player.UseStamina(Cost.Value);
            NextCast = Time.time + Cooldown.Value;
            // Ends the selection and removes the preview; the new cage stays in Roots.
            Cancel();
            Plugin.instance.InfoLog("RENTENIX_CAGE_CAST roots=" +
                Roots.Count + " center=" + center);
            return true;
        }

        /// <summary>
        /// Builds one root: a static_solid object carrying CageRoot and a 3.3 m capsule whose base
        /// sits at the object origin. A replica gets only the collider when NetworkMagic.Graphics
        /// is off. Otherwise a template copy is fitted so its posed mesh is 3.3 m tall and as wide
        /// as the capsule.
        /// </summary>
        internal static CageRoot CreateRoot(Player player, Vector3 position,
            Quaternion rotation, float radius, float health, bool replica,
            int index)
        {
            Prepare();
            GameObject root = new GameObject("RenteNix_CageRoot");
            root.layer = LayerMask.NameToLayer("static_solid");
            root.transform.position = position;
            root.transform.rotation = rotation;
            CageRoot component = root.AddComponent<CageRoot>();
            component.Health = health;
            component.Owner = player;
            component.Replica = replica;
            component.NetworkIndex = index;
            CapsuleCollider collider = root.AddComponent<CapsuleCollider>();
            collider.center = Vector3.up * 1.65f;
            collider.height = 3.3f;
            collider.radius = radius;
            if (replica && !NetworkMagic.Graphics) return component;
            GameObject visual = UnityEngine.Object.Instantiate(template, root.transform, false);
            visual.SetActive(true);
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;
            visual.transform.localScale = Vector3.one;
            // Native meshes can use micro coordinates; sampling the skinned after-pose
            // keeps the collider's true bounds instead of the mesh bind-pose extent.
            Bounds bounds = default(Bounds);
            bool first = true;
            foreach (SkinnedMeshRenderer renderer in visual.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Mesh frame = new Mesh();
                renderer.BakeMesh(frame);
                renderer.updateWhenOffscreen = true;
                foreach (Vector3 local in frame.vertices)
                {
                    Vector3 point = visual.transform.InverseTransformPoint(
                        renderer.transform.TransformPoint(local));
                    if (first) { bounds = new Bounds(point, Vector3.zero); first = false; }
                    else bounds.Encapsulate(point);
                }
                UnityEngine.Object.Destroy(frame);
            }
            // For example, baked bounds 1.1 m tall and 0.6 m wide with a 0.665 m radius give a y
            // scale of 3 and a horizontal scale of 2.22; the 0.1 floor avoids dividing by
            // near-zero extents.
            float y = 3.3f / Mathf.Max(.1f, bounds.size.y);
            float horizontal = collider.radius * 2f /
                Mathf.Max(.1f, Mathf.Max(bounds.size.x, bounds.size.z));
            visual.transform.localScale = new Vector3(horizontal, y, horizontal);
            // Shifts the scaled mesh so its lowest point rests on the origin and its horizontal
            // centre lines up with the capsule; the offset and scale are kept on CageRoot.
            component.BaseOffset = new Vector3(-bounds.center.x * horizontal,
                -bounds.min.y * y, -bounds.center.z * horizontal);
            visual.transform.localPosition = component.BaseOffset;
            component.VisualScale = visual.transform.localScale;
            component.SetupAnimation(visual.GetComponentInChildren<Animator>(true));
            component.Visual = visual.transform;
            return component;
        }

        /// <summary>
        /// Works whether or not a selection exists and never touches a built cage.
        /// </summary>
        internal static void Cancel()
        {
            selector = null;
            if (preview)
                UnityEngine.Object.Destroy(preview.gameObject);
            preview = null;
        }

        /// <summary>
        /// Destroys each root still alive, skipping ones already destroyed elsewhere, then empties
        /// the list and forgets the owner.
        /// </summary>
        internal static void ClearCage()
        {
            foreach (CageRoot root in Roots.ToArray())
                if (root) UnityEngine.Object.Destroy(root.gameObject);
            Roots.Clear();
            owner = null;
        }

        /// <summary>
        /// Prefix for the local player. While selecting, or while a consumed press is still held,
        /// it zeroes both queued attack timers by reflection and skips the original, so the
        /// confirming or cancelling click never turns into an attack.
        /// </summary>
        static bool AttackInput(Player __instance)
        {
            if (__instance != Player.m_localPlayer ||
                (!selector && !swallowAttack)) return true;
            AccessTools.Field(typeof(Player), "m_queuedAttackTimer")
                .SetValue(__instance, 0f);
            AccessTools.Field(typeof(Player), "m_queuedSecondAttackTimer")
                .SetValue(__instance, 0f);
            return false;
        }

        internal static void Tick()
        {
            // Cage expiry runs before the selection check, so it happens even when nothing is
            // being selected.
            if (Roots.Count > 0 && (!Local(owner) || Time.time >= expires))
                ClearCage();
            if (swallowAttack && !ZInput.GetButton("Attack") &&
                !ZInput.GetButton("SecondaryAttack")) swallowAttack = false;
            if (!selector) return;
            if (!Local(selector) || !RuneHotbar.CanUseInput(selector))
            {
                Cancel();
                return;
            }
            // Each cancel key also sets swallowAttack, which keeps a held secondary press from
            // reaching the attack code.
            if (Input.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("Block") ||
                ZInput.GetButtonDown("SecondaryAttack"))
            {
                Cancel();
                swallowAttack = true;
                return;
            }
            bool valid = Aim(out Vector3 point, out Vector3[] ring);
            // A zero point means no surface was hit, so the preview hides; otherwise it is cyan
            // for a valid area and red for an invalid one.
            if (point == Vector3.zero) preview.enabled = false;
            else
            {
                preview.enabled = true;
                preview.startColor = preview.endColor = valid ?
                    new Color(.2f, .85f, 1f) : new Color(1f, .2f, .15f);
                for (int i = 0; i < 65; i++)
                {
                    float angle = i * Mathf.PI * 2f / 64f;
                    Vector3 position = point + new Vector3(
                        Mathf.Cos(angle), 0f, Mathf.Sin(angle)) *
                        Radius.Value + Vector3.up * .1f;
                    // Each of the 64 preview points takes the height of rim point
                    // i·SegmentCount/64 in integer division: with 19 points, i = 32 maps to 9 and
                    // i = 64 wraps to 0.
                    if (valid) position.y = ring[(i * SegmentCount / 64) % SegmentCount].y + .1f;
                    preview.SetPosition(i, position);
                }
            }
            if (ZInput.GetButtonDown("Attack"))
            {
                // The press is swallowed whether or not it confirms, so a misaimed click does not
                // become an attack either.
                swallowAttack = true;
                if (valid) Confirm(point);
                else MagicSystem.Say(selector,
                    "Mire em uma area livre e relativamente plana dentro do alcance.");
            }
        }

        /// <summary>
        /// Sets m_dropPrefab, which Use matches by name to recognise the rune. Needs Register to
        /// have run, and returns null with a message when the inventory is full.
        /// </summary>
        internal static ItemDrop.ItemData Give(Player player)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(RuneName);
            ItemDrop.ItemData data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            data.m_dropPrefab = prefab;
            if (!player.GetInventory().AddItem(data))
            {
                MagicSystem.Say(player, "Inventario cheio.");
                return null;
            }
            return data;
        }

        sealed class CageCommand : ConsoleCommand
        {
            public override string Name { get { return "rentenix_cage"; } }
            public override string Help { get { return "Entrega a runa Root Cage experimental."; } }
            public override void Run(string[] args)
            {
                // Gives the rune only when a local player and a network instance both exist.
                if (Player.m_localPlayer && ZNet.instance)
                    RootCage.Give(Player.m_localPlayer);
            }
        }
    }
}
