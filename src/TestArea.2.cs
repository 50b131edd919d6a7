using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.IO;
using UnityEngine;

namespace RenteNix.Test
{
    /// <summary>
    /// Creates and clears marked Greydwarf test targets with 1000 health. Targets are flagged in
    /// their ZDO, and optionally frozen so the MonsterAI.UpdateAI prefix skips their AI. Greydwarfs
    /// left from before the flag existed are recognised as legacy subjects by world name and
    /// health. Every command and the AI override act only when the local game is the server with no
    /// connected peers.
    /// </summary>
    internal static class TestArea
    {
        internal const string SubjectKey = "RenteNix.TestSubject.v1";
        internal const string FrozenKey = "RenteNix.TestSubjectFrozen.v1";
        private static string legacyWorld;

        internal static void Initialize(Harmony harmony)
        {
            // The legacy world name is read from evidence/test-world.txt one level above the game
            // root. A missing file leaves it empty, which turns legacy matching off.
            string path=Path.GetFullPath(Path.Combine(BepInEx.Paths.GameRootPath,"..","evidence","test-world.txt"));
            legacyWorld=File.Exists(path)?File.ReadAllText(path).Trim():"";
            CommandManager.Instance.AddConsoleCommand(new ResetCommand());
            CommandManager.Instance.AddConsoleCommand(new SpawnCommand());
            harmony.Patch(AccessTools.Method(typeof(MonsterAI), "UpdateAI"), prefix: new HarmonyMethod(typeof(TestArea), nameof(UpdateAI)));
        }

        private static bool Local { get { return Player.m_localPlayer && ZNet.instance && ZNet.instance.IsServer() && ZNet.instance.GetPeerConnections() == 0; } }
        private static ZDO Data(Character subject) { if (!subject) return null; var view = subject.GetComponent<ZNetView>(); return view == null ? null : view.GetZDO(); }
        internal static bool IsLegacy(Character subject)
        {
            // A legacy subject is a non-player "Greydwarf" instance in the named world whose max
            // health is within 0.1 of 1000.
            return subject && !(subject is Player) && !string.IsNullOrEmpty(legacyWorld) && ZNet.instance && ZNet.instance.GetWorldName()==legacyWorld && subject.name.Replace("(Clone)","")=="Greydwarf" && Mathf.Abs(subject.GetMaxHealth()-1000f)<0.1f;
        }
        internal static bool IsSubject(Character subject)
        {
            return subject && !(subject is Player) && (Data(subject)?.GetBool(SubjectKey) == true || IsLegacy(subject));
        }

        private static bool UpdateAI(MonsterAI __instance, ref bool __result)
        {
            if (!Local) return true;
            Character subject = __instance.GetComponent<Character>();
            // Frozen-flagged subjects, and tamed legacy ones, skip the original UpdateAI and
            // report false.
            if (Data(subject)?.GetBool(FrozenKey) == true || (IsLegacy(subject) && subject.IsTamed())) { __result = false; return false; }
            return true;
        }

        internal static Character Spawn(Vector3 point, bool ally, bool frozen)
        {
            GameObject go = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab("Greydwarf"), point, Quaternion.identity);
            Character subject = go.GetComponent<Character>();
            // Allies are always stored as frozen as well, so they stay passive.
            Data(subject).Set(SubjectKey, true); Data(subject).Set(FrozenKey, frozen || ally);
            subject.SetMaxHealth(1000f); subject.SetHealth(1000f); subject.SetTamed(ally);
            // Disabling the AI components stops them immediately, in addition to the flag checked
            // by the UpdateAI prefix.
            if (frozen || ally) foreach (BaseAI ai in go.GetComponents<BaseAI>()) ai.enabled = false;
            return subject;
        }

        internal static int Reset(Vector3 center, float radius)
        {
            if (!Local) return 0;
            int removed = 0;
            // The array copy means destroying characters inside the loop does not alter the
            // sequence being walked.
            foreach (Character subject in Character.GetAllCharacters().ToArray())
            {
                if (IsSubject(subject) && Vector3.Distance(center, subject.transform.position) <= radius)
                {
                    ZNetView view = subject.GetComponent<ZNetView>();
                    // Ownership is claimed before destroying through ZNetScene, and only
                    // characters with a valid network view are removed and counted.
                    if (view && view.IsValid()) { view.ClaimOwnership(); ZNetScene.instance.Destroy(subject.gameObject); removed++; }
                }
            }
            Plugin.instance.InfoLog("RENTENIX_AREA_RESET removed=" + removed + " radius=" + radius);
            return removed;
        }

        private sealed class ResetCommand : ConsoleCommand
        {
            public override string Name { get { return "rentenix_reset"; } }
            public override string Help { get { return "Remove alvos de teste carregados em 100m, sem loot. Opcional: raio de 10 a 300m. Nao remove criaturas comuns."; } }
            public override void Run(string[] args)
            {
                if (!Local) return;
                float radius = 100f;
                // With no argument the radius is 100 m. One argument must parse to a number from
                // 10 to 300, and NaN or more than one argument shows the usage line.
                if (args.Length > 1 || (args.Length == 1 && (!float.TryParse(args[0], out radius) || float.IsNaN(radius) || radius < 10f || radius > 300f))) { MagicSystem.Say(Player.m_localPlayer, "Uso: rentenix_reset [raio de 10 a 300]"); return; }
                int removed = Reset(Player.m_localPlayer.transform.position, radius);
                MagicSystem.Say(Player.m_localPlayer, "Area limpa: " + removed + " alvos de teste removidos.");
            }
        }

        private sealed class SpawnCommand : ConsoleCommand
        {
            public override string Name { get { return "rentenix_targets"; } }
            public override string Help { get { return "Cria alvos marcados. Uso: rentenix_targets [1-10] [enemy|ally]. Padrao: 3 inimigos; aliados ficam passivos."; } }
            public override void Run(string[] args)
            {
                if (!Local) return;
                int count = 3;
                // Accepts up to two arguments: a count from 1 to 10 (default 3), then "enemy" or
                // "ally".
                if (args.Length > 2 || (args.Length != 0 && (!int.TryParse(args[0], out count) || count < 1 || count > 10)) || (args.Length == 2 && args[1] != "enemy" && args[1] != "ally"))
                {
                    MagicSystem.Say(Player.m_localPlayer, "Uso: rentenix_targets [1-10] [enemy|ally]");
                    return;
                }
                bool ally = args.Length == 2 && args[1] == "ally";
                Player player = Player.m_localPlayer;
                Vector3 forward = Vector3.ProjectOnPlane(player.GetLookDir(), Vector3.up).normalized;
                // Looking almost straight up or down flattens to a near-zero vector, so world
                // forward is used instead.
                if (forward.sqrMagnitude < .1f) forward = Vector3.forward;
                Vector3 right = Vector3.Cross(Vector3.up, forward);
                for (int i = 0; i < count; i++)
                {
                    // Targets fill rows of four, 7 m ahead and then 3 m further per row, spaced 2
                    // m apart and centred on the player. For count 3 the offsets are -2, 0 and 2
                    // m. The start point is 4 m up for the ground raycast.
                    Vector3 point = player.transform.position + forward * (7 + (i / 4) * 3) + right * ((i % 4 - (Mathf.Min(count, 4) - 1) / 2f) * 2f) + Vector3.up * 4f;
                    // A target is spawned 0.2 m above the ground hit within 15 m, and a point with
                    // no hit is skipped, so fewer than count may appear. Enemies are spawned
                    // unfrozen.
                    if (Physics.Raycast(point, Vector3.down, out RaycastHit hit, 15f, MagicSystem.WorldMask, QueryTriggerInteraction.Ignore)) TestArea.Spawn(hit.point + Vector3.up * .2f, ally, ally);
                }
                MagicSystem.Say(player, ally ? "Alvos aliados passivos criados." : "Inimigos de teste criados.");
            }
        }
    }
}
