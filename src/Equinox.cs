/*
 * Adds a rune item that, once the server accepts a request, moves the shared world clock forward
 * by a configured number of visible hours, spread over a few seconds. A cast runs TryCast on the
 * caster's client, which sends a request to the server; OnRequest checks it and broadcasts start
 * and target times, and every peer's OnStart then calls Begin. Tick must then be called
 * repeatedly: it drives SetNetTime along an eased curve until the target is reached. Times are
 * converted between the world's raw day fraction and the visible clock fraction by Rescale and
 * Unscale. Counters and static state are shared with the self-test.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RenteNix.Test;

internal static class Equinox
{
    internal const string RuneName = "RenteNix_EquinoxRune";

    private delegate long ServerPeerFn(ZRoutedRpc instance);

    /// <summary>
    /// Calls ZRoutedRpc's GetServerPeerID through a delegate built once with AccessTools.
    /// </summary>
    private static readonly ServerPeerFn serverPeer =
        AccessTools.MethodDelegate<ServerPeerFn>(AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID"));

    internal const string CastStage = "EquinoxCast";
    internal const string TurningStage = "EquinoxTurning";
    internal const string EndStage = "EquinoxEnd";
    internal const string RequestRpc = "AncientRunes_EquinoxRequest";
    internal const string StartRpc = "AncientRunes_EquinoxStart";
    internal const string DeniedRpc = "AncientRunes_EquinoxDenied";

    internal static ConfigEntry<float> Hours;
    internal static ConfigEntry<float> TransitionSeconds;
    internal static ConfigEntry<float> Cost;
    internal static ConfigEntry<float> Cooldown;

    /// <summary>
    /// Gives 0 when no routed RPC instance exists yet.
    /// </summary>
    internal static long ServerPeer => ZRoutedRpc.instance == null ? 0L : serverPeer(ZRoutedRpc.instance);

    internal static bool Ready;
    private static float pending;
    internal static float NextCast;
    private static Player lastCaster;
    /// <summary>
    /// Counters only ever go up; the self-test reads them before and after an action to see what
    /// happened.
    /// </summary>
    internal static int CastCount, Requests, Starts, Denials, Ended, CastVisuals, EndVisuals;
    internal static string LastDenial = "";
    /// <summary>
    /// The ZRoutedRpc instance the handlers were registered on; comparing against it lets Ensure
    /// register again when a new session creates a new instance.
    /// </summary>
    private static ZRoutedRpc registeredOn;

    internal static Sprite Icon;

    /// <summary>
    /// Binds the four admin-only settings and defers item creation until vanilla prefabs exist,
    /// because the rune is cloned from the Stone prefab.
    /// </summary>
    internal static void Initialize(Plugin p, Harmony h)
    {
        Hours = Bind(p, "Hours", 12f, 1f, 23f,
            "Quantas horas do relogio do mundo a Equinox avanca. 12 = inverte o horario (15h vira 3h). O tempo so anda para frente, como ao dormir.");
        TransitionSeconds = Bind(p, "TransitionSeconds", 12f, 3f, 60f,
            "Duracao em segundos da virada visivel do ceu (o sono nativo usa 12).");
        Cost = Bind(p, "Stamina", 40f, 0f, 100f, "Custo de estamina, cobrado quando o servidor aceita a Equinox.");
        Cooldown = Bind(p, "Cooldown", 300f, 0f, 3600f, "Recarga em segundos, iniciada quando o servidor aceita a Equinox.");
        PrefabManager.OnVanillaPrefabsAvailable += Register;
        CommandManager.Instance.AddConsoleCommand(new Command());
    }

    private static ConfigEntry<float> Bind(Plugin p, string key, float value, float min, float max, string help)
    {
        // All four settings share the Equinox section and are clamped to their min–max range by
        // AcceptableValueRange.
        return p.Config.Bind("Equinox", key, value, new ConfigDescription(help,
            new AcceptableValueRange<float>(min, max), new ConfigurationManagerAttributes { IsAdminOnly = true }));
    }

    /// <summary>
    /// Runs once: after a successful registration it unsubscribes itself and sets Ready, which
    /// TryCast requires. A failed registration throws, leaving Ready false.
    /// </summary>
    private static void Register()
    {
        CustomItem item = new CustomItem(RuneName, "Stone", new ItemConfig
        {
            Name = "Runa de Equinox",
            Description = "Inverte o horario do dia: o tempo do mundo corre ate o lado oposto do relogio " +
                "(15h vira 3h) e o sol, a lua e o ceu giram diante dos seus olhos. Afeta o mundo inteiro, como dormir.",
        });
        ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
        shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
        shared.m_maxStackSize = 1;
        shared.m_maxQuality = 1;
        shared.m_weight = 0.2f;
        shared.m_teleportable = true;

        // Icon: a sun with rays on the left half, a crescent moon on the right, a seam and a rim.
        Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        Color[] pixels = new Color[64 * 64];
        for (int y = 0; y < 64; y++)
        {
            for (int x = 0; x < 64; x++)
            {
                // r is the distance from the icon centre; every shape below is a ring or disc
                // tested against it.
                float r = Vector2.Distance(new Vector2(x, y), new Vector2(32f, 32f));
                bool dayHalf = x < 32;
                bool sun = dayHalf && r < 13f;
                float angle = Mathf.Atan2(y - 32, x - 32);
                // Rays are spokes where sin(4·angle) is near zero, i.e. every 45 degrees, inside
                // the 15–22 ring and only on the left half.
                bool ray = dayHalf && r >= 15f && r < 22f && Mathf.Abs(Mathf.Sin(angle * 4f)) < 0.22f;
                // The crescent is the right half of the r<13 disc minus a second disc of radius 9
                // centred at (38,36).
                bool moon = !dayHalf && r < 13f && Vector2.Distance(new Vector2(x, y), new Vector2(38f, 36f)) > 9f;
                bool seam = Mathf.Abs(x - 31.5f) < 0.8f && r < 24f;
                bool rim = Mathf.Abs(r - 27f) < 1.6f;
                // Order of the conditional sets priority: anything beyond 29.5 is transparent
                // first, then sun, ray, moon, seam and rim, then the two half backgrounds.
                pixels[y * 64 + x] = r > 29.5f ? Color.clear
                    : sun ? new Color(1f, 0.78f, 0.32f)
                    : ray ? new Color(0.95f, 0.62f, 0.22f)
                    : moon ? new Color(0.78f, 0.84f, 0.98f)
                    : seam ? new Color(0.6f, 0.6f, 0.66f)
                    : rim ? new Color(0.62f, 0.58f, 0.5f)
                    : dayHalf ? new Color(0.16f, 0.1f, 0.06f)
                    : new Color(0.04f, 0.05f, 0.1f);
            }
        }
        texture.SetPixels(pixels);
        // Apply uploads the pixels to the GPU; without it the sprite would show the blank texture.
        texture.Apply();
        Icon = Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
        shared.m_icons = new[] { Icon };

        if (!RuneRegistry.RegisterItem(item)) throw new InvalidOperationException("Equinox registration failed");
        Ready = true;
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
        Plugin.instance.InfoLog("RENTENIX_EQUINOX_REGISTERED");
    }

    // ---- time mapping ------------------------------------------------------

    internal static float Rescale(float raw)
    {
        // Middle branch: raw 0.15–0.85 stretches to visible 0.25–0.75, e.g. raw 0.5 gives 0.5. The
        // night pieces on either side map 0.15 of raw day onto 0.25 of visible day, so visible
        // night hours pass in less world time.
        if (raw is >= 0.15f and <= 0.85f) return 0.25f + (raw - 0.15f) / 0.7f * 0.5f;
        // Only raw below 0.15 reaches here, since the middle range already returned.
        if (raw < 0.5f) return raw / 0.15f * 0.25f;
        return 0.75f + (raw - 0.85f) / 0.15f * 0.25f;
    }

    internal static float Unscale(float s)
    {
        // Inverse of Rescale, piece by piece: visible 0.625 (15h) gives raw 0.675 and visible
        // 0.125 (3h) gives raw 0.075.
        if (s is >= 0.25f and <= 0.75f) return 0.15f + (s - 0.25f) / 0.5f * 0.7f;
        if (s < 0.5f) return s / 0.25f * 0.15f;
        return 0.85f + (s - 0.75f) / 0.25f * 0.15f;
    }

    /// <summary>
    /// Falls back to 1800 seconds when no EnvMan exists.
    /// </summary>
    internal static long DayLength => !EnvMan.instance ? 1800 : EnvMan.instance.m_dayLengthSec;

    internal static float VisibleFraction(double net, long len) =>
        Rescale(Mathf.Clamp01((float)(net % len / len)));

    /// <summary>
    /// Adds a visible-fraction step to the visible fraction at from and returns world seconds.
    /// Whole days carried by the sum move to later days: fromFraction 0.625 plus 0.5 gives total
    /// 1.125, so the result is the next day at Unscale(0.125)·len, i.e. 0.075 of a day.
    /// </summary>
    internal static double NetAt(double from, float fromFraction, float add, long len)
    {
        double day = Math.Floor(from / len);
        double total = fromFraction + add;
        double whole = Math.Floor(total);
        float frac = (float)(total - whole);
        return (day + whole) * len + Unscale(frac) * len;   // never earlier, possibly days later
    }

    internal static string Clock(float visible)
    {
        // Rounds to minutes and wraps 1440 to 0, so a fraction just under 1 prints 0h00. Repeat
        // also wraps sums above 1, such as 0.625+0.5 giving 3h00.
        int minutes = Mathf.RoundToInt(Mathf.Repeat(visible, 1f) * 24f * 60f) % (24 * 60);
        return $"{minutes / 60}h{(minutes % 60):00}";
    }

    internal static int Day(double net, long len) => (int)(net / len);

    // ---- caster ------------------------------------------------------------

    private static bool Local(Player p)
    {
        // The caster must be the live local player inside a running network session.
        return p && p == Player.m_localPlayer && ZNet.instance && !p.IsDead() && !p.IsTeleporting()
            && !p.InCutscene();
    }

    /// <summary>
    /// Runs the client-side checks in order and sends the request only if all pass. Returning true
    /// means a request was sent, not that the turn was accepted.
    /// </summary>
    internal static bool TryCast(Player player)
    {
        if (!Local(player) || !Ready) return false;
        if (player.IsAttached() || player.InAttack() || player.IsStaggering()) return false;
        // The cooldown belongs to a player object, so switching characters resets it.
        if (lastCaster != player) { lastCaster = player; NextCast = 0f; }
        if (Active) { MagicSystem.Say(player, "O ceu ja esta girando."); return false; }
        // pending holds when an unanswered request's wait runs out; while it is in the future, new
        // casts are refused.
        if (Time.time < pending) { MagicSystem.Say(player, "Aguardando o servidor..."); return false; }
        if (Time.time < NextCast)
        {
            MagicSystem.Say(player, $"Equinox recarregando: {NextCast - Time.time:0}s");
            return false;
        }
        if (!EnvMan.instance || ZRoutedRpc.instance == null)
        {
            MagicSystem.Say(player, "Entre em um mundo para usar a runa.");
            return false;
        }
        // Stamina is only checked here; Begin takes it after the server accepts.
        if (!player.HaveStamina(Cost.Value)) { MagicSystem.Say(player, "Estamina insuficiente para a Equinox."); return false; }
        // Handlers must be registered before the request leaves, or the start or denial reply
        // would have no receiver.
        Ensure();
        Request(player);
        return true;
    }

    internal static void Request(Player player)
    {
        // The server is the only judge: the client asks, nothing more. Stamina
        // and cooldown are NOT charged here; the server charges them only when
        // it accepts, so a refusal or a dead air never costs the caster.
        pending = Time.time + 4f;
        // Payload is a version number (1) and the caster's ZDOID, read back in that order by
        // OnRequest.
        Requests++;
        ZPackage pkg = new ZPackage();
        pkg.Write(1);
        pkg.Write(player.GetZDOID());
        ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeer, RequestRpc, pkg);
        Plugin.instance.InfoLog("EQUINOX_REQUEST");
    }

    // ---- network (server authority) ----------------------------------------

    private static void Ensure()
    {
        // Registers the three handlers once per ZRoutedRpc instance; a second call on the same
        // instance returns at once.
        if (ZRoutedRpc.instance == null || registeredOn == ZRoutedRpc.instance) return;
        registeredOn = ZRoutedRpc.instance;
        registeredOn.Register<ZPackage>(RequestRpc, OnRequest);
        registeredOn.Register<ZPackage>(StartRpc, OnStart);
        registeredOn.Register<string>(DeniedRpc, OnDenied);
        Plugin.instance.InfoLog("EQUINOX_NETWORK_READY");
    }

    /// <summary>
    /// Runs only on the server. A malformed packet or an unknown version is dropped silently, and a
    /// sender who doesn't own the caster's ZDO is only logged and gets no denial reply.
    /// </summary>
    internal static void OnRequest(long sender, ZPackage pkg)
    {
        if (!ZNet.instance || !ZNet.instance.IsServer()) return;
        int version; ZDOID caster;
        try { version = pkg.ReadInt(); caster = pkg.ReadZDOID(); } catch { return; }
        if (version != 1) return;

        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(caster) : null;
        if (zdo == null || zdo.GetOwner() != sender)
        {
            Plugin.instance.InfoLog("EQUINOX_REJECTED_SENDER");
            return;
        }
        // Refusal reasons are checked in order: a running turn, no EnvMan, then a sleep time-skip.
        // OnDenied maps busy and sleeping to their own messages.
        string reason = Active ? "busy"
            : !EnvMan.instance ? "no sky"
            : EnvMan.instance.IsTimeSkipping() ? "sleeping" : null;
        if (reason != null) { Deny(sender, reason); return; }

        long len = DayLength;
        double from = ZNet.instance.GetTimeSeconds();
        float fraction = VisibleFraction(from, len);
        // Hours is turned into a visible-fraction step: 12 gives 0.5. From 15h00 this reaches 3h00
        // of the next day, 0.4 day of world time, 720 s with the 1800 s default.
        float selected = Hours.Value / 24f;
        double to = NetAt(from, fraction, selected, len);
        ZPackage begin = new ZPackage();
        // Field order must match the reads in OnStart: version, caster, from, to, fraction,
        // selected, seconds.
        begin.Write(1);
        begin.Write(caster);
        begin.Write(from);                             // authority's world time, never a peer clock
        begin.Write(to);
        begin.Write(fraction);
        begin.Write(selected);
        begin.Write(TransitionSeconds.Value);
        Plugin.instance.InfoLog($"EQUINOX_ACCEPTED from={Clock(fraction)} to={Clock(fraction + selected)} "
            + $"day {Day(from, len)}->{Day(to, len)} seconds={to - from:0}");
        // Every peer, the caster included, starts the turn only from this broadcast, so all use
        // the same from and to values.
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, StartRpc, begin);
    }

    private static void Deny(long sender, string reason)
    {
        Plugin.instance.InfoLog($"EQUINOX_DENIED {reason}");
        // The denial goes back only to the requesting peer.
        if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(sender, DeniedRpc, reason);
    }

    internal static void OnStart(long sender, ZPackage pkg)
    {
        if (!ZNet.instance) return;
        // Start messages from any peer other than the server are ignored.
        if (ZRoutedRpc.instance != null && sender != ServerPeer) return;
        int version; ZDOID caster; double from, to; float fraction, selected, seconds;
        try
        {
            version = pkg.ReadInt(); caster = pkg.ReadZDOID();
            from = pkg.ReadDouble(); to = pkg.ReadDouble();
            fraction = pkg.ReadSingle(); selected = pkg.ReadSingle(); seconds = pkg.ReadSingle();
        }
        catch { return; }
        // Negated comparisons also reject NaN. The span must be positive and at most Cap days
        // (5400 s at the default day length), and seconds must be in (0, 600].
        if (version != 1 || !(to > from) || to - from > Cap * DayLength
            || float.IsNaN(fraction) || float.IsNaN(selected) || !(seconds > 0f) || seconds > MaxSeconds) return;
        Begin(caster, from, to, fraction, selected, seconds);
    }

    private const long Cap = 3;            // 3 days at most, whatever the config says
    private const float MaxSeconds = 600f;

    // ---- the turn ----------------------------------------------------------

    internal static bool Active;
    internal static ZDOID Caster = ZDOID.None;
    internal static double FromNet, ToNet;
    internal static float FromFraction, Shift, Duration;
    internal static float StartedAt;

    /// <summary>
    /// Reports 1 when no turn is running or Duration is not positive, so callers treat that as
    /// finished.
    /// </summary>
    internal static float Progress => !Active || !(Duration > 0f) ? 1f : Mathf.Clamp01((Time.time - StartedAt) / Duration);

    internal static void Begin(ZDOID caster, double from, double to, float fraction, float shift, float seconds)
    {
        // Ends a running turn without the end effect before the new one overwrites its fields.
        if (Active) Finish(false);   // a replacing turn counts as ended

        Caster = caster;
        FromNet = from; ToNet = to;
        FromFraction = fraction; Shift = shift; Duration = seconds;
        StartedAt = Time.time;
        Active = true;
        Starts++;
        Player local = Player.m_localPlayer;
        // Only the caster's own client clears pending and takes stamina and cooldown, using its
        // own Cost and Cooldown values. Other players just see a message.
        if (local && local.GetZDOID() == caster)
        {
            pending = 0f;
            local.UseStamina(Cost.Value);
            NextCast = Time.time + Cooldown.Value;
            CastCount++;
            MagicSystem.Say(local, $"Equinox: {Clock(fraction)} -> {Clock(fraction + shift)}");
        }
        else
        {
            if (local) local.Message(MessageHud.MessageType.TopLeft,
                $"{CasterName()} invocou a Equinox: {Clock(fraction)} -> {Clock(fraction + shift)}");
        }
        PlayStart();
        Plugin.instance.InfoLog($"EQUINOX_START {Clock(fraction)}->{Clock(fraction + shift)} seconds={seconds}");
    }

    private static void OnDenied(long sender, string reason)
    {
        if (ZRoutedRpc.instance != null && sender != ServerPeer) return;
        // Clearing pending stops Tick from also reporting that the server did not answer.
        pending = 0f;
        Denials++;
        LastDenial = reason ?? "";
        Player local = Player.m_localPlayer;
        if (local) MagicSystem.Say(local, reason == "busy" ? "O ceu ja esta girando."
            : reason == "sleeping" ? "O mundo esta dormindo: espere o amanhecer."
            : "A Equinox nao pode ser usada agora.");
    }

    /// <summary>
    /// Null when there is no scene, no caster, or the caster isn't loaded on this client.
    /// </summary>
    private static Character CasterCharacter() =>
        ZNetScene.instance && !Caster.IsNone() && ZNetScene.instance.FindInstance(Caster) is { } g && g
            ? g.GetComponent<Character>() : null;

    private static string CasterName() => CasterCharacter() is Player p ? p.GetPlayerName() : "Alguem";

    internal static double Target(float progress)
    {
        // Smoothstep, 3p²−2p³, so the clock starts and stops gently. p=0.5 gives 0.5, which from
        // 15h00 with shift 0.5 targets visible 0.875 (21h00).
        float eased = progress * progress * (3f - 2f * progress);
        // The step is taken in visible fractions and converted by NetAt, so the visible clock
        // moves at the same pace by day and night. Min keeps float error from overshooting ToNet.
        return progress >= 1f ? ToNet : Math.Min(ToNet, NetAt(FromNet, FromFraction, Shift * eased, DayLength));
    }

    internal static void Advance(double target)
    {
        double now = ZNet.instance.GetTimeSeconds();
        // A target at or before the current world time is ignored, so the clock never runs
        // backward.
        if (target > now) ZNet.instance.SetNetTime(target);   // forward only, monotonic
    }

    /// <summary>
    /// When the network is gone, it drops the turn and the handler registration so the next session
    /// starts clean. Calling Ensure on every tick registers the handlers on peers that never cast,
    /// so they can receive the start broadcast.
    /// </summary>
    internal static void Tick()
    {
        if (!ZNet.instance)
        {
            if (Active || registeredOn != null) Clear();
            registeredOn = null;
            return;
        }
        Ensure();
        // Four seconds after a request with no reply, it tells the player. Nothing was charged,
        // since charging happens only in Begin.
        if (pending > 0f && Time.time > pending)   // no answer (no server mod): nothing was charged, say so
        {
            pending = 0f;
            Player local = Player.m_localPlayer;
            if (local) MagicSystem.Say(local, "O servidor nao respondeu: a Equinox precisa do mod no servidor.");
            Plugin.instance.InfoLog("EQUINOX_NO_ANSWER");
        }
        if (!Active) return;

        float progress = Progress;
        // Sets the world clock on the tick when progress reaches 1 too, so the turn always ends
        // exactly at ToNet.
        Advance(Target(progress));
        if (progress >= 1f) Finish(true);
    }

    /// <summary>
    /// reached is false only when a new turn replaces this one; the end effect plays only when the
    /// target was reached.
    /// </summary>
    private static void Finish(bool reached)
    {
        Active = false;
        Ended++;
        if (turning) UnityEngine.Object.Destroy(turning);
        turning = null;
        if (reached) PlayEnd();
        Plugin.instance.InfoLog(
            $"EQUINOX_END {(reached ? "reached" : "replaced")} time={ZNet.instance.GetTimeSeconds():0.0}");
    }

    /// <summary>
    /// Quietly resets the turn and pending state, without counters, the end effect or logging.
    /// </summary>
    internal static void Clear()
    {
        Active = false;
        pending = 0f;
        Caster = ZDOID.None;
        if (turning) UnityEngine.Object.Destroy(turning);
        turning = null;
    }

    // ---- visuals: a puff at each end, turning rays in between --------------

    private static GameObject turning;

    private static void PlayStart()
    {
        // Nothing plays when graphics are off or the caster isn't loaded on this client.
        if (!NetworkMagic.Graphics) return;
        Character target = CasterCharacter();
        if (!target) return;
        CastVisuals++;
        RuneStageBurst.Play(CastStage, target.GetCenterPoint());
        turning = new GameObject("AncientRunes_EquinoxTurningHolder");
        // Parenting to the caster keeps the turning effect on them; Finish or Clear destroys the
        // holder.
        turning.transform.SetParent(target.transform, false);
        turning.transform.position = target.GetCenterPoint();
        RuneStageVisual.Attach(turning.transform, TurningStage);
    }

    private static void PlayEnd()
    {
        if (!NetworkMagic.Graphics) return;
        Character target = CasterCharacter();
        if (!target) return;
        EndVisuals++;
        RuneStageBurst.Play(EndStage, target.GetCenterPoint());
    }

    // ---- item --------------------------------------------------------------

    internal static ItemDrop.ItemData Give(Player player)
    {
        GameObject prefab = PrefabManager.Instance.GetPrefab(RuneName);
        // Works on a Clone of the prefab's item data rather than the prefab's own, and points it
        // back at the prefab as its drop prefab.
        ItemDrop.ItemData data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        data.m_dropPrefab = prefab;
        if (!player.GetInventory().AddItem(data))
        {
            MagicSystem.Say(player, "Inventario cheio.");
            return null;
        }
        return data;
    }

    private sealed class Command : ConsoleCommand
    {
        public override string Name => "rentenix_equinox";
        public override string Help => "Entrega a runa Equinox.";

        public override void Run(string[] args)
        {
            // Only works for a local player inside a running world.
            if (Player.m_localPlayer && ZNet.instance && Give(Player.m_localPlayer) != null)
                MagicSystem.Say(Player.m_localPlayer, "Runa de Equinox recebida. Arraste para a hotbar.");
        }
    }
}
