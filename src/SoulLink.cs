/*
 * Adds a rune that binds the local player to an aimed ally and, for the bind's lifetime, moves a
 * configured share of each landing blow from the caster to that ally. Initialize binds the config,
 * registers the rune and three status effects once vanilla prefabs exist, adds the console command
 * and hooks Character.RPC_Damage. TryCast checks the cast and calls Cast, which writes token,
 * expiry and partner reference to the caster's ZDO and hands the token to the ally as a status
 * level; the ally's status then writes its own token and expiry. BeforeDamage splits hits only
 * while both tokens match, and Tick plus the status classes end the bind.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace RenteNix.Test
{
    // SoulLink - aim at an ally (a player or a tamed creature) and both souls
    // bind: for a while part of every blow the caster takes is moved to the
    // partner before blocking, armour and resistances apply. The bind is a token
    // and an expiry kept in both characters' ZDOs; the token reaches the partner
    // as the level of a status effect.
    //
    // A Character.RPC_Damage prefix splits the hit: when the blow would land, a
    // clone carrying the share is applied to the partner, marked as an echo so it
    // is not split again, and the original keeps (1 - share).
    //
    // Visuals are only played when NetworkMagic.Graphics is on.
    internal static class SoulLink
    {
        /// <summary>
        /// Prefab name that Register creates and Give looks up again; the two must match or Give
        /// finds no prefab.
        /// </summary>
        internal const string RuneName      = "RenteNix_SoulLinkRune";
        internal const string StatusName    = "RenteNix_SoulLink";     // on the source
        internal const string LinkedName    = "RenteNix_SoulLinked";   // on the partner
        /// <summary>
        /// The echo's hash is put in the cloned hit's status-effect field, and BeforeDamage returns
        /// early on it, so a transferred blow is never split a second time.
        /// </summary>
        internal const string EchoName      = "RenteNix_SoulLinkEcho"; // marker: pass the echo through

        internal static ConfigEntry<float> SharePercent;
        internal static ConfigEntry<float> Range;
        internal static ConfigEntry<float> BreakRange;
        internal static ConfigEntry<float> AimRadius;
        internal static ConfigEntry<float> Duration;
        internal static ConfigEntry<float> Cost;
        internal static ConfigEntry<float> Cooldown;
        internal static ConfigEntry<bool> AllowPlayers;
        internal static ConfigEntry<bool> AllowTamed;

        /// <summary>
        /// Set only at the end of Register, after the rune and all three statuses are added;
        /// TryCast refuses to cast until then.
        /// </summary>
        internal static bool Ready;
        /// <summary>
        /// These hashes are recomputed from the names on every read; they must stay equal to the
        /// hashes of the registered status names, because status lookups go by these values.
        /// </summary>
        internal static int StatusHash  { get { return StatusName.GetStableHashCode(); } }
        internal static int LinkedHash  { get { return LinkedName.GetStableHashCode(); } }
        internal static int EchoHash    { get { return EchoName.GetStableHashCode(); } }
        /// <summary>
        /// Compared against Time.time, so it is a local-session clock and not stored in any ZDO;
        /// TryCast resets it to 0 when the local player object changes.
        /// </summary>
        internal static float NextCast;       // local caster cooldown clock
        /// <summary>
        /// Counters are only incremented here and are not read by the shown code's logic.
        /// </summary>
        internal static int CastCount;
        internal static int Transfers;        // folded blows

        // hooks
        internal static void Initialize(Plugin p, Harmony h)
        {
            // Stored as a percent and divided by 100 at use, so the 1 to 90 range keeps both
            // halves of a split above zero: at 90 the caster still takes 10%.
            SharePercent = Bind(p, "SharePercent", 30f, 1f, 90f,
                "Porcentagem de cada golpe recebido pelo conjurador que vai para o aliado, antes de bloqueio, armadura e resistencias. 30 = um golpe de 100 vira 70 no conjurador e 30 no aliado.");
            Duration = Bind(p, "Duration", 20f, 2f, 300f, "Duracao da ligacao em segundos.");
            Range = Bind(p, "Range", 30f, 5f, 60f, "Alcance da mira no aliado.");
            // A value of 0 is tested explicitly in Tick, which skips the distance check entirely
            // rather than breaking at once.
            BreakRange = Bind(p, "BreakRange", 40f, 0f, 200f, "A ligacao se rompe se o aliado ficar mais longe que isto (metros). 0 = nunca rompe pela distancia.");
            AimRadius = Bind(p, "AimRadius", 1.5f, 0f, 5f, "Tolerancia da mira: aceita um aliado a ate esta distancia (metros) da linha do centro da tela.");
            Cost = Bind(p, "Stamina", 25f, 0f, 100f, "Custo de estamina, cobrado quando a ligacao e feita.");
            Cooldown = Bind(p, "Cooldown", 30f, 0f, 600f, "Recarga em segundos, iniciada na conjuracao.");
            AllowPlayers = p.Config.Bind("SoulLink", "AllowPlayers", true,
                new ConfigDescription("Permite ligar a outros jogadores.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            AllowTamed = p.Config.Bind("SoulLink", "AllowTamed", true,
                new ConfigDescription("Permite ligar a criaturas domadas ou invocadas.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Registration waits for vanilla prefabs because the rune is cloned from an existing
            // prefab; Register unsubscribes itself so it runs once.
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += Register;
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new Command());
            // runs early so the share is taken before other prefixes see the hit.
            h.Patch(AccessTools.Method(typeof(Character), "RPC_Damage"),
                prefix: new HarmonyMethod(typeof(SoulLink), "BeforeDamage") { priority = 800 });
        }

        /// <summary>
        /// Every float setting shares the SoulLink section, is clamped to its [min, max] by
        /// AcceptableValueRange and is marked admin-only for configuration managers.
        /// </summary>
        static ConfigEntry<float> Bind(Plugin p, string key, float value, float min, float max, string help)
        {
            return p.Config.Bind("SoulLink", key, value,
                new ConfigDescription(help, new AcceptableValueRange<float>(min, max),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        // the rune and its status effects
        internal static Sprite Icon;
        /// <summary>
        /// Builds the rune item, paints its icon procedurally, and registers the source, partner
        /// and echo statuses; any failure to register the item throws before Ready is set.
        /// </summary>
        private static void Register()
        {
            Jotunn.Entities.CustomItem item = new Jotunn.Entities.CustomItem(RuneName, "Stone",
                new Jotunn.Configs.ItemConfig { Name = "Runa de Soul Link", Description =
                    "Mire em um aliado (jogador ou criatura domada): suas almas ficam ligadas. " +
                    "Por alguns segundos, parte de todo golpe que voce recebe passa para ele antes de qualquer defesa." });
            // Material type, stack of one and quality one keep the rune a single plain inventory
            // item.
            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            shared.m_maxStackSize = 1;
            shared.m_maxQuality = 1;
            shared.m_weight = 0.2f;
            shared.m_teleportable = true;
            Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            Color[] px = new Color[64 * 64];
            Color deep = new Color(0.05f, 0.08f, 0.09f), teal = new Color(0.38f, 0.85f, 0.74f),
                  pale = new Color(0.80f, 0.95f, 0.90f), ash = new Color(0.55f, 0.70f, 0.66f),
                  core = new Color(0.92f, 1f, 0.97f);
            // Each pixel is coloured by the first matching shape in priority order: outside radius
            // 29.5 transparent, then the two wing cores, the wings, the wavy cord between x 24 and
            // 40, the ring, and the dark fill. For example pixel (32, 5) has r = 27, misses the
            // wings and cord, and so becomes the ring colour.
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float r = Vector2.Distance(new Vector2(x, y), new Vector2(32f, 32f));
                    float wing1 = Vector2.Distance(new Vector2(x, y), new Vector2(20f, 30f));
                    float wing2 = Vector2.Distance(new Vector2(x, y), new Vector2(44f, 30f));
                    // Each wing is a disc of radius 8 plus a triangle below it that narrows as y
                    // approaches 46, so at y = 31 it is up to 6.75 pixels wide on each side.
                    bool inWing1 = wing1 < 8f || (y > 30 && y < 46 && Mathf.Abs(x - 20) < (46 - y) * 0.45f);
                    bool inWing2 = wing2 < 8f || (y > 30 && y < 46 && Mathf.Abs(x - 44) < (46 - y) * 0.45f);
                    bool core1 = wing1 < 4f, core2 = wing2 < 4f;
                    bool cord = Mathf.Abs(y - (30f + Mathf.Sin((x - 20) * 0.39f) * 3f)) < 1.3f && x > 24 && x < 40;
                    bool ring = Mathf.Abs(r - 27f) < 1.6f; // a ring binding both
                    px[y * 64 + x] = r > 29.5f ? Color.clear
                        : (core1 || core2) ? core
                        : (inWing1 || inWing2) ? teal
                        : cord ? pale
                        : ring ? ash : deep;
                }
            }
            // Apply uploads the pixel array to the GPU; without it the sprite would show the
            // texture's prior contents.
            tex.SetPixels(px); tex.Apply();
            Icon = Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
            shared.m_icons = new[] { Icon };
            if (!RuneRegistry.RegisterItem(item))
                throw new InvalidOperationException("Soul Link registration failed");
            SoulLinkStatus status = ScriptableObject.CreateInstance<SoulLinkStatus>();
            status.name = StatusName;
            status.m_name = "Soul Link";
            status.m_tooltip = "Sua alma esta ligada a um aliado: parte de cada golpe que voce recebe vai para ele.";
            status.m_icon = Icon;
            // This ttl is the Duration at registration time; both status classes reread Duration
            // in Setup and ResetTime, so later config changes still take effect.
            status.m_ttl = Duration.Value;
            status.m_startEffects = new EffectList();
            status.m_stopEffects = new EffectList();
            Jotunn.Managers.ItemManager.Instance.AddStatusEffect(
                new Jotunn.Entities.CustomStatusEffect(status, fixReference: false));
            SoulLinkedStatus linked = ScriptableObject.CreateInstance<SoulLinkedStatus>();
            linked.name = LinkedName;
            linked.m_name = "Soul Link";
            linked.m_tooltip = "Sua alma esta ligada a um aliado: voce recebe parte dos golpes que ele sofre.";
            linked.m_icon = Icon;
            linked.m_ttl = Duration.Value;
            linked.m_startEffects = new EffectList();
            linked.m_stopEffects = new EffectList();
            Jotunn.Managers.ItemManager.Instance.AddStatusEffect(
                new Jotunn.Entities.CustomStatusEffect(linked, fixReference: false));
            // the echo marker is never applied; it only travels through the hit.
            SoulLinkEchoMarker echo = ScriptableObject.CreateInstance<SoulLinkEchoMarker>();
            echo.name = EchoName;
            echo.m_name = "Soul Link";
            echo.m_startEffects = new EffectList();
            echo.m_stopEffects = new EffectList();
            Jotunn.Managers.ItemManager.Instance.AddStatusEffect(
                new Jotunn.Entities.CustomStatusEffect(echo, fixReference: false));
            // Flipped only after every registration step succeeded, so TryCast never sees a
            // half-registered rune.
            Ready = true;
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable -= Register;
            Plugin.instance.InfoLog("RENTENIX_SOUL_LINK_REGISTERED jumpFx=" +
                (FatalBonds.JumpFx ? FatalBonds.JumpFx.name : "pending"));
        }

        // bind state. Each character's ZDO holds the token and the expiry; the
        // caster's also holds the partner reference. Matching tokens confirm
        // the pair, so a refused offer is no link.
        internal const string PartnerKey = "AncientRunes.soul.partner";
        internal const string TokenKey = "AncientRunes.soul.token";
        internal const string UntilKey = "AncientRunes.soul.until";
        /// <summary>
        /// The partner reference is stored as a ZDOID, which needs the key-pair hash form rather
        /// than a single int hash.
        /// </summary>
        internal static readonly KeyValuePair<int, int> PartnerHash = ZDO.GetHashZDOID("AncientRunes.soul.partner");
        internal static readonly int TokenHash = "AncientRunes.soul.token".GetStableHashCode();
        internal static readonly int UntilHash = "AncientRunes.soul.until".GetStableHashCode();

        /// <summary>
        /// ZNet time in .NET ticks, 10,000,000 per second; with no ZNet it is 0, so any stored
        /// positive expiry still counts as live.
        /// </summary>
        internal static long Now { get { return ZNet.instance ? ZNet.instance.GetTime().Ticks : 0L; } }

        // a character's live bind: token non-zero and not expired
        internal static int Token(Character c)
        {
            if (!c) return 0;
            ZDO z = NetworkMagic.Data(c);
            if (z == null) return 0;
            int t = z.GetInt(TokenHash, 0);
            if (t == 0 || z.GetLong(UntilHash, 0L) <= Now) return 0;
            return t;
        }
        internal static bool Linked(Character c) { return Token(c) != 0; }
        internal static long Until(Character c)
        {
            ZDO z = NetworkMagic.Data(c);
            return z == null ? 0L : z.GetLong(UntilHash, 0L);
        }
        internal static ZDOID PartnerId(Character c)
        {
            ZDO z = NetworkMagic.Data(c);
            return z == null ? ZDOID.None : z.GetZDOID(PartnerHash);
        }
        // the caster side has the partner reference; the partner carries the token
        internal static bool IsSource(Character c)
        {
            return c is Player && Linked(c) && !PartnerId(c).IsNone();
        }
        /// <summary>
        /// Resolves the stored ZDOID to a live scene instance; returns null when the reference is
        /// empty or the partner is not instantiated locally, which Tick treats as the ally being
        /// lost.
        /// </summary>
        internal static Character Partner(Character source)
        {
            ZDOID id = PartnerId(source);
            if (id.IsNone()) return null;
            GameObject go = ZNetScene.instance ? ZNetScene.instance.FindInstance(id) : null;
            return go ? go.GetComponent<Character>() : null;
        }
        // both halves hold the same token and the partner is alive
        internal static bool Confirmed(Character source, Character partner)
        {
            return partner && !partner.IsDead() && Token(source) != 0 && Token(partner) == Token(source);
        }
        // valid target: an ally or tame, never the caster, alive
        internal static bool CanAlly(Player caster, Character c)
        {
            if (!c || c == caster || c.IsDead()) return false;
            if (c is Player) return AllowPlayers.Value;
            return AllowTamed.Value && c.IsTamed();
        }
        internal static int TestToken;  // deterministic pair, local proof only
        /// <summary>
        /// Random.Range with int bounds excludes the maximum, so real tokens lie in 1 to
        /// int.MaxValue - 1 and are never 0, the value meaning no bind.
        /// </summary>
        internal static int NewToken()
        {
            return TestToken != 0 ? TestToken : UnityEngine.Random.Range(1, int.MaxValue);
        }

        /// <summary>
        /// Adds the partner status with reset-time on; the status reads the token back as its item
        /// level in SetLevel.
        /// </summary>
        internal static void Bind(Character ally, int token)
        {
            // the status level carries the bind's token
            ally.GetSEMan().AddStatusEffect(LinkedHash, true, token, 0f, -1);
        }

        /// <summary>
        /// Casting is limited to the local, living player who is not teleporting or in a cutscene
        /// and with ZNet running.
        /// </summary>
        private static bool Local(Player p)
        {
            return p && p == Player.m_localPlayer && ZNet.instance && !p.IsDead()
                && !p.IsTeleporting() && !p.InCutscene();
        }

        // aim: the first character under the screen-centre ray within Range,
        // else the ally closest to that ray within AimRadius with a clear line.
        // test: may replace the aim for proof only.
        internal static Func<Player, Character> TestAim;
        /// <summary>
        /// Two passes: a precise ray pick, then a tolerant nearest-to-ray pick that only runs when
        /// the ray pick found nothing.
        /// </summary>
        internal static Character FindTarget(Player player)
        {
            if (TestAim != null) return TestAim(player);
            if (!Camera.main) return null;
            Ray ray = Camera.main.ViewportPointToRay(new Vector3(0.5f, 0.5f));
            Vector3 eye = player.GetEyePoint();
            // The cast distance adds the camera-to-eye distance so that, with the camera behind
            // the player, the reach still measures about Range from the eye.
            RaycastHit[] hits = Physics.RaycastAll(ray, Range.Value + Vector3.Distance(ray.origin, eye),
                MagicSystem.CollisionMask, QueryTriggerInteraction.Ignore);
            // Hits are sorted nearest first; the caster's own colliders are skipped, and the first
            // other hit decides: a valid ally within Range of the eye is returned, anything else
            // ends the ray pass.
            foreach (RaycastHit hit in System.Linq.Enumerable.OrderBy(hits, h => h.distance))
            {
                Character c = hit.collider.GetComponentInParent<Character>();
                if (c == player) continue;
                if (c && CanAlly(player, c) && Vector3.Distance(eye, hit.point) <= Range.Value) return c;
                break;  // a solid in the way
            }
            Character best = null;
            // Starting the best distance at AimRadius means only characters within that distance
            // of the ray can be chosen, and each closer one tightens the limit.
            float bestDist = AimRadius.Value;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!CanAlly(player, c)) continue;
                Vector3 pt = c.GetCenterPoint();
                if (Vector3.Distance(eye, pt) > Range.Value) continue;
                // The projection onto the ray direction gives how far along the ray the character
                // lies; zero or negative means beside or behind the camera, so it is skipped.
                float along = Vector3.Dot(pt - ray.origin, ray.direction);
                if (along <= 0f) continue;
                float off = Vector3.Distance(ray.origin + ray.direction * along, pt);
                // The perpendicular offset must beat the current best and the eye-to-centre line
                // must be clear of world geometry. Example: with AimRadius 1.5, an ally 1.0 m off
                // the ray replaces one 1.2 m off.
                if (off > bestDist || Physics.Linecast(eye, pt, MagicSystem.WorldMask, QueryTriggerInteraction.Ignore)) continue;
                best = c; bestDist = off;
            }
            return best;
        }

        /// <summary>
        /// Checks run in order and each failure speaks a reason and returns false: local and ready,
        /// free to act, not already linked, cooldown over, a target found, target unlinked, stamina
        /// enough. Only then is the bind made and cost and cooldown applied.
        /// </summary>
        internal static bool TryCast(Player player)
        {
            if (!Local(player) || !Ready) return false;
            if (player.IsAttached() || player.InAttack() || player.IsStaggering() || player.IsDodgeInvincible()) return false;
            // The cooldown clock is per local player object, so switching characters clears any
            // remaining wait.
            if (lastCaster != player) { lastCaster = player; NextCast = 0f; }
            if (Linked(player))
            {
                MagicSystem.Say(player, IsSource(player)
                    ? "Sua alma ja esta ligada (" + Remaining(player).ToString("0") + "s)."
                    : "Sua alma ja esta ligada a outro jogador.");
                return false;
            }
            if (Time.time < NextCast)
            {
                MagicSystem.Say(player, "Soul Link recarregando: " + (NextCast - Time.time).ToString("0.0") + "s");
                return false;
            }
            Character target = FindTarget(player);
            if (!target) { MagicSystem.Say(player, "Mire em um aliado (jogador ou criatura domada) com caminho livre."); return false; }
            if (Linked(target)) { MagicSystem.Say(player, "Esse aliado ja esta com a alma ligada."); return false; }
            if (!player.HaveStamina(Cost.Value)) { MagicSystem.Say(player, "Estamina insuficiente para Soul Link."); return false; }
            Cast(player, target);
            player.UseStamina(Cost.Value);
            NextCast = Time.time + Cooldown.Value;
            CastCount++;
            MagicSystem.Say(player, "Soul Link: " + SharePercent.Value.ToString("0") + "% dos golpes vao para " + Name(target) + " por " + Duration.Value.ToString("0.#") + "s.");
            return true;
        }
        /// <summary>
        /// Players show their player name; other characters show their localized display name, or
        /// the raw token when no localization exists.
        /// </summary>
        static string Name(Character c)
        {
            Player p = c as Player;
            return p != null ? p.GetPlayerName() : (Localization.instance == null ? c.m_name : Localization.instance.Localize(c.m_name));
        }
        /// <summary>
        /// Converts remaining ticks to seconds and clamps at zero: 150,000,000 ticks left gives 15
        /// s.
        /// </summary>
        internal static float Remaining(Character c)
        {
            return Mathf.Max(0f, (Until(c) - Now) / (float)TimeSpan.TicksPerSecond);
        }

        // the bind proper, owned by the caster: ZDO references, a token, an
        // expiry, the statuses to both halves and the first visuals.
        internal static void Cast(Player caster, Character ally)
        {
            int token = NewToken();
            ZDO zdo = NetworkMagic.Data(caster);
            zdo.Set(PartnerHash, ally.GetZDOID());
            zdo.Set(TokenHash, token, false);
            zdo.Set(UntilHash, Now + (long)(Duration.Value * TimeSpan.TicksPerSecond));
            caster.GetSEMan().AddStatusEffect(StatusHash, true, token, 0f, -1);
            Bind(ally, token);
            // Opens a 3-second window in which Tick tolerates the ally's token not matching yet,
            // giving the partner's owner time to accept.
            confirmBy = Time.time + 3f;
            PlayCast(caster, ally);
            NetworkMagic.SoulCast(caster, ally);
            Plugin.instance.InfoLog("SOUL_LINK_CAST token=" + token + " ally=" + ally.name + " player=" + (ally is Player));
        }

        // ending: the owner clears its reference and expires its own mark; the
        // partner's marker expires on its own clock.
        internal static void End(Player caster, string reason)
        {
            ZDO zdo = NetworkMagic.Data(caster);
            if (zdo != null && NetworkMagic.Owned(caster))
            {
                if (zdo.GetLong(UntilHash, 0L) > Now) zdo.Set(UntilHash, Now);
                zdo.Set(PartnerHash, ZDOID.None);
            }
            caster.GetSEMan().RemoveStatusEffect(StatusHash, true);
            Ended++;
            LastEnd = reason;
            Plugin.instance.InfoLog("SOUL_LINK_END " + reason);
            // The message is shown only to the local caster, and the "refused" reason gets its own
            // wording; "expired" ends stay silent.
            if (caster == Player.m_localPlayer && reason != "expired")
                MagicSystem.Say(caster, reason == "refused" ? "Soul Link recusado: o aliado ja esta ligado." : "Soul Link rompido.");
        }

        // transfer gate: true only when the blow would land - no dodge, not a
        // self-hit, not a player without PvP hit by another player.
        internal static bool WouldLand(Character c, HitData hit)
        {
            if (c.IsDebugFlying() || c.IsDead() || c.IsTeleporting() || c.InCutscene()) return false;
            if (hit.m_dodgeable && c.IsDodgeInvincible()) return false;
            Character attacker = hit.GetAttacker();
            if (hit.HaveAttacker() && attacker == c) return false;
            if (c.IsPlayer() && !c.IsPVPEnabled() && attacker && attacker.IsPlayer() && !hit.m_ignorePVP) return false;
            return true;
        }

        // a clone of the hit addressed to the partner: same damage types and
        // attacker, pointed at the partner, with pushback, stagger, returns and
        // skill gain neutralised, non-dodgeable and non-blockable, PVP-blind, and
        // carrying the echo marker instead of the original status effect.
        internal static HitData TransferHit(HitData hit, float share, Character ally, Vector3 from)
        {
            HitData clone = hit.Clone();
            clone.m_damage.Modify(share);
            clone.m_point = ally.GetCenterPoint();
            Vector3 dir = ally.GetCenterPoint() - from;
            clone.m_dir = dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.up;
            clone.m_pushForce = 0f;
            clone.m_staggerMultiplier = 0f;
            clone.m_dodgeable = false;
            clone.m_blockable = false;
            clone.m_ignorePVP = true;
            clone.m_ranged = true;
            clone.m_healthReturn = 0f;
            clone.m_eitrAdd = 0f;
            clone.m_skillRaiseAmount = 0f;
            // A backstab bonus of 1 and a weak spot of -1 stop the clone from gaining extra damage
            // on the partner.
            clone.m_backstabBonus = 1f;
            clone.m_hitCollider = null;
            clone.m_weakSpot = -1;
            // Replacing the status hash both carries the echo marker and drops any status the
            // original hit would apply.
            clone.m_statusEffectHash = EchoHash;
            return clone;
        }

        // per-frame for the local caster: ally gone or dead, partner refused,
        // or out of range - all end the bind.
        internal static void Tick()
        {
            SoulTracker.Tick();
            Player p = Player.m_localPlayer;
            if (!p || !ZNet.instance) return;
            if (IsSource(p))
            {
                Character ally = Partner(p);
                if (!ally) { End(p, "ally lost"); return; }
                if (ally.IsDead()) { End(p, "ally died"); return; }
                if (Time.time > confirmBy && Token(ally) != Token(p)) { End(p, "refused"); return; }
                if (BreakRange.Value > 0f && Vector3.Distance(p.transform.position, ally.transform.position) > BreakRange.Value)
                { End(p, "too far"); return; }
            }
            else if (p.GetSEMan().HaveStatusEffect(StatusHash) && !Linked(p))
            {
                p.GetSEMan().RemoveStatusEffect(StatusHash, true);
            }
        }
        static float confirmBy;     // token-confirmation window
        static Player lastCaster;   // who the per-player cooldown clock belongs to
        /// <summary>
        /// Resets the tracker and the confirmation window only; the cooldown clock and counters
        /// keep their values.
        /// </summary>
        internal static void Clear() { SoulTracker.Clear(); confirmBy = 0f; }

        // ---- graphics ---------------------------------------------------------
        // Three tracks: the cast on both halves, an arc while bound, and a
        // burst per folded blow. None of it runs unless NetworkMagic.Graphics.
        internal static string LastEnd = "";
        internal static int CastVisuals, BindVisuals, TransferVisuals, Ended;
        internal static float TransferredTotal;
        internal const string CastStage = "SoulLinkCast", BindStage = "SoulLinkBind", MarkStage = "SoulLinkMark", TransferStage = "SoulLinkTransfer";

        /// <summary>
        /// Plays the cast burst on the caster, the arc between the pair, and the bind burst on the
        /// ally; the arc and bind counters both rise once per call.
        /// </summary>
        internal static void PlayCast(Character caster, Character ally)
        {
            if (!NetworkMagic.Graphics || !caster || !ally) return;
            CastVisuals++; BindVisuals++;
            SoulBurst.Play(CastStage, caster.GetCenterPoint(), caster.transform);   // into the caster
            SoulArc.Bind(caster, ally);                                              // out to the ally
            SoulBurst.Play(BindStage, ally.GetCenterPoint(), ally.transform);       // and into the ally
        }
        /// <summary>
        /// Remote casts are ignored when the pair is more than Range + 5 m apart.
        /// </summary>
        internal static void PlayCastRemote(Player caster, Character ally)
        {
            if (!NetworkMagic.Graphics || !caster || !ally) return;
            if (Vector3.Distance(caster.transform.position, ally.transform.position) > Range.Value + 5f) return;
            PlayCast(caster, ally);
        }
        internal static void PlayTransfer(Character caster, Character ally)
        {
            if (!NetworkMagic.Graphics || !caster || !ally) return;
            TransferVisuals++;
            SoulArc.Transfer(caster, ally);
            SoulBurst.Play(TransferStage, ally.GetCenterPoint(), ally.transform);
        }
        /// <summary>
        /// Plays only when the caster's stored partner reference is this ally, so a transfer for a
        /// stale or different pair shows nothing.
        /// </summary>
        internal static void PlayTransferRemote(Player caster, Character ally)
        {
            if (!NetworkMagic.Graphics || !caster || !ally || PartnerId(caster) != ally.GetZDOID()) return;
            PlayTransfer(caster, ally);
        }

        // give the rune
        internal static ItemDrop.ItemData Give(Player player)
        {
            GameObject prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(RuneName);
            ItemDrop.ItemData data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            data.m_dropPrefab = prefab;
            if (!player.GetInventory().AddItem(data)) { MagicSystem.Say(player, "Inventario cheio."); return null; }
            return data;
        }

        // console: rentenix_soul - give the rune
        sealed class Command : Jotunn.Entities.ConsoleCommand
        {
            public override string Name { get { return "rentenix_soul"; } }
            public override string Help { get { return "Entrega a runa Soul Link."; } }
            public override void Run(string[] args)
            {
                if (Player.m_localPlayer && ZNet.instance && SoulLink.Give(Player.m_localPlayer) != null)
                    MagicSystem.Say(Player.m_localPlayer, "Runa de Soul Link recebida. Arraste para a hotbar.");
            }
        }

        // the damage prefix: splits a landing blow between caster and partner.
        private static void BeforeDamage(Character __instance, HitData hit)
        {
            if (hit == null || !(__instance is Player) || hit.m_statusEffectHash == EchoHash) return;
            // Restricting the split to the owner makes it happen once per blow, not once on every
            // client receiving the RPC.
            if (!NetworkMagic.Owned(__instance)) return;
            if (!IsSource(__instance)) return;
            Character partner = Partner(__instance);
            if (!Confirmed(__instance, partner)) return;
            if (!WouldLand(__instance, hit)) return;
            float amount = hit.GetTotalDamage();
            if (amount <= 0.05f) return;
            float share = SharePercent.Value / 100f;
            // The clone is taken before the original is reduced, so the share comes from the full
            // hit: at 30%, a 100 hit sends 30 to the partner and leaves 70; reversing the order
            // would send only 21.
            HitData clone = TransferHit(hit, share, partner, __instance.GetCenterPoint());
            hit.m_damage.Modify(1f - share);
            partner.Damage(clone);
            Transfers++;
            // The total uses the damage measured before the split, so the example above adds 30.
            TransferredTotal += amount * share;
            PlayTransfer(__instance, partner);
            if (__instance == Player.m_localPlayer)
                NetworkMagic.SoulTransfer((Player)__instance, partner);
        }
    }

    // on the source: remembers the token it was given and, when it stops on
    // the owner, expires the caster's bind and clears the partner reference
    // if that bind is still its own.
    public sealed class SoulLinkStatus : StatusEffect
    {
        /// <summary>
        /// The token this status was given through its level; Stop only touches the ZDO when it
        /// still holds this same token.
        /// </summary>
        int token;

        public override void Setup(Character character)
        {
            m_ttl = SoulLink.Duration.Value;
            base.Setup(character);
        }
        public override void ResetTime() { m_ttl = SoulLink.Duration.Value; base.ResetTime(); }
        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            // A zero level is ignored, so a later SetLevel with level 0 cannot erase the
            // remembered token.
            if (itemLevel != 0) token = itemLevel;
        }
        public override void Stop()
        {
            base.Stop();
            Character c = m_character;
            if (!c || !NetworkMagic.Owned(c)) return;
            ZDO z = NetworkMagic.Data(c);
            // Checking token and live expiry keeps a stopping old status from cutting short a
            // newer bind written over it.
            if (z != null && z.GetInt(SoulLink.TokenHash, 0) == token && z.GetLong(SoulLink.UntilHash, 0L) > SoulLink.Now)
            {
                z.Set(SoulLink.UntilHash, SoulLink.Now);
                z.Set(SoulLink.PartnerHash, ZDOID.None);
            }
        }
    }

    // on the partner: the bind visible and expiring on its own clock; it
    // ends early once no caster holds a matching token and reference.
    public sealed class SoulLinkedStatus : StatusEffect
    {
        /// <summary>
        /// seen is the last time a matching caster was found; nextCheck throttles the caster scan
        /// to every 0.5 s.
        /// </summary>
        int token;
        float seen;
        float nextCheck;

        /// <summary>
        /// Refuses the status on characters that are not allowed allies or already carry a live
        /// bind, on top of the base checks.
        /// </summary>
        public override bool CanAdd(Character character) { return SoulLink.CanAlly(null, character) && !SoulLink.Linked(character) && base.CanAdd(character); }
        public override void Setup(Character character)
        {
            m_ttl = SoulLink.Duration.Value;
            base.Setup(character);
        }
        public override void ResetTime() { m_ttl = SoulLink.Duration.Value; base.ResetTime(); }
        // the partner's half of the bind: the level carries the token, which is
        // written to the partner's ZDO together with the expiry.
        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            Character c = m_character;
            // Only the owner writes, and level 0 carries no token. A different live token means
            // the character is already bound, so the offer is logged and not written; the caster
            // then ends with "refused" once its window passes.
            if (!c || !NetworkMagic.Owned(c) || !ZNet.instance || itemLevel == 0) return;
            int existing = SoulLink.Token(c);
            if (existing != 0 && existing != itemLevel)
            {
                Plugin.instance.InfoLog("SOUL_LINK_REFUSED target=" + c.name + " token=" + itemLevel);
                return;       // one bind per soul; the offer dies with its status
            }
            token = itemLevel;
            seen = Time.time;
            ZDO z = NetworkMagic.Data(c);
            z.Set(SoulLink.TokenHash, token, false);
            // The expiry is the status's remaining time in ticks: with ttl 20 and 0 elapsed it is
            // Now plus 200,000,000.
            z.Set(SoulLink.UntilHash, SoulLink.Now + (long)((m_ttl - m_time) * TimeSpan.TicksPerSecond));
            Plugin.instance.InfoLog("SOUL_LINK_BOUND target=" + c.name + " token=" + token + " seconds=" + m_ttl);
        }
        // once the caster's reference is gone and that lasted a moment, the
        // bind ends here.
        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            Character c = m_character;
            if (!c || !NetworkMagic.Owned(c) || Time.time < nextCheck) return;
            nextCheck = Time.time + 0.5f;
            // Setting m_time to m_ttl makes the status expire; that happens here when no token was
            // accepted or the ZDO now holds a different one.
            if (token == 0 || SoulLink.Token(c) != token) { m_time = m_ttl; return; }   // overwritten / gone
            ZDOID selfId = c.GetZDOID();
            // A caster counts only if its live token equals this one and its partner reference
            // points at this character; after End clears the caster, the partner is released about
            // 3 to 3.5 s later.
            foreach (Player p in Player.GetAllPlayers())
                if (p && SoulLink.Token(p) == token && SoulLink.PartnerId(p) == selfId) { seen = Time.time; return; }
            if (Time.time - seen > 3f)
            {
                m_time = m_ttl;
                Plugin.instance.InfoLog("SOUL_LINK_RELEASED target=" + c.name + " token=" + token);
            }
        }
        public override void Stop()
        {
            base.Stop();
            Character c = m_character;
            if (!c || !NetworkMagic.Owned(c)) return;
            ZDO z = NetworkMagic.Data(c);
            // Pulls the partner's expiry back to Now only while the ZDO still holds this status's
            // live token, leaving any other bind intact.
            if (z != null && token != 0 && z.GetInt(SoulLink.TokenHash, 0) == token && z.GetLong(SoulLink.UntilHash, 0L) > SoulLink.Now)
                z.Set(SoulLink.UntilHash, SoulLink.Now);
        }
    }

    // the echo never sits on a character; this exists only as the hit's
    // marker and answers as a valid status prefab.
    public sealed class SoulLinkEchoMarker : StatusEffect
    {
        /// <summary>
        /// Always refusing keeps the marker from ever being applied when the echo hit lands, while
        /// its registration still gives the hash a valid status.
        /// </summary>
        public override bool CanAdd(Character character) { return false; }
    }
}
