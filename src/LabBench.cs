#if DEBUG
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RenteNix.Test
{
    internal static class LabBench
    {
        internal static Dictionary<string, string> Runes => RuneRegistry.All.ToDictionary(d => d.Alias, d => d.Prefab, StringComparer.OrdinalIgnoreCase);

        internal static bool Allowed => Plugin.IsLab && Player.m_localPlayer && ZNet.instance && ZNet.instance.IsServer() && ZNet.instance.GetPeerConnections() == 0;
        internal static void Initialize()
        {
            CommandManager.Instance.AddConsoleCommand(new Command());
        }

        private static void Print(string s)
        {
            if (Console.instance)
            {
                Console.instance.Print(s);
            }
            Plugin.instance.InfoLog("LAB_BENCH " + s);
        }

        internal static bool Give(Player p, string name)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            if (!prefab || !prefab.GetComponent<ItemDrop>())
            {
                return false;
            }
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = 1;
            return p.GetInventory().AddItem(item);
        }

        internal static int Setup(Player p, string rune)
        {
            if (!Runes.TryGetValue(rune, out string prefab))
            {
                throw new ArgumentException("Runa desconhecida: " + rune);
            }
            bool exists = p.GetInventory().GetAllItems().Any(i => i.m_dropPrefab && i.m_dropPrefab.name == prefab);
            if (!exists && !Give(p, prefab))
            {
                throw new InvalidOperationException("Inventario cheio; libere um slot para a runa.");
            }
            Vector3 forward = Vector3.ProjectOnPlane(p.GetLookDir(), Vector3.up).normalized;
            if (forward.sqrMagnitude < 0.1f)
            {
                forward = Vector3.forward;
            }
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            List<Vector3> points = new List<Vector3>();
            for (int i = 0; i < 3; i++)
            {
                if (Physics.Raycast(p.transform.position + forward * 3f + right * (i - 1) * 1.8f + Vector3.up * 4f, Vector3.down, out RaycastHit hit, 12f, MagicSystem.WorldMask, QueryTriggerInteraction.Ignore))
                {
                    points.Add(hit.point + Vector3.up * 0.2f);
                }
            }
            if (points.Count != 3)
            {
                throw new InvalidOperationException("Sem terreno para tres alvos. Escolha uma area aberta e plana.");
            }
            TestArea.Reset(p.transform.position, 100f);
            bool highResistance = rune.Equals("madness", StringComparison.OrdinalIgnoreCase);
            foreach (Vector3 point in points)
            {
                TestArea.Spawn(point, rune.Equals("nature", StringComparison.OrdinalIgnoreCase), !highResistance).SetHealth(500f);
            }
            return points.Count;
        }

        internal static void Execute(string[] args)
        {
            if (!Allowed)
            {
                Print("Bancada disponivel apenas no laboratorio singleplayer.");
                return;
            }
            Player p = Player.m_localPlayer;
            try
            {
                if (args.Length == 0 || args[0] == "help")
                {
                    Print("rentenix_lab setup <" + string.Join("|", Runes.Keys) + "> | clear | refill | food | hurt <1-200> | catalog | fx <stomp|beacon|nature|smoke>");
                    return;
                }
                switch (args[0].ToLowerInvariant())
                {
                    case "setup":
                        if (args.Length != 2) throw new ArgumentException("Uso: rentenix_lab setup <runa>");
                        Print("Cenario pronto: " + Setup(p, args[1]) + " alvos imoveis com 500/1000 HP. Runa entregue ou ja presente; use sua hotbar.");
                        break;
                    case "clear":
                        if (args.Length != 1) throw new ArgumentException("Uso: rentenix_lab clear");
                        Print("Removidos " + TestArea.Reset(p.transform.position, 100f) + " alvos marcados em 100 m.");
                        break;
                    case "refill":
                        if (args.Length != 1) throw new ArgumentException("Uso: rentenix_lab refill");
                        p.SetHealth(p.GetMaxHealth());
                        p.AddStamina(10000f);
                        Print("Vida e estamina restauradas; recargas e status preservados.");
                        break;
                    case "food":
                        {
                            if (args.Length != 1) throw new ArgumentException("Uso: rentenix_lab food");
                            int fed = 0;
                            foreach (string food in new[] { "LoxPie", "Bread", "BloodPudding" })
                            {
                                if (Give(p, food))
                                {
                                    fed++;
                                }
                            }
                            Print("Comidas entregues: " + fed + "/3; nao consumidas automaticamente.");
                            break;
                        }
                    case "hurt":
                        {
                            if (args.Length != 2 || !float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float requested) || float.IsNaN(requested) || requested < 1f || requested > 200f)
                            {
                                throw new ArgumentException("Uso: rentenix_lab hurt <1-200>");
                            }
                            if (Game.m_localDamgeTakenRate != 1f) throw new InvalidOperationException("Teste de dano requer multiplicador de dano recebido igual a 1.");
                            float amount = Mathf.Min(requested, Mathf.Max(0f, p.GetHealth() - 1f));
                            float before = p.GetHealth();
                            p.ApplyDamage(new HitData { m_damage = { m_damage = amount } }, false, false, HitData.DamageModifier.Normal);
                            Print("Dano de teste solicitado=" + requested + ", limitado=" + amount + ", perda de vida=" + (before - p.GetHealth()) + ". Entrada direta no dano final, sem armadura comum.");
                            break;
                        }
                    case "catalog":
                        if (args.Length != 1) throw new ArgumentException("Uso: rentenix_lab catalog");
                        Print("Catalogo: " + ExportCatalog());
                        break;
                    case "fx":
                        if (args.Length != 2) throw new ArgumentException("Uso: rentenix_lab fx <stomp|beacon|nature|smoke>");
                        Vector3 at = p.transform.position + p.transform.forward * 3f;
                        switch (args[1].ToLowerInvariant())
                        {
                            case "stomp": ImpactEffects.Play(at, 3f, true, true); break;
                            case "beacon": BeaconEffects.Play(at); break;
                            case "nature": NatureBlessing.PlayVisual(at); break;
                            case "smoke": InnerCombustion.Smoke(at + Vector3.up, 3f); break;
                            default: throw new ArgumentException("Efeito desconhecido.");
                        }
                        Print("Previa visual/sonora local, sem aplicar magia ou dano.");
                        break;
                    default:
                        throw new ArgumentException("Subcomando desconhecido. Use rentenix_lab help.");
                }
            }
            catch (Exception e)
            {
                Print("Nao concluido: " + e.Message);
            }
        }

        internal static string ExportCatalog()
        {
            StringBuilder sb = new StringBuilder("# Catalogo nativo observado em runtime\n\nGerado: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\n\nSomente inspecao: nenhum prefab foi instanciado. Dados correspondem a instalacao carregada.\n");
            Dictionary<string, GameObject> found = new Dictionary<string, GameObject>();
            string[] names = { "Bonemass", "Eikthyr", "SledgeIron", "incinerator", "gd_king", "Greydwarf_Shaman", "TentaRoot", "Blob", "fx_Lightning", "vfx_Burning", "fx_eikthyr_stomp", "vfx_sledge_iron_hit" };
            foreach (string name in names)
            {
                found[name] = PrefabManager.Instance.GetPrefab(name);
            }
            foreach (string boss in new[] { "Bonemass", "Eikthyr", "gd_king", "Greydwarf_Shaman" })
            {
                GameObject prefab = found[boss];
                Humanoid h = prefab ? prefab.GetComponent<Humanoid>() : null;
                if (!h)
                {
                    continue;
                }
                foreach (GameObject item in AccessTools.Field(typeof(Humanoid), "m_defaultItems").GetValue(h) as GameObject[] ?? new GameObject[0])
                {
                    foreach (EffectList.EffectData effect in item.GetComponent<ItemDrop>().m_itemData.m_shared.m_triggerEffect.m_effectPrefabs ?? new EffectList.EffectData[0])
                    {
                        if (effect.m_prefab)
                        {
                            found[boss + " / " + item.name + " / trigger / " + effect.m_prefab.name] = effect.m_prefab;
                        }
                    }
                    found[boss + " / " + item.name] = item;
                    Attack attack = item.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_attack;
                    if (attack?.m_attackProjectile)
                    {
                        found[boss + " / projectile / " + attack.m_attackProjectile.name] = attack.m_attackProjectile;
                        sb.AppendLine("\nAttack " + item.name + ": projectile=" + attack.m_attackProjectile.name + ", bursts=" + attack.m_projectileBursts);
                    }
                }
            }
            foreach (KeyValuePair<string, GameObject> kv in found)
            {
                sb.AppendLine("\n## " + kv.Key);
                if (!kv.Value)
                {
                    sb.AppendLine("Nao encontrado pelo PrefabManager; pode exigir referencia indireta.");
                    continue;
                }
                sb.AppendLine("Componentes: " + string.Join(", ", kv.Value.GetComponentsInChildren<Component>(true).Where(c => c).Select(c => c.GetType().Name).Distinct().ToArray()));
                foreach (ParticleSystem ps in kv.Value.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.MainModule main = ps.main;
                    sb.AppendLine("- Particula " + ps.name + ": loop=" + main.loop + ", duration=" + main.duration + ", lifetimeMax=" + main.startLifetime.constantMax + ", speedMax=" + main.startSpeed.constantMax + ", emissionMax=" + ps.emission.rateOverTime.constantMax + ", culling=" + main.cullingMode);
                }
                foreach (Material m in kv.Value.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials).Where(m => m).Distinct())
                {
                    sb.AppendLine("- Material " + m.name + "; shader=" + (m.shader ? m.shader.name : "ausente"));
                }
                foreach (ZSFX sfx in kv.Value.GetComponentsInChildren<ZSFX>(true))
                {
                    sb.AppendLine("- ZSFX " + sfx.name + ": " + string.Join(", ", sfx.m_audioClips.Where(c => c).Select(c => c.name).ToArray()));
                }
            }
            string folder = Path.GetFullPath(Path.Combine(BepInEx.Paths.GameRootPath, "..", "evidence"));
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "native-effects-runtime.md");
            File.WriteAllText(path, sb.ToString());
            return path;
        }

        private sealed class Command : ConsoleCommand
        {
            public override string Name => "rentenix_lab";
            public override string Help => "Bancada isolada: help, setup, clear, refill, food, hurt, catalog, fx.";
            public override void Run(string[] args) => Execute(args);
        }
    }
}
#endif
