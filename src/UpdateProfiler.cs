/*
 * Times each spell's Tick routine once per frame while a capture is active and keeps per-frame
 * timings in arrays sized before the capture starts. At the end it writes frames.csv, hotbar.csv
 * and a Markdown report into a folder named by time and label. Start allocates the buffers and
 * sets Active; the caller must then invoke Run once per frame, and Run fills row count and calls
 * Stop when the row limit or the requested seconds are reached. Nested hotbar sections are timed
 * through Measure into the same row. A console command starts or stops a capture by hand.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RenteNix.Test
{
	static class UpdateProfiler
	{
		/// <summary>
		/// Set by Start and cleared first thing in Stop. Run does not check it and writes into
		/// buffers that exist only between the two, so Run must only be called while this is true.
		/// </summary>
		internal static bool Active;
		/// <summary>
		/// Order must match Actions, because sample column i is reported under Names[i].
		/// </summary>
		static readonly string[] Names = {
			nameof(RuneDrawing),
			nameof(NetworkMagic),
			nameof(InnerCombustion),
			nameof(CarcassArmor),
			nameof(PoisonNova),
			nameof(SurgeSystem),
			nameof(LightningChain),
			nameof(RootCage),
			nameof(CrystalPillar),
			nameof(AstralProjection),
			nameof(IceBreath),
			nameof(ModerFlight),
			nameof(YagluthMadness),
			nameof(EnergyWave),
			nameof(UndyingWill),
			nameof(FatalBonds),
			nameof(SoulLink),
			nameof(Equinox),
			nameof(SpiritBall),
			nameof(WaterWalking),
			nameof(CorrosiveRain),
			nameof(VineSwarm),
			nameof(RuneBag),
			nameof(RuneHotbar)
		};
		/// <summary>
		/// Run calls these in this order each frame and times entry i into samples[count, i].
		/// </summary>
		static readonly Action[] Actions = {
			RuneDrawing.Tick, NetworkMagic.Tick, InnerCombustion.Tick, CarcassArmor.Tick, PoisonNova.Tick,
			SurgeSystem.Tick, LightningChain.Tick, RootCage.Tick, CrystalPillar.Tick, AstralProjection.Tick,
			IceBreath.Tick, ModerFlight.Tick, YagluthMadness.Tick, EnergyWave.Tick, UndyingWill.Tick,
			FatalBonds.Tick, SoulLink.Tick, Equinox.Tick, SpiritBall.Tick, WaterWalking.Tick,
			CorrosiveRain.Tick, VineSwarm.Tick, RuneBag.Tick, RuneHotbar.Tick
		};
		/// <summary>
		/// Column of the RuneHotbar Tick, paired with the detail sections in hotbar.csv.
		/// </summary>
		static readonly int HotbarIndex = Array.IndexOf(Names, nameof(RuneHotbar));
		/// <summary>
		/// Ids passed to Measure index this array and the second dimension of detail and
		/// detailCalls.
		/// </summary>
		static readonly string[] DetailNames = {
			"Layout", "Refresh-inclusive", "Collect-inclusive", "BagRead",
			"SlotPresentation", "Text", "ColorsAndIndicators", "Hint"
		};
		/// <summary>
		/// Elapsed ticks and call counts per frame and section, with rows indexed by the same frame
		/// counter as samples.
		/// </summary>
		static long[,] detail;
		static int[,] detailCalls;
		/// <summary>
		/// True only while Run's Tick loop is executing, so scopes opened outside a profiled frame
		/// record nothing.
		/// </summary>
		static bool inFrame;
		/// <summary>
		/// Timer meant for a using block. Whether it records is fixed when it is constructed, so a
		/// scope opened before Run's loop stays disabled even if it is disposed inside the loop.
		/// </summary>
		internal readonly struct Scope : IDisposable
		{
			readonly int section;
			readonly long start;
			readonly bool enabled;
			internal Scope(int id)
			{
				section = id;
				enabled = Active && inFrame;
				start = enabled ? Stopwatch.GetTimestamp() : 0;
			}
			public void Dispose()
			{
				if (!enabled)
					return;
				// count advances only after the loop, so every scope in one Run adds to the same
				// row.
				detail[count, section] += Stopwatch.GetTimestamp() - start;
				detailCalls[count, section]++;
			}
		}
		internal static Scope Measure(int id) => new Scope(id);
		/// <summary>
		/// Row limit: at 60 frames per second this is 1000 seconds, far above the command's
		/// 120-second maximum.
		/// </summary>
		const int Capacity = 60000;
		static long[,] samples;
		static long[] totals;
		static float[] frames;
		static int count, seconds;
		static long started;
		static string label;
		static int[] gc;
		internal static string LastReport;
		internal static void Initialize() => CommandManager.Instance.AddConsoleCommand(new Command());
		/// <summary>
		/// Throws if the lab bench disallows capture or a capture is already running. All buffers
		/// are allocated here so that sampling does not allocate, and the GC count for each
		/// generation is saved for the report's delta.
		/// </summary>
		internal static void Start(int duration, string scenario)
		{
			if (!LabBench.Allowed || Active)
				throw new InvalidOperationException("Capture requires idle profiler in isolated singleplayer world.");
			detail = new long[Capacity, DetailNames.Length];
			detailCalls = new int[Capacity, DetailNames.Length];
			samples = new long[Capacity, Names.Length];
			totals = new long[Capacity];
			frames = new float[Capacity];
			count = 0;
			seconds = duration;
			label = scenario;
			gc = new[] { GC.CollectionCount(0), GC.CollectionCount(1), GC.CollectionCount(2) };
			// Taken last, so the allocation time above does not count toward the duration.
			started = Stopwatch.GetTimestamp();
			Active = true;
			Plugin.instance.InfoLog("UPDATE_PROFILE_START " + label + " seconds=" + seconds);
		}
		internal static void Run()
		{
			inFrame = true;
			var frameStart = Stopwatch.GetTimestamp();
			for (var i = 0; i < Actions.Length; i++)
			{
				var t = Stopwatch.GetTimestamp();
				// The finally stores the elapsed time even when a Tick throws; the exception then
				// leaves Run before the row is finished.
				try { Actions[i](); }
				finally { samples[count, i] = Stopwatch.GetTimestamp() - t; }
			}
			inFrame = false;
			totals[count] = Stopwatch.GetTimestamp() - frameStart;
			// Interval since the previous frame in milliseconds, unaffected by time scale.
			frames[count] = Time.unscaledDeltaTime * 1000f;
			count++;
			// Stops at whichever limit comes first; for example, seconds=30 at 60 fps stops near
			// frame 1800.
			if (count >= Capacity || (Stopwatch.GetTimestamp() - started) / (double)Stopwatch.Frequency >= seconds)
				Stop();
		}
		/// <summary>
		/// Stopwatch ticks to milliseconds, using Frequency as ticks per second.
		/// </summary>
		static double Ms(long t) => t * 1000.0 / Stopwatch.Frequency;
		/// <summary>
		/// Invariant culture keeps a dot decimal separator in the CSV and report under any locale.
		/// </summary>
		static string F(double d) => d.ToString("F4", CultureInfo.InvariantCulture);
		/// <summary>
		/// The early return lets both the console stop and Run's own call reach this without
		/// writing twice.
		/// </summary>
		internal static void Stop()
		{
			if (!Active)
				return;
			Active = false;
			var gcEnd = new[] { GC.CollectionCount(0), GC.CollectionCount(1), GC.CollectionCount(2) };
			var elapsed = (Stopwatch.GetTimestamp() - started) / (double)Stopwatch.Frequency;
			// Resolves to evidence/performance under the parent of the game root, with a
			// local-time stamp and the label in the folder name.
			var directory = Path.GetFullPath(Path.Combine(BepInEx.Paths.GameRootPath, "..", "evidence", "performance", DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + label));
			Directory.CreateDirectory(directory);
			var csv = new System.Text.StringBuilder("frame,frame_ms,total_instrumented_ms");
			foreach (var name in Names)
				csv.Append("," + name + "_ms");
			csv.AppendLine();
			for (var i = 0; i < count; i++)
			{
				csv.Append(i + "," + F(frames[i]) + "," + F(Ms(totals[i])));
				for (var j = 0; j < Names.Length; j++)
					csv.Append("," + F(Ms(samples[i, j])));
				csv.AppendLine();
			}
			File.WriteAllText(Path.Combine(directory, "frames.csv"), csv.ToString());
			var report = new System.Text.StringBuilder("# Plugin.Update — " + label + "\n\n");
			report.AppendLine("Frames: " + count + "; elapsed: " + F(elapsed) + " s; graphics: " + NetworkMagic.Graphics + "; loaded characters at end: " + Character.GetAllCharacters().Count);
			report.AppendLine("\nElapsed CPU wall times around each Tick (inclusive), not GPU times. Calls include internal timer early returns. >1ms counts are expensive calls, not actual logical execution counts. No per-frame logging or allocation by the sampling loop; buffers allocated before capture. Export cost excluded. Total includes loop/timestamp overhead. GC counts describe the whole process.");
			report.AppendLine("\nGC deltas: " + (gcEnd[0] - gc[0]) + ", " + (gcEnd[1] - gc[1]) + ", " + (gcEnd[2] - gc[2]));
			report.AppendLine("\n| Routine | Calls | Mean ms | P50 | P95 | P99 | Max ms | Calls >1ms | Total ms |\n|---|---:|---:|---:|---:|---:|---:|---:|---:|");
			// The extra last pass, where s equals Names.Length, summarizes the per-frame totals as
			// the Measured total row.
			for (var s = 0; s <= Names.Length; s++)
			{
				var v = new double[count];
				for (var i = 0; i < count; i++)
					v[i] = Ms(s < Names.Length ? samples[i, s] : totals[i]);
				Array.Sort(v);
				// With no frames only the table header is written.
				if (count == 0)
					continue;
				// Percentiles take the lower index on the sorted array; with count = 1000, P95
				// reads v[(int)(999 * 0.95)], which is v[949].
				report.AppendLine("| " + (s < Names.Length ? Names[s] : "Measured total") + " | " + count + " | " + F(v.Average()) + " | " + F(v[(int)((count - 1) * 0.50)]) + " | " + F(v[(int)((count - 1) * 0.95)]) + " | " + F(v[(int)((count - 1) * 0.99)]) + " | " + F(v[count - 1]) + " | " + v.Count(x => x > 1.0) + " | " + F(v.Sum()) + " |");
			}
			report.AppendLine("\n## Top 10 measured Update frames");
			// Ranks frames by total instrumented time and lists the three slowest routines in
			// each.
			foreach (var i in Enumerable.Range(0, count).OrderByDescending(f => totals[f]).Take(10))
			{
				report.Append("\n- Frame " + i + ": total=" + F(Ms(totals[i])) + " ms; frame interval=" + F(frames[i]) + " ms. ");
				foreach (var j in Enumerable.Range(0, Names.Length).OrderByDescending(x => samples[i, x]).Take(3))
					report.Append(Names[j] + "=" + F(Ms(samples[i, j])) + " ms; ");
			}
			var hot = new System.Text.StringBuilder("frame,hotbar_ms");
			foreach (var name in DetailNames)
				hot.Append("," + name + "_ms," + name + "_calls");
			hot.AppendLine();
			for (var i = 0; i < count; i++)
			{
				hot.Append(i + "," + F(Ms(samples[i, HotbarIndex])));
				for (var j = 0; j < DetailNames.Length; j++)
					hot.Append("," + F(Ms(detail[i, j])) + "," + detailCalls[i, j]);
				hot.AppendLine();
			}
			File.WriteAllText(Path.Combine(directory, "hotbar.csv"), hot.ToString());
			report.AppendLine("\n## Hotbar detail\n\nNested timings: Refresh includes Collect and SlotPresentation; Collect includes BagRead. Do not sum nested sections. Timers include instrumentation overhead; no per-frame allocation by detail collector. Only calls inside profiled Plugin.Update are recorded. Colors includes indicator/frame activation. Initial visibility checks are in the unassigned remainder.\n");
			report.AppendLine("| Section | Calls | Total ms | Mean per call ms | Max per frame ms |\n|---|---:|---:|---:|---:|");
			for (var s = 0; s < DetailNames.Length; s++)
			{
				// max is the largest sum for this section within one frame, not the largest single
				// call.
				var total = 0L; var max = 0L; var calls = 0;
				for (var i = 0; i < count; i++)
				{
					total += detail[i, s];
					max = Math.Max(max, detail[i, s]);
					calls += detailCalls[i, s];
				}
				report.AppendLine("| " + DetailNames[s] + " | " + calls + " | " + F(Ms(total)) + " | " + F(calls > 0 ? Ms(total) / calls : 0) + " | " + F(Ms(max)) + " |");
			}
			// The buffers are dropped once exported, so they do not stay allocated between
			// captures.
			detail = null; detailCalls = null;
			LastReport = Path.Combine(directory, "REPORT.md");
			File.WriteAllText(LastReport, report.ToString());
			samples = null; totals = null; frames = null;
			Plugin.instance.InfoLog("UPDATE_PROFILE_SAVED " + LastReport);
			// Unity's object check, so nothing is printed when no console exists.
			if (Console.instance)
				Console.instance.Print("Perfil salvo: " + LastReport);
		}
		sealed class Command : ConsoleCommand
		{
			public override string Name => "rentenix_profile";
			public override string Help => "Mede Plugin.Update no laboratorio: rentenix_profile [5-120 segundos] ou stop.";
			public override void Run(string[] args)
			{
				try
				{
					// Outside the lab bench the command does nothing at all.
					if (!LabBench.Allowed)
						return;
					if (args.Length == 1 && args[0] == "stop")
					{
						Stop(); return;
					}
					var duration = 30;
					// With no argument the duration stays 30. A single argument must parse to a
					// value from 5 to 120, so "200" fails the range check. Two or more arguments
					// are always rejected.
					if (args.Length > 1 || args.Length == 1 && (!int.TryParse(args[0], out duration) || duration < 5 || duration > 120))
						throw new ArgumentException("Use rentenix_profile [5-120] ou stop");
					Start(duration, "manual");
				}
				catch (Exception ex)
				{
					if (Console.instance)
						Console.instance.Print(ex.Message);
				}
			}
		}
	}
}
