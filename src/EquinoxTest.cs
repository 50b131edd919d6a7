/*
 * In-game self-test coroutine for the Equinox rune, meant for a host that also acts as the server
 * so its own requests are accepted. Check throws on the first failure and logs each pass. Run
 * first checks registration, hotbar, rune bag and effect stages, then compares the time mapping
 * with EnvMan's own method. It then drives two real casts through TryCast while Watch checks that
 * the world clock never goes back. Last, it checks a refusal during a sleep skip, and a finally
 * block clears any running turn and the cooldown.
 */
using System.Collections;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RenteNix.Test;

internal static class EquinoxTest
{
    private static void Check(bool ok, string what)
    {
        if (!ok) throw new System.Exception($"EQUINOX_FAIL {what}");
        Plugin.instance.InfoLog($"EQUINOX_PASS {what}");
    }

    private static bool Near(double a, double b, double tol) => System.Math.Abs(a - b) <= tol;
    private static double Net => ZNet.instance.GetTimeSeconds();

    /// <summary>
    /// Sets the world clock to a visible time on a given day. It fails rather than move time
    /// backward, because Advance and the Watch check both expect the clock only to move forward.
    /// </summary>
    private static void SetClock(int day, float visible)
    {
        long len = Equinox.DayLength;
        double net = day * (double)len + Equinox.Unscale(visible) * len;
        Check(net >= Net, "fixture clock moves forward only");
        ZNet.instance.SetNetTime(net);
    }

    /// <summary>
    /// Polls every frame until the turn ends or Duration plus 5 s has passed. mid[0] starts at −1
    /// and takes the visible fraction from the first frame where progress reaches 0.5.
    /// </summary>
    private static IEnumerator Watch(float[] mid)
    {
        double last = Net;
        bool back = false;
        float deadline = Time.time + Equinox.Duration + 5f;
        mid[0] = -1f;
        while (Equinox.Active && Time.time < deadline)
        {
            if (Net < last - 1e-6) back = true;
            last = Net;
            if (mid[0] < 0f && Equinox.Progress >= 0.5f) mid[0] = Equinox.VisibleFraction(Net, Equinox.DayLength);
            yield return null;
        }
        Check(!back, "world clock only moved forward during the turn");
    }

    internal static IEnumerator Run(Player p)
    {
        float deadline = Time.time + 10f;
        // Waits up to 10 s for the player to be free, since TryCast refuses while attacking,
        // attached, in a cutscene or teleporting.
        while ((p.InAttack() || p.IsAttached() || p.InCutscene() || p.IsTeleporting()) && Time.time < deadline)
            yield return null;

        Check(Equinox.Ready, "registered");
        GameObject prefab = PrefabManager.Instance.GetPrefab(Equinox.RuneName);
        Check(prefab && RuneHotbar.Supported(prefab.GetComponent<ItemDrop>().m_itemData), "hotbar support");
        Check(RuneBag.Accepts(prefab.GetComponent<ItemDrop>().m_itemData), "rune bag accepts by default");
        foreach (string stage in new[] { Equinox.CastStage, Equinox.TurningStage, Equinox.EndStage })
        {
            bool custom = PresetVfx.CombustionPreset.HasCustom(stage);
            bool vfx = PresetVfx.CombustionPreset.Play(p.transform.position, stage);
            // With graphics on, the check requires Play's result to equal HasCustom for each
            // stage.
            Check(!NetworkMagic.Graphics || vfx == custom, $"effect stage accepted with {(custom ? "the user's custom preset " : "default ")}{stage}");
        }

        // Reflects EnvMan's RescaleDayFraction and compares it with Rescale at 201 evenly spaced
        // points, and checks that Unscale undoes Rescale.
        MethodInfo rescale = AccessTools.Method(typeof(EnvMan), "RescaleDayFraction");
        bool equal = true, inverse = true;
        for (int i = 0; i <= 200; i++)
        {
            float raw = i / 200f;
            if (Mathf.Abs((float)rescale.Invoke(EnvMan.instance, [raw]) - Equinox.Rescale(raw)) > 1e-5f) equal = false;
            if (Mathf.Abs(Equinox.Unscale(Equinox.Rescale(raw)) - raw) > 1e-4f) inverse = false;
        }
        Check(equal, "visible day fraction matches EnvMan.RescaleDayFraction");
        Check(inverse, "inverse of the visible fraction is exact");
        Check(Equinox.Clock(0.625f) == "15h00" && Equinox.Clock(0.125f) == "3h00", "clock text: 0.625 = 15h00, 0.125 = 3h00");

        // Shortens the turn to 5 s so the waits below finish quickly.
        Equinox.TransitionSeconds.Value = 5f;
        long len = Equinox.DayLength;
        try
        {
            // 15h00: traverse to 3h00 of the NEXT day.
            int day = Equinox.Day(Net, len) + 1;
            // Uses the next day so SetClock's forward-only check passes whatever the current time
            // is.
            SetClock(day, 0.625f);
            p.AddStamina(500f);
            float stamina = p.GetStamina();
            // Zeroing NextCast bypasses any cooldown left from earlier play.
            Equinox.NextCast = 0f;
            int starts = Equinox.Starts;
            double start = Net;
            Check(Equinox.TryCast(p), "cast accepted at 15h00");
            // These checks expect the request and the broadcast to be handled within the TryCast
            // call on this host.
            Check(Equinox.Active && Equinox.Starts == starts + 1, "server (this lab host) accepted and broadcast the turn");
            Check(Near(stamina - p.GetStamina(), Equinox.Cost.Value, 0.5) && Equinox.NextCast > Time.time,
                "stamina and cooldown charged on acceptance");
            Check(Equinox.Day(Equinox.ToNet, len) == day + 1 && Equinox.Clock(Equinox.VisibleFraction(Equinox.ToNet, len)) == "3h00",
                "target is 3h00 of the next day (day counter +1, like sleeping)");
            // Unscale gives 0.675 of a day at 15h00 and 0.075 of the next day at 3h00, so the step
            // is 1.075 − 0.675 = 0.4 day.
            Check(Near(Equinox.ToNet - start, 0.4 * len, 1d), "15h -> 3h moves 0.4 day of world time");
            Check(Near(Equinox.VisibleFraction(Equinox.Target(0.5f), len), 0.875, 0.002f),
                "half-way the visible day is half-way (21h00): uniform pace by day and night");

            Check(!Equinox.TryCast(p), "second cast refused while the sky turns");
            int denials = Equinox.Denials;
            // Calls the server handler directly with a fresh package to get a busy refusal while
            // the turn runs.
            Equinox.OnRequest(Equinox.ServerPeer, Pkg(p.GetZDOID()));
            Check(Equinox.Denials == denials + 1 && Equinox.LastDenial == "busy", "server refuses a request while one runs");

            if (NetworkMagic.Graphics) Check(Equinox.CastVisuals > 0, "cast stage played on the caster");

            float[] mid = new float[1];
            IEnumerator watch = Watch(mid);
            while (watch.MoveNext()) yield return watch.Current;
            Check(!Equinox.Active && Net >= Equinox.ToNet - 0.001, "turn finished at the target time");
            // The half-way sample should be near 21h00 (0.875); the 0.8–0.95 window allows for
            // frame timing.
            Check(mid[0] > 0.8f && mid[0] < 0.95f, $"mid-turn sample shows night falling ({Equinox.Clock(mid[0])})");
            Check(Equinox.Clock(Equinox.VisibleFraction(Net, len)) == "3h00" && Equinox.Day(Net, len) == day + 1, $"world now at 3h00, day {day + 1}");
            float settle = Time.time + 6f;
            while (Time.time < settle && Mathf.Abs(Mathf.DeltaAngle(EnvMan.instance.GetDayFraction() * 360f, 3 / 24f * 360f)) > 3f) yield return null;
            Check(Mathf.Abs(Mathf.DeltaAngle(EnvMan.instance.GetDayFraction() * 360f, 3 / 24f * 360f)) <= 3f, "sky (EnvMan day fraction) reached 3h00");

            Check(!Equinox.TryCast(p), "cooldown refuses a new cast");

            // 3h00 -> 15h00 on the same day.
            Equinox.NextCast = 0f;
            p.AddStamina(500f);
            int sameDay = Equinox.Day(Net, len);
            // From about 3h00 a 0.5 step gives a sum below 1, so NetAt stays on the same day.
            Check(Equinox.TryCast(p) && Equinox.Active, "cast accepted at 3h00");
            Check(Equinox.Day(Equinox.ToNet, len) == sameDay
                && Equinox.Clock(Equinox.VisibleFraction(Equinox.ToNet, len)) == Equinox.Clock(Equinox.FromFraction + 0.5f)
                && Equinox.FromFraction < 0.25f,
                $"night -> afternoon stays on the same day ({Equinox.Clock(Equinox.FromFraction)} -> {Equinox.Clock(Equinox.FromFraction + 0.5f)})");
            watch = Watch(mid);
            while (watch.MoveNext()) yield return watch.Current;
            Check(Mathf.Abs(Equinox.VisibleFraction(Net, len) - Mathf.Repeat(Equinox.FromFraction + 0.5f, 1f)) < 0.002f,
                "world now 12 hours after the cast");

            // During sleep the sky stays off for every caster.
            FieldInfo skip = AccessTools.Field(typeof(EnvMan), "m_skipTime");
            // Sets EnvMan's private m_skipTime so the request hits the sleeping refusal. The
            // finally restores it even if TryCast throws.
            skip.SetValue(EnvMan.instance, true);
            try
            {
                Equinox.NextCast = 0f;
                p.AddStamina(500f);
                stamina = p.GetStamina();
                denials = Equinox.Denials;
                Equinox.TryCast(p);
            }
            finally { skip.SetValue(EnvMan.instance, false); }
            // A refusal must leave stamina and NextCast untouched, since charging happens only on
            // acceptance.
            Check(Equinox.Denials == denials + 1 && Equinox.LastDenial == "sleeping" && !Equinox.Active
                && Near(p.GetStamina(), stamina, 0.5) && Equinox.NextCast == 0f,
                "refused during a sleep skip, nothing charged");
        }
        finally
        {
            // Runs even after a failed Check, so no turn or cooldown is left behind.
            if (Equinox.Active) Equinox.Clear();
            Equinox.NextCast = 0f;
        }
    }

    internal static ZPackage Pkg(ZDOID caster)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(1);
        pkg.Write(caster);
        // Rewinds the read position so the handler reads the fields from the start.
        pkg.SetPos(0);
        return pkg;
    }
}
