/*
 * Keeps one spectral marker per projecting player, refreshed at most four times a second. Tick
 * adds a marker under each player whose networked projection deadline is still ahead of server
 * time. It also drops markers whose player, marker or projection has gone. Refresh clears the
 * throttle to force an immediate pass, and Clear destroys every marker.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RenteNix.Test
{
	/// Visible spectral marker for players projecting, so multiplayer peers can identify them.
	/// It lives on each replicated machine independently; progress/outcome still have one owner.
	internal static class AstralBodies
	{
		private static readonly Dictionary<Player, RuneStageVisual> active = new Dictionary<Player, RuneStageVisual>();
		private static float next;

		internal static int Count { get { return active.Count; } }

		internal static bool Projecting(Player p)
		{
			ZDO data = NetworkMagic.Data(p);
			// The stored value is a tick deadline compared with server time. A missing key reads
			// as 0, so a player who never projected is never counted.
			return data != null && ZNet.instance && !p.IsDead() && data.GetLong("AncientRunes.astral.until", 0L) > ZNet.instance.GetTime().Ticks;
		}

		internal static void Tick()
		{
			if (!NetworkMagic.Graphics || Time.time < next) return;
			next = Time.time + 0.25f;
			if (ZNet.instance)
			{
				foreach (Player p in Player.GetAllPlayers())
				{
					if (!p || !Projecting(p)) continue;
					RuneStageVisual visual;
					if (!active.TryGetValue(p, out visual) || !visual)
					{
						var holder = new GameObject("AncientRunes_AstralBodyHolder");
						holder.transform.SetParent(p.transform, false);
						holder.transform.position = p.GetCenterPoint();
						active[p] = RuneStageVisual.Attach(holder.transform, "AstralProjectionBody");
					}
				}
			}
			// Keys are copied to an array because entries are removed while walking them.
			foreach (Player p in active.Keys.ToArray())
			{
				RuneStageVisual visual = active[p];
				if (!p || !visual || !Projecting(p))
				{
					// The marker's parent is the holder created in the add loop, so destroying it
					// removes both.
					if (visual) Object.Destroy(visual.transform.parent.gameObject);
					active.Remove(p);
				}
			}
		}

		internal static void Refresh() { next = 0f; Tick(); }
		internal static void Clear()
		{
			foreach (RuneStageVisual visual in active.Values)
				if (visual) Object.Destroy(visual.transform.parent.gameObject);
			active.Clear();
		}
	}
}
