/*
 * Adds a rune that turns the natural object the player is aiming at or standing beside into a
 * matching creature, sized to the object. The object can be a rock, tree, bush, burning fire, tar
 * or deep water. Initialize binds the settings, registers the rune and the creature clones once
 * vanilla prefabs exist, and patches Character.Damage so awakened creatures' hits are scaled.
 * TryCast checks the cooldown and stamina, then calls Find, which aims a ray and tries Resolve or
 * FindWater/ResolveWater, falling back to a nearby sphere search. Awaken then spawns the clone and
 * stores its lifetime, ally flag and the original object's data in the creature's ZDO. Static
 * counters and NextCast are shared across all these calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RenteNix.Test
{
    internal static class NatureAwakening
    {
        /// <summary>
        /// Fire, Tar and Water are picked from exact prefab names in KindOf; every other known
        /// object counts as Natural.
        /// </summary>
        internal enum Kind { Natural, Fire, Tar, Water }

        internal const string RuneName = "RenteNix_NatureAwakeningRune";
        internal const string AwakenStage = "NatureAwakeningAwaken";
        internal const string ReturnStage = "NatureAwakeningReturn";
        /// <summary>
        /// Each creature in Creatures is registered again under this prefix, and lookups prepend it
        /// to a rule's creature name, so a rule whose clone failed to register is skipped.
        /// </summary>
        internal const string ClonePrefix = "RenteNix_Awakened_";
        /// <summary>
        /// These keys name the values Awaken writes into the spawned creature's ZDO: caster ID,
        /// birth and expiry time in ticks, ally flag, and the replaced object's hash and transform.
        /// </summary>
        internal const string CasterKey = "AncientRunes.awaken.caster";
        internal const string BornKey = "AncientRunes.awaken.born";
        internal const string UntilKey = "AncientRunes.awaken.until";
        internal const string AllyKey = "AncientRunes.awaken.ally";
        internal const string ObjectKey = "AncientRunes.awaken.object";
        internal const string ObjectPosKey = "AncientRunes.awaken.objpos";
        internal const string ObjectRotKey = "AncientRunes.awaken.objrot";
        internal const string ObjectScaleKey = "AncientRunes.awaken.objscale";
        internal const string WaterName = "Water";
        internal const string SerpentName = "Water Serpent";
        internal const string DamageKey = "AncientRunes.awaken.damage";
        internal const string SpeedKey = "AncientRunes.awaken.speed";

        /// <summary>
        /// Vanilla prefabs cloned at registration; any entry that is missing or lacks a Character
        /// is logged and skipped rather than failing the whole registration.
        /// </summary>
        internal static readonly string[] Creatures =
        {
            "Greyling", "Greydwarf", "Greydwarf_Shaman", "Greydwarf_Elite", "Greydwarf_Frozen",
            "Greydwarf_Shaman_Frozen", "StoneGolem", "Abomination", "BlobLava", "Surtling", "BlobTar", "Serpent"
        };

        internal static ConfigEntry<float> Cost;
        internal static ConfigEntry<float> Cooldown;
        internal static ConfigEntry<float> Duration;
        internal static ConfigEntry<float> Reach;
        internal static ConfigEntry<float> AllyChance;
        internal static ConfigEntry<int> SerpentLook;
        /// <summary>
        /// Set only at the end of Register; TryCast refuses to cast until it is true.
        /// </summary>
        internal static bool Ready;
        internal static float NextCast;
        internal static int CastCount;
        /// <summary>
        /// Diagnostic counters that are only incremented here; CastCount counts successful casts,
        /// Awakenings counts spawns.
        /// </summary>
        internal static int Awakenings;
        internal static int Returns;
        internal static int AwakenVisuals;
        internal static int ReturnVisuals;
        /// <summary>
        /// When set, overrides the AllyChance roll in Awaken: true always spawns an ally, false
        /// always a hostile creature.
        /// </summary>
        internal static bool? ForceAlly;
        /// <summary>
        /// Tracks which player the cooldown belongs to; a different local player resets NextCast to
        /// zero.
        /// </summary>
        private static Player lastCaster;
        private static EffectList waterSplash;

        internal static Kind KindOf(string name)
        {
            if (name == "fire_pit" || name == "hearth" || name == "bonfire") return Kind.Fire;
            if (name == "TarLiquid") return Kind.Tar;
            if (name == WaterName) return Kind.Water;
            return Kind.Natural;
        }

        /// <summary>
        /// Must run before the world loads, because Register is only hooked to
        /// OnVanillaPrefabsAvailable here; all settings are admin-only and clamped to the given
        /// ranges.
        /// </summary>
        internal static void Initialize(Plugin p, Harmony h)
        {
            Cost = Bind(p, "Stamina", 30f, 0f, 100f, "Custo de estamina, cobrado quando um objeto natural desperta.");
            Cooldown = Bind(p, "Cooldown", 300f, 0f, 1800f, "Recarga em segundos (padrao 5 minutos), iniciada quando o objeto desperta.");
            Duration = Bind(p, "Duration", 60f, 5f, 900f, "Tempo em segundos ate a criatura voltar a ser o objeto de origem. Se ela morrer antes, o objeto desaparece.");
            Reach = Bind(p, "Reach", 4f, 1.5f, 10f, "Distancia maxima em metros para tocar o objeto (mire nele).");
            AllyChance = Bind(p, "AllyChance", 0.5f, 0f, 1f, "Chance de a criatura despertar aliada (0,5 = 50%). No resto ela desperta hostil.");
            SerpentLook = p.Config.Bind("NatureAwakening", "WaterSerpentLook", 1, new ConfigDescription(
                "Visual da Water Serpent: 0 = shader da agua do mar (quase invisivel submersa), 1 = pele da serpente tingida de agua. Vale para as proximas serpentes.",
                new AcceptableValueRange<int>(0, 1), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            CommandManager.Instance.AddConsoleCommand(new Command());
            // A Harmony prefix on Character.Damage lets ScaleDamage change the hit before the game
            // applies it.
            h.Patch(AccessTools.Method(typeof(Character), nameof(Character.Damage)),
                prefix: new HarmonyMethod(typeof(NatureAwakening), nameof(ScaleDamage)));
        }

        /// <summary>
        /// Only hits whose attacker carries AwakenedCreature are changed. The damage is multiplied
        /// by that creature's DamageFactor, so a factor of 1.5 turns a 20-point hit into 30. The
        /// empty-registry check skips the component lookup for every other hit in the game.
        /// </summary>
        private static void ScaleDamage(HitData hit)
        {
            if (AwakenedCreature.All.Count == 0 || hit == null) return;
            Character a = hit.GetAttacker();
            if (!a) return;
            AwakenedCreature ac = a.GetComponent<AwakenedCreature>();
            if (!ac) return;
            float f = ac.DamageFactor;
            if (!Mathf.Approximately(f, 1f)) hit.m_damage.Modify(f);
        }

        private static ConfigEntry<float> Bind(Plugin p, string key, float value, float min, float max, string help)
        {
            return p.Config.Bind("NatureAwakening", key, value, new ConfigDescription(help,
                new AcceptableValueRange<float>(min, max), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// Runs once: it builds the rune item on top of the Stone prefab, draws its icon, clones
        /// every creature, then unsubscribes itself so a later prefab refresh does not register
        /// everything twice.
        /// </summary>
        private static void Register()
        {
            var item = new CustomItem(RuneName, "Stone", new ItemConfig
            {
                Name = "Runa de Nature's Awakening",
                Description = "Toque uma pedra, arvore, arbusto, fogueira acesa ou poca de piche e use a runa: ela desperta como a criatura nativa feita daquilo, do tamanho do objeto. Metade das vezes desperta aliada, metade hostil. Depois de um tempo volta a ser o objeto; se morrer antes, o objeto se vai. Nao solta itens."
            });
            var s = item.ItemDrop.m_itemData.m_shared;
            s.m_itemType = ItemDrop.ItemData.ItemType.Material;
            s.m_maxStackSize = 1;
            s.m_maxQuality = 1;
            s.m_weight = 0.2f;
            s.m_teleportable = true;
            // The icon is drawn per pixel from circles and ellipses: pixels more than 29.5 from
            // the centre are transparent, then the leaf ring, eyes, horns, jaw and skull are
            // tested in that order, so earlier shapes paint over later ones.
            Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            Color[] px = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float d = Vector2.Distance(new Vector2(x, y), new Vector2(32, 32));
                    bool inSkull = Mathf.Pow((x - 32) / 17f, 2f) + Mathf.Pow((y - 27) / 14f, 2f) < 1f;
                    bool jaw = inSkull && y > 33 + Mathf.Sin(x * 0.6f) * 2f;
                    bool eye = Vector2.Distance(new Vector2(x, y), new Vector2(25, 28)) < 2.6f || Vector2.Distance(new Vector2(x, y), new Vector2(39, 28)) < 2.6f;
                    bool horn = Mathf.Pow(((x - (35 + ((y - 44) * 0.5f)))) / 3f, 2f) + Mathf.Pow((y - 47) / 5f, 2f) < 1f;
                    bool horn2 = Mathf.Abs(x - (32 + ((y - 40) * 0.4f))) < 1f && y >= 40 && y < 46;
                    bool leaf = Mathf.Abs(d - 27f) < 1.6f;
                    px[y * 64 + x] = d > 29.5f ? Color.clear : leaf ? new Color(0.45f, 0.85f, 0.35f) : eye ? new Color(0.7f, 1f, 0.45f) : horn || horn2 ? new Color(0.35f, 0.75f, 0.25f) : jaw ? new Color(0.3f, 0.48f, 0.2f) : inSkull ? new Color(0.5f, 0.5f, 0.47f) : new Color(0.07f, 0.09f, 0.06f);
                }
            }
            tex.SetPixels(px);
            tex.Apply();
            s.m_icons = new[] { Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f)) };
            // A failed rune registration throws, which stops the creature clones and the Ready
            // flag from being set.
            if (!RuneRegistry.RegisterItem(item)) throw new InvalidOperationException("Nature's Awakening registration failed");
            int created = 0;
            foreach (string prefab in Creatures)
            {
                GameObject original = PrefabManager.Instance.GetPrefab(prefab);
                if (!original || !original.GetComponent<Character>())
                {
                    Plugin.instance.InfoLog("RENTENIX_NATURE_AWAKENING_MISSING " + prefab);
                    continue;
                }
                GameObject clone = PrefabManager.Instance.CreateClonedPrefab(ClonePrefix + prefab, prefab);
                // Removing every CharacterDrop, including on inactive children, is what keeps
                // awakened creatures from dropping loot.
                foreach (var drop in clone.GetComponentsInChildren<CharacterDrop>(true)) UnityEngine.Object.DestroyImmediate(drop);
                // Enabling initial-scale sync lets the scale set by Awaken through SetLocalScale
                // reach other clients.
                clone.GetComponent<ZNetView>().m_syncInitialScale = true;
                clone.AddComponent<AwakenedCreature>();
                // Only the Serpent clone is renamed, so the water creature shows the SerpentName
                // label in game.
                if (prefab == "Serpent") clone.GetComponent<Character>().m_name = SerpentName;
                PrefabManager.Instance.AddPrefab(new CustomPrefab(clone, false));
                created++;
            }
            Ready = true;
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            Plugin.instance.InfoLog("RENTENIX_NATURE_AWAKENING_REGISTERED rules=" + AwakeningRules.All.Count + " creatures=" + created + "/" + Creatures.Length);
        }

        /// <summary>
        /// Climbs to the nearest parent carrying a ZNetView, so a hit on a child collider of a tree
        /// or rock resolves to the networked object itself; it returns null for a null collider or
        /// when no such parent exists.
        /// </summary>
        private static GameObject Root(Collider c)
        {
            ZNetView v = c ? c.GetComponentInParent<ZNetView>() : null;
            return v ? v.gameObject : null;
        }

        internal static string PrefabName(GameObject go) { return go ? Utils.GetPrefabName(go) : ""; }

        /// <summary>
        /// Measures the vertical size of the union of all enabled MeshRenderer bounds. If none are
        /// enabled it falls back to non-trigger colliders, and it returns 1 when neither exists.
        /// The result feeds the rule's Matches, Scale and Health in Resolve.
        /// </summary>
        internal static float Height(GameObject go)
        {
            Bounds b = new Bounds();
            bool any = false;
            foreach (MeshRenderer r in go.GetComponentsInChildren<MeshRenderer>())
            {
                if (!r.enabled) continue;
                if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
            }
            if (!any)
                foreach (Collider c in go.GetComponentsInChildren<Collider>())
                {
                    if (c.isTrigger) continue;
                    if (!any) { b = c.bounds; any = true; } else b.Encapsulate(c.bounds);
                }
            return any ? b.size.y : 1f;
        }

        internal sealed class Choice
        {
            internal Kind Kind;
            internal AwakeningRule Rule;
            internal GameObject Target;
            internal string ObjectName, Creature;
            internal float Height, Scale, Health;
            internal Vector3 Point;
            internal Heightmap.Biome Biome;
        }

        /// <summary>
        /// Order of AwakeningRules.All is the priority: the first enabled-or-not rule whose Matches
        /// accepts the name, biome and height and whose clone prefab exists wins. An unknown
        /// object, one neither named by an enabled rule nor destructible, or an unlit fire yields
        /// null.
        /// </summary>
        internal static Choice Resolve(GameObject target, Vector3 point)
        {
            if (!target || !ZNetScene.instance) return null;
            string name = PrefabName(target);
            if (!AwakeningRules.Known(name)) return null;
            if (!AwakeningRules.All.Any(r => r.Enabled && r.Objects.Contains(name)) && !target.GetComponent<Destructible>()) return null;
            Kind kind = KindOf(name);
            if (kind == Kind.Fire)
            {
                Fireplace f = target.GetComponent<Fireplace>();
                if (!f || !f.IsBurning()) return null;
            }
            // Without a world generator the biome defaults to Meadows so rules can still be
            // matched.
            Heightmap.Biome biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(target.transform.position) : Heightmap.Biome.Meadows;
            float height = Height(target);
            foreach (AwakeningRule rule in AwakeningRules.All)
            {
                if (!rule.Matches(name, biome, height)) continue;
                if (!ZNetScene.instance.GetPrefab(ClonePrefix + rule.Creature)) continue;
                float scale = rule.Scale(height);
                return new Choice
                {
                    Kind = kind, Rule = rule, Target = target, ObjectName = name, Creature = rule.Creature,
                    Height = height, Scale = scale, Health = Mathf.Max(1f, rule.Health(scale)),
                    Point = kind == Kind.Tar ? point : target.transform.position, Biome = biome
                };
            }
            return null;
        }

        /// <summary>
        /// The aimed ray is tried first, then deep water, then the nearest resolvable collider
        /// within 2.5 m of the player's chest; null means nothing near can awaken.
        /// </summary>
        internal static Choice Find(Player player)
        {
            if (Camera.main)
            {
                Ray ray = Camera.main.ViewportPointToRay(new Vector3(0.5f, 0.5f));
                // Adding the camera-to-eye distance to the cast length keeps the reach measured
                // from the player rather than from a third-person camera that sits behind them.
                float cameraDistance = Vector3.Distance(ray.origin, player.GetEyePoint());
                foreach (RaycastHit h in Physics.RaycastAll(ray, Reach.Value + cameraDistance, ~0, QueryTriggerInteraction.Collide).OrderBy(x => x.distance))
                {
                    if (h.collider.GetComponentInParent<Player>()) continue;
                    // Hits are sorted by distance, so once one lies more than Reach plus 1 m from
                    // the eyes every later hit does too and the loop can stop.
                    if (Vector3.Distance(player.GetEyePoint(), h.point) > Reach.Value + 1f) break;
                    Choice aimed = Resolve(Root(h.collider), h.point);
                    if (aimed != null) return aimed;
                    // A solid terrain hit ends the search so objects buried behind the ground
                    // cannot be picked through it.
                    if (!h.collider.isTrigger && h.collider.gameObject.layer == LayerMask.NameToLayer("terrain")) break;
                }
                Choice water = FindWater(player, ray);
                if (water != null) return water;
            }
            Choice best = null; float bestDistance = float.MaxValue;
            Vector3 origin = player.transform.position + Vector3.up;
            foreach (Collider c in Physics.OverlapSphere(origin, 2.5f, ~0, QueryTriggerInteraction.Collide))
            {
                Vector3 point = Surface(c, origin);
                float d = Vector3.Distance(point, origin);
                // Skipping points at or beyond the current best avoids resolving colliders that
                // could not win; equal distances keep the first found.
                if (d > 2.5f || d >= bestDistance) continue;
                Choice choice = Resolve(Root(c), point);
                if (choice != null) { bestDistance = d; best = choice; }
            }
            return best;
        }

        /// <summary>
        /// Water gets 3 m more reach than solid objects, so with the default Reach of 4 a water
        /// surface up to 7 m from the eyes is accepted.
        /// </summary>
        internal static float WaterReach { get { return Reach.Value + 3f; } }

        // Ocean rendering is a shader displacement, not the collider. When the player aims at the
        // visible surface, cast against that surface directly. A collider hit rejects water occluded
        // by a ship, rock or other object; a collider-free path to the plane is a valid dive target.
        private static Choice FindWater(Player player, Ray ray)
        {
            // Only a ray pointing down by at least 0.05 in y can meet the water plane in front of
            // the player. The distance along the ray is (waterLevel − origin.y) / direction.y;
            // with origin at 32, water at 30 and direction.y of −0.5 that gives t = 4. A negative
            // t means the camera is below the water level.
            if (ray.direction.y > -0.05f || ZoneSystem.instance == null) return null;
            float t = (ZoneSystem.instance.m_waterLevel - ray.origin.y) / ray.direction.y;
            if (t < 0f) return null;
            Vector3 point = ray.origin + ray.direction * t;
            float waterDistance = Vector3.Distance(player.GetEyePoint(), point);
            if (waterDistance > WaterReach) return null;
            RaycastHit blocker;
            // The blocker cast stops 0.2 short of the plane so the water surface itself is never
            // the blocker, and the player's own colliders are ignored.
            if (Physics.Raycast(ray, out blocker, t - 0.2f, MagicSystem.WorldMask, QueryTriggerInteraction.Ignore) &&
                !blocker.collider.GetComponentInParent<Player>()) return null;
            return ResolveWater(point);
        }

        /// <summary>
        /// Samples 0.3 m below the point to find a water volume; a level below −1000 or any liquid
        /// other than water is rejected. Depth is water level minus ground height, so water over
        /// dry ground or a depth of zero yields null.
        /// </summary>
        internal static Choice ResolveWater(Vector3 point)
        {
            if (!ZNetScene.instance || ZoneSystem.instance == null) return null;
            WaterVolume volume = null;
            float level = Floating.GetWaterLevel(point - Vector3.up * 0.3f, ref volume);
            if (level < -1000f || !volume || volume.GetLiquidType() != LiquidType.Water) return null;
            float height = level - ZoneSystem.instance.GetGroundHeight(point);
            if (height <= 0f) return null;
            Heightmap.Biome biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Heightmap.Biome.Ocean;
            foreach (AwakeningRule rule in AwakeningRules.All)
            {
                if (!rule.Matches(WaterName, biome, height)) continue;
                if (!ZNetScene.instance.GetPrefab(ClonePrefix + rule.Creature)) continue;
                float scale = rule.Scale(height);
                return new Choice { Kind = Kind.Water, Rule = rule, ObjectName = WaterName, Creature = rule.Creature,
                    Height = height, Scale = scale, Health = Mathf.Max(1f, rule.Health(scale)),
                    Point = new Vector3(point.x, level, point.z), Biome = biome };
            }
            return null;
        }

        internal static Vector3 Surface(Collider col, Vector3 center)
        {
            MeshCollider mc = col as MeshCollider;
            // Collider.ClosestPoint only supports convex mesh colliders, so convex colliders and
            // primitive shapes use it directly.
            if (!mc || mc.convex) return col.ClosestPoint(center);
            // Trees and other static individual collider meshes may be non-convex. Use a stable point
            // on the collider's vertical axis, then pull it toward the player only to cross a visible
            // surface when the shortest vector is outside the collider.
            Bounds b = col.bounds;
            // The target is the collider's vertical axis at the player's height clamped into its
            // bounds. If the player stands on that point the centre is returned. Otherwise a ray
            // starting 0.05 behind the player is cast toward it; a surface hit gives the visible
            // point, and a miss means the start is already inside, so the axis point is used.
            Vector3 clamped = new Vector3(b.center.x, Mathf.Clamp(center.y, b.min.y, b.max.y), b.center.z);
            Vector3 toward = clamped - center;
            if (toward.sqrMagnitude < 0.0001f) return center;
            Vector3 rayStart = center - toward.normalized * 0.05f;
            RaycastHit h;
            return col.Raycast(new Ray(rayStart, toward.normalized), out h, toward.magnitude + 0.05f) ? h.point : clamped;
        }

        /// <summary>
        /// True only for the local, living player who is not teleporting or in a cutscene, with a
        /// network instance present.
        /// </summary>
        private static bool Local(Player p) { return p && p == Player.m_localPlayer && ZNet.instance && !p.IsDead() && !p.IsTeleporting() && !p.InCutscene(); }

        /// <summary>
        /// Checks run cheapest first: player state, cooldown, target, ward access for fires,
        /// stamina. Stamina is charged and the cooldown started only after Awaken returns a
        /// creature, so a failed spawn costs nothing.
        /// </summary>
        internal static bool TryCast(Player player)
        {
            if (!Local(player) || !Ready) return false;
            if (player.IsAttached() || player.InAttack() || player.IsStaggering()) return false;
            if (lastCaster != player) { lastCaster = player; NextCast = 0f; }
            if (Time.time < NextCast)
            {
                MagicSystem.Say(player, "Nature's Awakening recarregando: " + FormatTime(NextCast - Time.time));
                return false;
            }
            Choice choice = Find(player);
            if (choice == null) { MagicSystem.Say(player, "Toque uma pedra, arvore, arbusto, fogueira acesa ou poca de piche, ou mire em agua funda."); return false; }
            // Fires are player-built, so awakening one requires access to any ward covering it;
            // this check fails silently without a message.
            if (choice.Kind == Kind.Fire && !PrivateArea.CheckAccess(choice.Target.transform.position, 0f, true, false)) return false;
            if (!player.HaveStamina(Cost.Value)) { MagicSystem.Say(player, "Estamina insuficiente para Nature's Awakening."); return false; }
            Character awakened = Awaken(player, choice);
            if (!awakened) return false;
            player.UseStamina(Cost.Value);
            NextCast = Time.time + Cooldown.Value;
            CastCount++;
            MagicSystem.Say(player, awakened.IsTamed() ? "A natureza desperta ao seu lado." : "A natureza desperta furiosa!");
            return true;
        }

        /// <summary>
        /// Minutes and zero-padded seconds from 60 s up, so 125 becomes 2m05s; shorter times round
        /// to whole seconds, so 45.4 becomes 45s.
        /// </summary>
        private static string FormatTime(float s) { return s >= 60f ? Mathf.FloorToInt(s / 60f) + "m" + Mathf.FloorToInt(s % 60f).ToString("00") + "s" : s.ToString("0") + "s"; }

        /// <summary>
        /// Every kind except water needs a valid networked origin. Effects are played before the
        /// origin is destroyed. Rocks, trees, bushes and fires are removed, while tar and water
        /// stay in place.
        /// </summary>
        internal static Character Awaken(Player caster, Choice choice)
        {
            GameObject origin = choice.Target;
            ZNetView originView = origin ? origin.GetComponent<ZNetView>() : null;
            if (((choice.Kind != Kind.Water) && (!originView || !originView.IsValid())) || !ZNetScene.instance) return null;
            GameObject clone = ZNetScene.instance.GetPrefab(ClonePrefix + choice.Creature);
            if (!clone) return null;
            var pos = origin ? origin.transform.position : choice.Point;
            var rot = origin ? origin.transform.rotation : Quaternion.identity;
            var scl = origin ? origin.transform.localScale : Vector3.one;
            int objectHash = choice.ObjectName.GetStableHashCode();
            // Tar and water are not consumed, so they can be awakened again.
            bool reusable = choice.Kind == Kind.Tar || choice.Kind == Kind.Water;
            // Water plays the water splash from its own name hash. Tar plays the clone creature's
            // effects, which ObjectBreak finds through its Character death effects. Other objects
            // play their own destroyed effect.
            int effectHash = choice.Kind == Kind.Water ? objectHash : (reusable ? clone.name.GetStableHashCode() : objectHash);
            PlayAwaken(choice.Point, effectHash, true);
            if (Player.m_localPlayer) NetworkMagic.AwakenVisual(Player.m_localPlayer, choice.Point, effectHash);
            // Ownership is claimed before Destroy so this client is allowed to remove the
            // networked object.
            if (!reusable) { originView.ClaimOwnership(); ZNetScene.instance.Destroy(origin); }
            Vector3 spawn = choice.Point;
            if (choice.Kind == Kind.Water)
            {
                // A water creature starts one swim depth plus 0.1 m below the surface; other kinds
                // are dropped onto ground found by a 6 m downward cast from 2 m above, keeping the
                // original point when nothing is hit.
                spawn -= Vector3.up * (clone.GetComponent<Character>().m_swimDepth + 0.1f);
            }
            else if (Physics.Raycast(spawn + Vector3.up * 2f, Vector3.down, out RaycastHit ground, 6f, MagicSystem.WorldMask, QueryTriggerInteraction.Ignore))
            {
                spawn = ground.point;
            }
            GameObject go = UnityEngine.Object.Instantiate(clone, spawn + Vector3.up * 0.1f, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            ZNetView view = go.GetComponent<ZNetView>();
            // Scale is applied through the ZNetView so it is stored with the object, alongside the
            // m_syncInitialScale flag set at registration.
            view.SetLocalScale(Vector3.one * choice.Scale);
            Character character = go.GetComponent<Character>();
            ZDO z = view.GetZDO();
            long now = ZNet.instance.GetTime().Ticks;
            bool ally = ForceAlly ?? UnityEngine.Random.value < AllyChance.Value;
            z.Set(DamageKey, choice.Rule != null ? choice.Rule.Damage : 1f);
            z.Set(SpeedKey, choice.Rule != null ? choice.Rule.Speed : 1f);
            // ApplySpeed is called only after SpeedKey has been written to the ZDO; a missing rule
            // stores factors of 1.
            go.GetComponent<AwakenedCreature>().ApplySpeed();
            z.Set(CasterKey, caster.GetPlayerID()); z.Set(BornKey, now);
            // Lifetime is stored in ticks of 100 ns, so the default 60 s Duration adds 600,000,000
            // ticks to the birth time.
            z.Set(UntilKey, now + (long)(Duration.Value * TimeSpan.TicksPerSecond)); z.Set(AllyKey, ally);
            // Rocks, trees and bushes record their hash and full transform; water records only the
            // hash; fire and tar record nothing.
            if ((!reusable || choice.Kind == Kind.Water) && choice.Kind != Kind.Fire)
            {
                z.Set(ObjectKey, objectHash);
                if (!reusable) { z.Set(ObjectPosKey, pos); z.Set(ObjectRotKey, rot); z.Set(ObjectScaleKey, scl); }
            }
            // Level is forced to 1 before health is set so the rule's health value is not changed
            // by creature level.
            character.SetLevel(1); character.SetMaxHealth(choice.Health); character.SetHealth(choice.Health);
            if (ally) character.SetTamed(true);
            Awakenings++;
            Plugin.instance.InfoLog("NATURE_AWAKENING object=" + choice.ObjectName + " biome=" + choice.Biome + " height=" + choice.Height.ToString("0.0") +
                " rule=" + (choice.Rule != null ? choice.Rule.Id : "-") + " creature=" + choice.Creature + " scale=" + choice.Scale.ToString("0.00") +
                " health=" + choice.Health.ToString("0") + " damage=" + (choice.Rule != null ? choice.Rule.Damage : 1f) +
                " speed=" + (choice.Rule != null ? choice.Rule.Speed : 1f) + " ally=" + ally);
            return character;
        }

        // 0 = ocean's exact shader (nearly invisible underwater); 1 = serpent skin tinted to water.
        internal static int WaterLook { get { return SerpentLook == null ? 1 : SerpentLook.Value; } }
        /// <summary>
        /// One material per look value is built once and reused across all serpents.
        /// </summary>
        private static readonly Dictionary<int, Material> waterMats = new Dictionary<int, Material>();

        /// <summary>
        /// A cached entry is reused only while the Unity object still exists. Look 0 copies the
        /// ocean surface material from the zone prefab's WaterVolume with tessellation turned off;
        /// if that is unavailable, or for look 1, the skin is copied and tinted blue with emission.
        /// A look 0 fallback is cached under key 0 too.
        /// </summary>
        internal static Material WaterMaterial(Material skin, int look)
        {
            Material m;
            if (waterMats.TryGetValue(look, out m) && m) return m;
            if (look == 0)
            {
                GameObject zone = ZoneSystem.instance ? ZoneSystem.instance.m_zonePrefab : null;
                WaterVolume vol = zone ? zone.GetComponentInChildren<WaterVolume>(true) : null;
                if (vol && vol.m_waterSurface && vol.m_waterSurface.sharedMaterial)
                {
                    m = new Material(vol.m_waterSurface.sharedMaterial) { name = "AncientRunes_WaterSerpent_sea" };
                    if (m.HasProperty("_Tess")) m.SetFloat("_Tess", 0f);
                }
            }
            if (!m && skin)
            {
                m = new Material(skin) { name = "AncientRunes_WaterSerpent_skin" };
                if (m.HasProperty("_Color")) m.SetColor("_Color", new Color(0.35f, 0.65f, 0.95f, 1f));
                if (m.HasProperty("_EmissionColor")) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", new Color(0.05f, 0.25f, 0.45f)); }
            }
            if (m) waterMats[look] = m;
            return m;
        }

        /// <summary>
        /// Every material slot of every skinned renderer, including inactive ones, is replaced by
        /// one shared water material derived from the renderer's first material.
        /// </summary>
        internal static void Watery(GameObject go, int look)
        {
            foreach (SkinnedMeshRenderer smr in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Material[] mats = smr.sharedMaterials;
                Material m = WaterMaterial(mats.Length > 0 ? mats[0] : null, look);
                if (m) smr.sharedMaterials = smr.sharedMaterials.Select(_ => m).ToArray();
            }
        }

        /// <summary>
        /// Water builds one splash list from named prefabs, dropping any that are missing, and
        /// caches it once ZNetScene exists. Any other hash is resolved as a prefab and checked for
        /// tree, destructible, building and creature-death effects in that order.
        /// </summary>
        private static EffectList ObjectBreak(int hash)
        {
            if (hash == WaterName.GetStableHashCode())
            {
                if (waterSplash == null && ZNetScene.instance)
                {
                    waterSplash = new EffectList { m_effectPrefabs = new[] { "vfx_WaterImpact_VikingShip", "fx_WaterImpact_Big", "sfx_land_water" }
                        .Select(n => ZNetScene.instance.GetPrefab(n)).Where(x => x)
                        .Select(x => new EffectList.EffectData { m_prefab = x, m_enabled = true }).ToArray() };
                }
                return waterSplash;
            }
            GameObject go = ZNetScene.instance ? ZNetScene.instance.GetPrefab(hash) : null;
            if (!go) return null;
            TreeBase tree = go.GetComponent<TreeBase>();
            if (tree) return tree.m_destroyedEffect;
            Destructible d = go.GetComponent<Destructible>(); if (d) return d.m_destroyedEffect;
            WearNTear w = go.GetComponent<WearNTear>(); if (w) return w.m_destroyedEffect;
            Character c = go.GetComponent<Character>(); return c ? c.m_deathEffects : null;
        }

        /// <summary>
        /// A tree's respawn effect is preferred when it has entries; otherwise the destruction
        /// effect from ObjectBreak is used.
        /// </summary>
        private static EffectList ObjectReturn(int hash)
        {
            GameObject go = ZNetScene.instance ? ZNetScene.instance.GetPrefab(hash) : null;
            if (!go) return null;
            TreeBase tree = go.GetComponent<TreeBase>();
            if (tree && tree.m_respawnEffect != null && tree.m_respawnEffect.m_effectPrefabs.Length > 0) return tree.m_respawnEffect;
            return ObjectBreak(hash);
        }

        /// <summary>
        /// Effect prefabs carrying a ZNetView are instantiated only on the local path and only when
        /// no custom preset exists for the stage. Pick then strips those same prefabs from the list
        /// handed to BlobBombBurst, so each networked prefab is spawned at most once.
        /// </summary>
        internal static void PlayAwaken(Vector3 point, int objectHash, bool local)
        {
            if (local)
            {
                EffectList original = ObjectBreak(objectHash);
                if (original != null && !PresetVfx.CombustionPreset.HasCustom(AwakenStage))
                    foreach (EffectList.EffectData e in original.m_effectPrefabs)
                        if (e != null && e.m_prefab && e.m_enabled && e.m_prefab.GetComponentInChildren<ZNetView>(true))
                            UnityEngine.Object.Instantiate(e.m_prefab, point, Quaternion.identity);
            }
            if (!NetworkMagic.Graphics) return;
            AwakenVisuals++;
            BlobBombBurst.Play(point, AwakenStage, Pick(ObjectBreak(objectHash), false));
        }

        internal static void PlayReturn(Vector3 point, int objectHash, bool local)
        {
            if (local)
            {
                EffectList original = ObjectReturn(objectHash);
                if (original != null && !PresetVfx.CombustionPreset.HasCustom(ReturnStage))
                    foreach (EffectList.EffectData e in original.m_effectPrefabs)
                        if (e != null && e.m_prefab && e.m_enabled && e.m_prefab.GetComponentInChildren<ZNetView>(true))
                            UnityEngine.Object.Instantiate(e.m_prefab, point, Quaternion.identity);
            }
            if (!NetworkMagic.Graphics) return;
            ReturnVisuals++;
            BlobBombBurst.Play(point, ReturnStage, Pick(ObjectReturn(objectHash), false));
        }

        /// <summary>
        /// Always returns a new list; a null input gives an empty list, and with networked false
        /// every prefab holding a ZNetView is removed.
        /// </summary>
        private static EffectList Pick(EffectList list, bool networked)
        {
            return new EffectList { m_effectPrefabs = (list?.m_effectPrefabs ?? new EffectList.EffectData[0]).Where(e => e != null && e.m_prefab && (networked || !e.m_prefab.GetComponentInChildren<ZNetView>(true))).ToArray() };
        }

        /// <summary>
        /// The item data is cloned so the inventory copy does not share state with the prefab, and
        /// m_dropPrefab is set so the item can be dropped; a full inventory returns null.
        /// </summary>
        internal static ItemDrop.ItemData Give(Player player)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(RuneName);
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            if (!player.GetInventory().AddItem(item)) { MagicSystem.Say(player, "Inventario cheio."); return null; }
            return item;
        }

        private sealed class Command : ConsoleCommand
        {
            public override string Name { get { return "rentenix_awaken"; } }
            public override string Help { get { return "Entrega a runa Nature's Awakening."; } }
            /// <summary>
            /// Gives the rune to the local player only when a player and network instance exist,
            /// and confirms only when the item was added.
            /// </summary>
            public override void Run(string[] args) { if (Player.m_localPlayer && ZNet.instance && Give(Player.m_localPlayer) != null) MagicSystem.Say(Player.m_localPlayer, "Runa de Nature's Awakening recebida. Arraste para a hotbar."); }
        }
    }
}
