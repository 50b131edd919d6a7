/*
 * Supplies the creature-awakening rules as a list that is either parsed from an optional test file
 * on disk or from a resource embedded in the assembly. Every read through All first calls Refresh,
 * so lookups always see the latest accepted rules without an explicit reload step. Refresh prefers
 * the test file, reparses it only when its write time changes, and keeps the previous rules when a
 * new copy fails to parse. Parse turns the JSON into rules, clamping numeric fields into fixed
 * ranges and rejecting the whole file on any unknown creature or biome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace RenteNix.Test
{
    internal static class AwakeningRules
    {
        internal const string FileName = "NatureAwakening.json";
        internal const string Resource = "CreaturesNatureAwakening.json";
        private static List<AwakeningRule> rules;
        private static DateTime loadedStamp;
        private static string loadedFrom;

        /// <summary>
        /// Null unless a lab.marker file sits in the parent folder of the game root, which makes
        /// Refresh use only the embedded rules.
        /// </summary>
        internal static string LabPath
        {
            get
            {
                var root = Directory.GetParent(BepInEx.Paths.GameRootPath);
                if (root == null || !File.Exists(Path.Combine(root.FullName, "lab.marker"))) return null;
                return Path.Combine(root.FullName, "creatures", FileName);
            }
        }

        internal static IReadOnlyList<AwakeningRule> All { get { Refresh(); return rules; } }
        /// <summary>
        /// Includes objects from disabled rules and may repeat names listed by several rules.
        /// </summary>
        internal static IEnumerable<string> AllObjects { get { return All.SelectMany(r => r.Objects); } }

        internal static string LastError = "";

        internal static AwakeningRule Find(string name, Heightmap.Biome biome, float height)
        {
            // Rules are tried in file order, so when several match, the earliest one wins.
            return All.FirstOrDefault(r => r.Matches(name, biome, height));
        }

        internal static bool Known(string name)
        {
            // Checks only the object name against enabled rules, ignoring biome and height.
            return All.Any(r => r.Enabled && r.MatchesObject(name));
        }

        internal static void Refresh()
        {
            var path = LabPath;
            if (path != null && File.Exists(path))
            {
                var stamp = File.GetLastWriteTimeUtc(path);
                // Skips reparsing when the same file still has the write time that was last
                // loaded.
                if (rules != null && loadedFrom == path && stamp == loadedStamp) return;
                try
                {
                    rules = Parse(File.ReadAllText(path));
                    loadedFrom = path;
                    loadedStamp = stamp;
                    LastError = "";
                    Plugin.instance.InfoLog("NATURE_AWAKENING_RULES lab rules=" + rules.Count);
                    return;
                }
                catch (Exception e)
                {
                    LastError = e.Message;
                    Plugin.instance.ErrorLog("NATURE_AWAKENING_RULES invalid lab file, keeping previous: " + e.Message);
                    // Recording the stamp keeps an unchanged broken file from being reparsed while
                    // the loaded file's rules stay in use; with no rules yet, control falls
                    // through to the embedded copy.
                    if (rules != null) { loadedStamp = stamp; return; }
                }
            }

            // Embedded rules are parsed once and reused until a lab file is accepted.
            if (rules != null && loadedFrom == "embedded") return;
            using (var stream = typeof(AwakeningRules).Assembly.GetManifestResourceStream(Resource))
            using (var reader = new StreamReader(stream))
            {
                rules = Parse(reader.ReadToEnd());
                loadedFrom = "embedded";
            }
        }

        /// <summary>
        /// A missing or null key, NaN or infinity gives the default, then the result is clamped;
        /// for example, a minScale of 7 becomes 5.
        /// </summary>
        private static float ReadFloat(JObject o, string key, float def, float min, float max)
        {
            var token = o[key];
            float value = token == null || token.Type == JTokenType.Null ? def : token.Value<float>();
            if (float.IsNaN(value) || float.IsInfinity(value)) value = def;
            return Mathf.Clamp(value, min, max);
        }

        internal static List<AwakeningRule> Parse(string json)
        {
            var root = JObject.Parse(json);
            var result = new List<AwakeningRule>();
            // A missing rules array yields no rules, which the empty check below rejects.
            foreach (var item in (JArray)root["rules"] ?? new JArray())
            {
                var o = (JObject)item;
                var rule = new AwakeningRule
                {
                    Id = (string)o["id"] ?? "",
                    Label = (string)o["label"] ?? "",
                    Creature = (string)o["creature"] ?? "",
                    Enabled = o["enabled"] == null || o.Value<bool>("enabled")
                };
                if (!NatureAwakening.Creatures.Contains(rule.Creature)) throw new Exception("Criatura desconhecida: " + rule.Creature);
                rule.Objects = (o["objects"] as JArray ?? new JArray()).Select(x => (string)x).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).ToArray();
                foreach (var biome in (o["biomes"] as JArray ?? new JArray()).Select(x => (string)x))
                    rule.Biomes.Add((Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), biome));
                rule.MinObjectHeight = ReadFloat(o, "minObjectHeight", 0f, 0f, 1000f);
                rule.MaxObjectHeight = ReadFloat(o, "maxObjectHeight", 999f, 0f, 1000f);
                rule.ReferenceHeight = ReadFloat(o, "referenceHeight", 0f, 0f, 200f);
                rule.MinScale = ReadFloat(o, "minScale", 1f, 0.1f, 5f);
                rule.MaxScale = ReadFloat(o, "maxScale", 1f, 0.1f, 5f);
                rule.MinHealth = ReadFloat(o, "minHealth", 1f, 1f, 50000f);
                rule.MaxHealth = ReadFloat(o, "maxHealth", 1f, 1f, 50000f);
                rule.Damage = ReadFloat(o, "damage", 1f, 0f, 10f);
                rule.Speed = ReadFloat(o, "speed", 1f, 0.1f, 5f);
                result.Add(rule);
            }
            if (result.Count == 0) throw new Exception("Nenhuma regra");
            return result;
        }
    }
}
