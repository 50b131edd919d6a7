/*
 * Registers a reusable rune item and three cloned prefabs (a bomb, its fragments and an allied
 * slime), then drives the cast, landing and summon flow through them. Register runs once, when
 * vanilla prefabs become available, and sets Ready, which TryCast needs. TryCast launches the
 * bomb, and BlobBombShell applies the live config to each projectile instance and hooks its hit
 * callback into Landed. A bomb that lands on terrain spawns fragments, and fragments that land on
 * the ground call Summon on the caster's own client, which tags each slime's ZDO and trims the
 * oldest slimes beyond the per-player cap.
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
    // Bomba rúnica de gosma do Bonemass, clonada do projetil nativo. Ao tocar o chão, divide-se
    // em fragmentos que, por sua vez, viram slimes aliadas de vida limitada.
    internal static class BlobBomb
    {
        internal const string RuneName = "RenteNix_BlobBombRune";
        internal const string BombPrefab = "RenteNix_BlobBombProjectile";
        internal const string FragmentPrefab = "RenteNix_BlobBombFragment";
        internal const string SlimePrefab = "RenteNix_BlobBombSlime";
        internal const string NativeSource = "BombBlob_Poison_projectile";
        internal const string NativeSlime = "Blob";

        /// <summary>
        /// ZDO keys stored on each summoned slime: the caster's player ID and the birth and expiry
        /// times in ticks; ActiveSlimes reads Caster and Born back through BlobBombSlime.
        /// </summary>
        internal const string CasterKey = "AncientRunes.blob.caster";
        internal const string UntilKey = "AncientRunes.blob.until";
        internal const string BornKey = "AncientRunes.blob.born";

        // Raios de colisao (m_rayRadius) da bomba e dos fragmentos.
        internal static ConfigEntry<float> BombCollisionRadius;
        internal static ConfigEntry<float> FragmentCollisionRadius;

        internal static ConfigEntry<float> ExplosionBlunt;
        internal static ConfigEntry<float> ExplosionPoison;
        internal static ConfigEntry<float> ExplosionRadius;
        internal static ConfigEntry<float> FragmentBlunt;
        internal static ConfigEntry<float> FragmentPoison;
        internal static ConfigEntry<float> FragmentRadius;
        internal static ConfigEntry<float> BouncePower;
        internal static ConfigEntry<float> FragmentMinSpeed;
        internal static ConfigEntry<float> FragmentMaxSpeed;
        internal static ConfigEntry<float> Speed;
        internal static ConfigEntry<float> LaunchAngle;
        internal static ConfigEntry<float> Cost;
        internal static ConfigEntry<float> Cooldown;
        internal static ConfigEntry<float> SlimeDuration;
        internal static ConfigEntry<float> SlimeHealth;
        internal static ConfigEntry<float> SlimeBlunt;
        internal static ConfigEntry<float> SlimePoison;
        internal static ConfigEntry<int> FragmentCount;
        internal static ConfigEntry<int> BombBounces;
        internal static ConfigEntry<int> FragmentBounces;
        internal static ConfigEntry<int> SlimesPerFragment;
        internal static ConfigEntry<int> MaxSlimes;

        internal static bool Ready;
        internal static float NextCast;
        /// <summary>
        /// Diagnostic counters that are only incremented here; ExplosionVisuals and SummonVisuals
        /// count only bursts actually drawn while graphics are enabled.
        /// </summary>
        internal static int CastCount, Explosions, FragmentExplosions, Summons;
        internal static int ExplosionVisuals, SummonVisuals;

        /// <summary>
        /// Reads the projectile's private m_owner so Landed can recover the caster without a stored
        /// copy.
        /// </summary>
        private static readonly AccessTools.FieldRef<Projectile, Character> ProjectileOwner =
            AccessTools.FieldRefAccess<Projectile, Character>("m_owner");

        /// <summary>
        /// Tracks whose cooldown NextCast belongs to, so a different local player starts with no
        /// cooldown.
        /// </summary>
        private static Player lastCaster;
        /// <summary>
        /// Prefab templates filled by Register; Apply points the bomb's m_spawnOnHit at fragment,
        /// and Summon instantiates slime.
        /// </summary>
        private static GameObject bomb, fragment, slime;
        /// <summary>
        /// Filtered copies of the native impact and summon effects, reused for every local burst.
        /// </summary>
        private static EffectList nativeHit, nativeSummon;

        /// <summary>
        /// Binds every setting under the BlobBomb section, defers prefab work until vanilla prefabs
        /// exist, and adds the console command and the Character.Damage prefix.
        /// </summary>
        internal static void Initialize(Plugin p, Harmony h)
        {
            ExplosionBlunt = Bind(p, "ExplosionBlunt", 0f, 0f, 500f,
                "Dano contundente extra (Blunt) da bomba principal. Padrao 0: so veneno.");
            ExplosionPoison = Bind(p, "ExplosionPoison", 20f, 0f, 500f,
                "Dano de veneno nativo (aplica Poison) quando a bomba acerta uma criatura diretamente.");
            ExplosionRadius = Bind(p, "ExplosionRadius", 0f, 0f, 10f,
                "Raio opcional de dano em area da bomba, em metros. Padrao 0: dano so no acerto direto em criatura.");
            FragmentCount = BindInt(p, "FragmentCount", 2, 0, 6,
                "Quantos fragmentos a bomba solta ao tocar o chao. Zero: sem fragmentos nem slimes.");
            FragmentBlunt = Bind(p, "FragmentBlunt", 0f, 0f, 500f,
                "Dano contundente extra (Blunt) de cada fragmento. Padrao 0: so veneno.");
            FragmentPoison = Bind(p, "FragmentPoison", 15f, 0f, 500f,
                "Dano de veneno nativo (aplica Poison) quando um fragmento acerta uma criatura diretamente.");
            FragmentRadius = Bind(p, "FragmentRadius", 0f, 0f, 8f,
                "Raio opcional de dano em area de cada fragmento, em metros. Padrao 0: dano so no acerto direto.");
            BombBounces = BindInt(p, "BombBounces", 0, 0, 5,
                "Quiques extras da bomba antes de se dividir. Padrao 0: divide no primeiro toque no chao. Acertar criatura desfaz a bomba sem dividir.");
            FragmentBounces = BindInt(p, "FragmentBounces", 0, 0, 5,
                "Quiques extras de cada fragmento antes de virar slime. Padrao 0: vira slime no primeiro toque no chao.");
            BouncePower = Bind(p, "BouncePower", 0.6f, 0.1f, 1f,
                "Velocidade mantida a cada quique (1 = sem perda).");
            FragmentMinSpeed = Bind(p, "FragmentMinSpeed", 5f, 1f, 30f,
                "Velocidade minima com que os fragmentos saltam da explosao.");
            FragmentMaxSpeed = Bind(p, "FragmentMaxSpeed", 8f, 1f, 30f,
                "Velocidade maxima com que os fragmentos saltam da explosao.");
            BombCollisionRadius = Bind(p, "BombCollisionRadius", 0.3f, 0f, 1.5f,
                "Raio de colisao da bomba em metros. O projetil nativo usa 0 (so uma linha fina); valores maiores acertam criaturas e o chao mais facilmente.");
            FragmentCollisionRadius = Bind(p, "FragmentCollisionRadius", 0.2f, 0f, 1.5f,
                "Raio de colisao de cada fragmento em metros. 0 = linha fina como o nativo.");
            Speed = Bind(p, "Speed", 18f, 5f, 40f, "Velocidade de lancamento da bomba em m/s.");
            LaunchAngle = Bind(p, "LaunchAngle", 10f, 0f, 45f, "Inclinacao extra para cima no lancamento, em graus (arco).");
            Cost = Bind(p, "Stamina", 20f, 0f, 100f, "Custo de estamina por lancamento.");
            Cooldown = Bind(p, "Cooldown", 10f, 0f, 120f, "Recarga em segundos.");
            SlimesPerFragment = BindInt(p, "SlimesPerFragment", 1, 0, 3,
                "Slimes aliadas invocadas por fragmento que pousa.");
            MaxSlimes = BindInt(p, "MaxSlimes", 4, 0, 12,
                "Maximo de slimes ativas por jogador. Ao passar, as mais antigas sao desfeitas.");
            SlimeDuration = Bind(p, "SlimeDuration", 30f, 5f, 300f, "Duracao de cada slime em segundos.");
            SlimeHealth = Bind(p, "SlimeHealth", 40f, 1f, 1000f, "Vida de cada slime.");
            SlimeBlunt = Bind(p, "SlimeBlunt", 6f, 0f, 200f,
                "Dano contundente do ataque da slime (substitui o dano nativo da Blob).");
            SlimePoison = Bind(p, "SlimePoison", 10f, 0f, 200f, "Veneno nativo do ataque da slime.");

            // Register unsubscribes itself, so this handler runs once per session.
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            CommandManager.Instance.AddConsoleCommand(new Command());
            // Prefix on every Character.Damage call; SlimeDamage filters for slime attackers
            // itself.
            h.Patch(AccessTools.Method(typeof(Character), "Damage"),
                prefix: new HarmonyMethod(typeof(BlobBomb), nameof(SlimeDamage)));
        }

        /// <summary>
        /// Float settings are range-checked by BepInEx and flagged admin-only for the configuration
        /// manager.
        /// </summary>
        private static ConfigEntry<float> Bind(Plugin p, string key, float value, float min, float max, string help)
        {
            return p.Config.Bind("BlobBomb", key, value,
                new ConfigDescription(help, new AcceptableValueRange<float>(min, max),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        private static ConfigEntry<int> BindInt(Plugin p, string key, int value, int min, int max, string help)
        {
            return p.Config.Bind("BlobBomb", key, value,
                new ConfigDescription(help, new AcceptableValueRange<int>(min, max),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// Builds the rune item and the three prefabs in order; any missing piece throws instead of
        /// leaving Ready set with half the prefabs.
        /// </summary>
        private static void Register()
        {
            var runeItem = new CustomItem(RuneName, "Stone", new ItemConfig
            {
                Name = "Runa de Slime Bomb",
                Description = "Arremessa uma bomba de gosma do Bonemass que quica no chao e se divide em duas. " +
                    "Cada parte que toca o chao vira uma slime aliada temporaria. Acertar uma criatura causa " +
                    "veneno e desfaz o projetil sem invocar. Reutilizavel; use na hotbar sem guardar suas armas."
            });
            // The rune is a weightless-feeling, unstackable, teleportable material, so it can sit
            // in the hotbar without replacing weapons.
            var shared = runeItem.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            shared.m_maxStackSize = 1;
            shared.m_maxQuality = 1;
            shared.m_weight = 0.2f;
            shared.m_teleportable = true;
            // Draws a 64x64 icon in code: pixels beyond radius 29 from the centre are transparent,
            // the band from 26.5 to 29 is a cyan ring, and inside it the small drip circle wins
            // over the larger top circle, then the two side circles, then the dark fill.
            var icon = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            var pixels = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float d = Vector2.Distance(new Vector2(x, y), new Vector2(32, 32));
                    bool core = d <= 26.5f;
                    bool ring = d <= 29f;
                    bool top = Vector2.Distance(new Vector2(x, y), new Vector2(32, 38)) < 10f;
                    bool left = Vector2.Distance(new Vector2(x, y), new Vector2(19, 20)) < 5f;
                    bool right = Vector2.Distance(new Vector2(x, y), new Vector2(45, 20)) < 5f;
                    bool drip = Vector2.Distance(new Vector2(x, y), new Vector2(28, 42)) < 2.5f;
                    pixels[y * 64 + x] = !ring ? Color.clear : !core ? new Color(0.20f, 0.85f, 1f) :
                        drip ? new Color(0.85f, 1f, 0.7f) : top ? new Color(0.42f, 0.78f, 0.18f) :
                        left || right ? new Color(0.35f, 0.7f, 0.15f) : new Color(0.12f, 0.13f, 0.08f);
                }
            }
            icon.SetPixels(pixels);
            icon.Apply();
            shared.m_icons = new[] { Sprite.Create(icon, new Rect(0, 0, 64, 64), new Vector2(.5f, .5f)) };
            // A failed registration stops Register before any prefab is cloned.
            if (!RuneRegistry.RegisterItem(runeItem)) throw new InvalidOperationException("Slime Bomb registration failed");

            var source = PrefabManager.Instance.GetPrefab(NativeSource);
            if (source == null || source.GetComponent<Projectile>() == null)
                throw new InvalidOperationException("Native projectile missing: " + NativeSource);
            // Only the native effect lists and diagnostics are read from the source; the clones
            // below get their own Projectile copies.
            var p = source.GetComponent<Projectile>();
            // Copias de runtime dos efeitos nativos de impacto e de invocacao.
            nativeHit = Safe(p.m_hitEffects);
            nativeSummon = Safe(p.m_spawnOnHitEffects);

            // Slime aliada, criada antes dos projeteis clonarem esta referencia. Ataca so inimigos.
            slime = PrefabManager.Instance.CreateClonedPrefab(SlimePrefab, NativeSlime);
            // Slime health baked into the prefab uses the config value at registration; Summon
            // sets it again from the current value.
            ConfigureSlime(slime);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(slime, false));

            // The fragment is cloned before the bomb because Apply, running when a bomb instance
            // wakes, assigns this field as the bomb's spawn prefab.
            fragment = PrefabManager.Instance.CreateClonedPrefab(FragmentPrefab, NativeSource);
            ConfigureProjectile(fragment, true);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(fragment, false));

            bomb = PrefabManager.Instance.CreateClonedPrefab(BombPrefab, NativeSource);
            ConfigureProjectile(bomb, false);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(bomb, false));

            // Ready only turns true after all three prefabs are added, and TryCast refuses to cast
            // until then.
            Ready = true;
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            Plugin.instance.InfoLog("RENTENIX_BLOB_BOMB_REGISTERED source=" + NativeSource + " slime=" + NativeSlime +
                " hitEffects=" + nativeHit.m_effectPrefabs.Length + " rayRadius=" + p.m_rayRadius + " visual=" +
                (p.m_visual ? p.m_visual.name + " bounds=" + string.Join(";", p.m_visual.GetComponentsInChildren<Renderer>(true)
                    .Select(r => r.name + ":" + r.bounds.size.ToString())) : "none") +
                " rawHit=" + (p.m_hitEffects != null && p.m_hitEffects.m_effectPrefabs != null ? p.m_hitEffects.m_effectPrefabs.Length : 0));
        }

        // EffectList auxiliar sem entradas que carregam ZNetView.
        private static EffectList Safe(EffectList list)
        {
            // Keeps only entries with a real prefab and no ZNetView anywhere in its children, so
            // playing the effect locally creates no networked objects; a null list yields an empty
            // one.
            return new EffectList
            {
                m_effectPrefabs = (list?.m_effectPrefabs ?? new EffectList.EffectData[0])
                    .Where(e => e != null && e.m_prefab && !e.m_prefab.GetComponentInChildren<ZNetView>(true)).ToArray()
            };
        }

        // Reutiliza toda a fisica do Projectile nativo, sem os efeitos e sub-prefabs nativos de impacto.
        private static void ConfigureProjectile(GameObject go, bool isFragment)
        {
            // Clears every native spawn and effect so only the spawn set later by Apply and the
            // custom bursts remain.
            var p = go.GetComponent<Projectile>();
            p.m_spawnOnHit = null; p.m_randomSpawnOnHit = new List<GameObject>();
            p.m_spawnItem = null; p.m_respawnItemOnHit = false;
            p.m_spawnOnTtl = false;
            p.m_hitEffects = new EffectList(); p.m_hitWaterEffects = new EffectList();
            p.m_spawnOnHitEffects = new EffectList();
            // Bouncing is required for BombBounces and FragmentBounces to matter; water hits never
            // bounce and go straight to Landed with water set.
            p.m_bounce = true; p.m_bounceOnWater = false;
            p.m_bounceRoughness = 0.2f; p.m_minBounceVel = 1f;
            // Sem isso, o Aoe nativo atinge WearNTear proximos no impacto.
            p.m_aoeSkipWearNTear = true;
            // Friendly fire and owner hits are off, so the caster and allies are not damaged by
            // their own bomb.
            p.m_hitFriendly = false; p.m_hitOwner = false; p.m_noDamageFriendly = true;
            p.m_stayAfterHitStatic = false; p.m_stayAfterHitDynamic = false;
            // Spawning happens on terrain and structures but not on characters, so a bomb hitting
            // a creature breaks without releasing fragments.
            p.m_groundHitOnly = false; p.m_staticHitOnly = false; p.m_spawnOnTerrain = true;
            p.m_spawnOnCharacters = false; p.m_spawnOnWearNTear = true; p.m_spawnOnHitChance = 1f;
            // Espalha os fragmentos em direcoes independentes pelo hemisferio superior.
            p.m_spawnProjectileHemisphereDir = true;
            p.m_spawnProjectileRandomDir = 1f;
            p.m_spawnProjectileNewVelocity = true;
            p.m_projectilesInheritHitData = false; p.m_onlySpawnedProjectilesDealDamage = false;
            p.m_divideDamageBetweenProjectiles = false;
            // Shrinks the native visual to 60% for fragments, which share the bomb's source model.
            if (isFragment && p.m_visual) p.m_visual.transform.localScale *= 0.6f;
            // BlobBombShell applies the config to each instance in Awake and routes hits to
            // Landed.
            go.AddComponent<BlobBombShell>().Fragment = isFragment;
        }

        // Slime aliada clonada da Blob nativa: faccao dos jogadores, sem drops e domada desde o inicio.
        private static void ConfigureSlime(GameObject go)
        {
            // Players faction makes the slime attack only non-player creatures and ignore players.
            var c = go.GetComponent<Character>();
            c.m_name = "Slime rúnica"; c.m_faction = Character.Faction.Players; c.m_health = SlimeHealth.Value;
            // DestroyImmediate is used because this is a prefab being edited, not a live object.
            foreach (var drop in go.GetComponentsInChildren<CharacterDrop>(true))
                UnityEngine.Object.DestroyImmediate(drop);
            var tame = go.GetComponent<Tameable>() ?? go.AddComponent<Tameable>();
            // Starts tamed and not commandable; it is unsummoned when 80 m away or 3 s after its
            // owner logs out.
            tame.m_startsTamed = true; tame.m_commandable = false;
            tame.m_unsummonDistance = 80f; tame.m_unsummonOnOwnerLogoutSeconds = 3f;
            tame.m_randomStartingName = new List<string>();
            // BlobBombSlime marks the slime for ActiveSlimes, Trim and SlimeDamage.
            go.AddComponent<BlobBombSlime>();
        }

        /// <summary>
        /// Returns true only when a bomb is actually launched; stamina and cooldown are charged
        /// after Launch, so a refused cast costs nothing.
        /// </summary>
        internal static bool TryCast(Player player)
        {
            // Casting is local-only and needs a connected session and registered prefabs.
            if (!player || player != Player.m_localPlayer || !ZNet.instance || !Ready) return false;
            if (player.IsDead() || player.InCutscene() || player.IsTeleporting() || player.IsAttached() ||
                player.InAttack() || player.IsDodgeInvincible() || player.IsStaggering()) return false;
            // Switching to another character resets NextCast, so the new one can cast at once.
            if (lastCaster != player) { lastCaster = player; NextCast = 0f; }
            if (Time.time < NextCast) { MagicSystem.Say(player, "Slime Bomb recarregando: " + (NextCast - Time.time).ToString("0.0") + "s"); return false; }
            if (!player.HaveStamina(Cost.Value)) { MagicSystem.Say(player, "Estamina insuficiente para Slime Bomb."); return false; }
            // The bomb starts 0.6 m ahead of the eyes and 0.2 m lower, clear of the player's own
            // collider.
            var start = player.GetEyePoint() + player.GetLookDir() * .6f + Vector3.down * .2f;
            var aim = player.GetLookDir();
            // Mira pelo centro da camera; o arco usa a origem real da bomba.
            if (Camera.main)
            {
                var ray = Camera.main.ViewportPointToRay(new Vector3(.5f, .5f));
                var point = ray.GetPoint(60f);
                // Hits are checked nearest first; the first one not on the player and lying ahead
                // of the start point becomes the target, otherwise the point 60 m along the ray is
                // used.
                foreach (var hit in Physics.RaycastAll(ray, 60f, MagicSystem.CollisionMask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
                {
                    // A dot product under 0.1 rejects hits behind or almost beside the start
                    // point, which the camera ray can reach but the bomb cannot.
                    if (hit.collider.GetComponentInParent<Character>() == player || Vector3.Dot(hit.point - start, player.GetLookDir()) < .1f) continue;
                    point = hit.point; break;
                }
                aim = (point - start).normalized;
            }
            // Side is horizontal and perpendicular to aim; rotating by the negative angle around
            // it tips aim upward, so the default 10 degrees turns a level throw into a slight arc.
            // Straight up or down gives a near-zero side and no tilt.
            var side = Vector3.Cross(Vector3.up, aim);
            if (side.sqrMagnitude > .001f) aim = Quaternion.AngleAxis(-LaunchAngle.Value, side.normalized) * aim;
            Launch(player, start, aim);
            player.UseStamina(Cost.Value);
            NextCast = Time.time + Cooldown.Value;
            CastCount++;
            return true;
        }

        /// <summary>
        /// Instantiates a bomb facing the throw direction and gives it the bomb's direct-hit
        /// damage; Apply has already run in Awake by the time Setup receives this HitData.
        /// </summary>
        internal static Projectile Launch(Player caster, Vector3 start, Vector3 direction)
        {
            var go = UnityEngine.Object.Instantiate(bomb, start, Quaternion.LookRotation(direction));
            var pr = go.GetComponent<Projectile>();
            var hit = new HitData { m_pushForce = 10f, m_blockable = true, m_dodgeable = true, m_backstabBonus = 1f };
            hit.m_damage.m_blunt = ExplosionBlunt.Value;
            hit.m_damage.m_poison = ExplosionPoison.Value;
            // Velocity is the normalized direction times Speed, so the default 18 gives 18 m/s
            // regardless of the length of direction.
            pr.Setup(caster, direction.normalized * Speed.Value, -1f, hit, null, null);
            Plugin.instance.InfoLog("BLOB_BOMB_LAUNCH start=" + start + " dir=" + direction);
            return pr;
        }

        /// <summary>
        /// Copies the live config onto one projectile instance, so admin changes affect the next
        /// cast without re-registering prefabs.
        /// </summary>
        internal static void Apply(Projectile pr, bool isFragment)
        {
            pr.m_aoe = isFragment ? FragmentRadius.Value : ExplosionRadius.Value;
            pr.m_maxBounces = isFragment ? FragmentBounces.Value : BombBounces.Value;
            pr.m_bouncePower = BouncePower.Value; pr.m_rayRadius = isFragment ? FragmentCollisionRadius.Value : BombCollisionRadius.Value;
            // Fragments get their own direct-hit damage and stop here; only the bomb spawns
            // children.
            if (isFragment) { pr.m_damage = new HitData.DamageTypes { m_blunt = FragmentBlunt.Value, m_poison = FragmentPoison.Value }; pr.m_attackForce = 5f; return; }
            int count = FragmentCount.Value;
            // A count of zero clears the spawn prefab, so the bomb only breaks.
            pr.m_spawnOnHit = count > 0 ? fragment : null; pr.m_spawnCount = count;
            // Keeps min no larger than max even if the settings cross: min 10 and max 8 become 8
            // and 8, while 5 and 8 stay 5 and 8.
            float min = Mathf.Min(FragmentMinSpeed.Value, FragmentMaxSpeed.Value);
            pr.m_spawnProjectileMinVel = min;
            pr.m_spawnProjectileMaxVel = Mathf.Max(min, FragmentMaxSpeed.Value);
        }

        /// <summary>
        /// Runs on every projectile hit through BlobBombShell's hook. It plays the local burst,
        /// shares it over the network when a player owns the projectile, and summons only for
        /// fragments.
        /// </summary>
        internal static void Landed(Projectile pr, bool isFragment, Vector3 point, Collider collider = null, bool water = false)
        {
            // Ground means not water and either no collider or a hit object without a Character; a
            // fragment hitting a creature poisons it and summons nothing.
            bool ground = !water && (!collider || !Projectile.FindHitObject(collider).GetComponent<Character>());
            // Null when the owner is not a Player, which skips the network share and the summon.
            var caster = ProjectileOwner(pr) as Player;
            if (isFragment) FragmentExplosions++; else Explosions++;
            Plugin.instance.InfoLog("BLOB_BOMB_EXPLODE fragment=" + isFragment + " ground=" + ground +
                " point=" + point + " caster=" + (caster ? caster.GetPlayerName() : "none"));
            PlayExplosion(point, isFragment);
            if (caster) NetworkMagic.BlobExplosion(caster, point, isFragment);
            // Only the client whose local player cast the bomb summons, so other clients seeing
            // the same fragment create no copies; the first slime lands on the impact point and
            // each extra one up to 0.8 m away at random.
            if (isFragment && ground && caster && caster == Player.m_localPlayer)
                for (int i = 0; i < SlimesPerFragment.Value; i++)
                    Summon(caster, point + (i == 0 ? Vector3.zero : UnityEngine.Random.insideUnitSphere * .8f));
        }

        /// <summary>
        /// The counter moves only when graphics are on, so it counts bursts drawn, not explosions.
        /// </summary>
        internal static void PlayExplosion(Vector3 point, bool isFragment)
        {
            if (!NetworkMagic.Graphics) return;
            ExplosionVisuals++;
            string id = isFragment ? "BlobBombFragmentExplosion" : "BlobBombExplosion";
            BlobBombBurst.Play(point, id, nativeHit);
        }

        internal static void PlaySummon(Vector3 point)
        {
            if (!NetworkMagic.Graphics) return;
            SummonVisuals++;
            BlobBombBurst.Play(point, "BlobBombSummon", nativeSummon);
        }

        /// <summary>
        /// Returns null with a cap of zero. Otherwise it spawns one slime, tags its ZDO, syncs its
        /// health, makes it follow the caster, broadcasts the summon and then trims to the cap.
        /// </summary>
        internal static Character Summon(Player caster, Vector3 point)
        {
            if (!caster || MaxSlimes.Value <= 0) return null;
            // Snaps to solid ground sampled from 2 m above when it is within 3 m: at y 10 a ground
            // of 8.5 is used, a ground of 6 is ignored.
            if (ZoneSystem.instance && ZoneSystem.instance.GetSolidHeight(point + Vector3.up * 2f, out float ground, 1000) &&
                Mathf.Abs(ground - point.y) < 3f) point.y = ground;
            var go = UnityEngine.Object.Instantiate(slime, point + Vector3.up * .1f,
                Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            var c = go.GetComponent<Character>();
            var zdo = go.GetComponent<ZNetView>().GetZDO();
            long now = ZNet.instance.GetTime().Ticks;
            zdo.Set(CasterKey, caster.GetPlayerID());
            // Expiry is birth plus duration in ticks: 30 s adds 300,000,000 ticks to the network
            // time.
            zdo.Set(BornKey, now); zdo.Set(UntilKey, now + (long)(SlimeDuration.Value * TimeSpan.TicksPerSecond));
            // Reapplies health from the current config, overriding the value baked into the prefab
            // at registration.
            c.SetMaxHealth(SlimeHealth.Value); c.SetHealth(SlimeHealth.Value);
            c.SetTamed(true);
            // Faz a slime seguir o jogador que a invocou.
            go.GetComponent<Tameable>()?.Command(caster, false);
            Summons++;
            PlaySummon(point);
            NetworkMagic.BlobSummon(caster, point);
            Plugin.instance.InfoLog("BLOB_BOMB_SUMMON point=" + point + " active=" + ActiveSlimes(caster.GetPlayerID()).Count);
            // Trim runs after this slime exists, so it is counted, and being the newest it
            // survives.
            Trim(caster.GetPlayerID());
            return c;
        }

        /// <summary>
        /// Returns live, non-dying slimes of one caster, oldest first by birth ticks, as a fresh
        /// list.
        /// </summary>
        internal static List<BlobBombSlime> ActiveSlimes(long caster)
        {
            return BlobBombSlime.All.Where(s => s && s.Valid && !s.Dying && s.Caster == caster).OrderBy(s => s.Born).ToList();
        }

        /// <summary>
        /// Unsummons the oldest excess slimes: with 6 active and a cap of 4, indices 0 and 1 go.
        /// The list is a snapshot, so Count stays fixed while the loop runs.
        /// </summary>
        private static void Trim(long caster)
        {
            var slimes = ActiveSlimes(caster);
            for (int i = 0; i < slimes.Count - MaxSlimes.Value; i++) slimes[i].Unsummon();
        }

        /// <summary>
        /// Harmony prefix on Character.Damage: hits from a slime carrying BlobBombSlime have their
        /// whole damage replaced by the configured blunt and poison, discarding the native Blob
        /// damage.
        /// </summary>
        private static void SlimeDamage(HitData hit)
        {
            // Hits with no attacker ID are left alone.
            if (hit == null || hit.m_attacker.IsNone()) return;
            var attacker = hit.GetAttacker();
            if (!attacker || !attacker.GetComponent<BlobBombSlime>()) return;
            hit.m_damage = new HitData.DamageTypes { m_blunt = SlimeBlunt.Value, m_poison = SlimePoison.Value };
        }

        /// <summary>
        /// Adds a clone of the rune's item data to the inventory and links it to its prefab for
        /// dropping; returns null and tells the player when the inventory is full.
        /// </summary>
        internal static ItemDrop.ItemData Give(Player player)
        {
            var prefab = PrefabManager.Instance.GetPrefab(RuneName);
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            if (!player.GetInventory().AddItem(item)) { MagicSystem.Say(player, "Inventario cheio."); return null; }
            return item;
        }

        /// <summary>
        /// Console command rentenix_blob that gives the rune to the local player when a session is
        /// running.
        /// </summary>
        private sealed class Command : ConsoleCommand
        {
            public override string Name => "rentenix_blob";
            public override string Help => "Entrega a runa Slime Bomb.";
            public override void Run(string[] args)
            {
                if (Player.m_localPlayer && ZNet.instance && BlobBomb.Give(Player.m_localPlayer) != null)
                    MagicSystem.Say(Player.m_localPlayer, "Runa de Slime Bomb recebida. Arraste para a hotbar.");
            }
        }
    }

    // Aplica a configuracao ao projetil e troca o visual nativo pelo visual da runa, quando houver.
    public sealed class BlobBombShell : MonoBehaviour
    {
        /// <summary>
        /// Set by ConfigureProjectile on the prefab; selects the fragment or bomb config in Apply
        /// and Landed.
        /// </summary>
        public bool Fragment;
        private Projectile projectile;
        private ZNetView view;
        private RuneStageVisual custom;
        private Renderer[] native;
        private bool hidden;

        /// <summary>
        /// Applies the config as soon as an instance exists, before Launch calls Setup, and appends
        /// Landed to m_onHit with Delegate.Combine so earlier handlers still run.
        /// </summary>
        private void Awake()
        {
            projectile = GetComponent<Projectile>(); view = GetComponent<ZNetView>();
            if (!projectile) return;
            BlobBomb.Apply(projectile, Fragment);
            projectile.m_onHit = (OnProjectileHit)Delegate.Combine(projectile.m_onHit,
                (OnProjectileHit)((collider, point, water) => BlobBomb.Landed(projectile, Fragment, point, collider, water)));
        }

        /// <summary>
        /// Graphics-only setup: only the bomb plays a launch burst, and the native renderers are
        /// collected before the custom visual is attached, so the list holds only native ones.
        /// </summary>
        private void Start()
        {
            if (!NetworkMagic.Graphics) return;
            if (!Fragment) RuneStageBurst.Play("BlobBombLaunch", transform.position);
            native = GetComponentsInChildren<Renderer>(true);
            custom = RuneStageVisual.Attach(transform, Fragment ? "BlobBombFragment" : "BlobBombProjectile");
        }

        /// <summary>
        /// Once the custom visual reports it is in place, hides the native renderers a single time;
        /// without graphics custom stays null and nothing is hidden.
        /// </summary>
        private void Update()
        {
            if (hidden || !custom || !custom.Custom) return;
            hidden = true; foreach (var r in native) if (r) r.enabled = false;
        }
    }
}
