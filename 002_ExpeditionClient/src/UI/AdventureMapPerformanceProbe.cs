/*
 * Benchmarks the map view by attaching itself as a component. Begin records the view's statistics
 * and starts one profiler recorder per counter name. Update can move the page focus and captures
 * frame timings, and LateUpdate stores each frame's recorder and GPU values. When the requested
 * frame count is reached, LateUpdate turns the sorted samples into medians and 95th percentiles,
 * publishes LastReport and destroys the component. OnDestroy then disposes the recorders.
 */
namespace Expedition.Client.UI
{
	using System; using System.Linq; using Unity.Profiling; using UnityEngine; using UnityEngine.Profiling; using UnityEngine.UI;
	/// <summary>Samples a fixed map interaction.</summary>
	public sealed class AdventureMapPerformanceProbe : MonoBehaviour
	{
		/// <summary>
		/// Order matters because Begin and LateUpdate pick category and unit by index: 0–1 are
		/// nanosecond timings reported in ms, 5 is bytes, and the rest are render counts.
		/// </summary>
		static readonly string[] Names = { "Main Thread", "CPU Render Thread Frame Time", "Draw Calls Count", "Batches Count", "SetPass Calls Count", "GC Allocated In Frame" };
		[Serializable] public sealed class Counter
		{ public string name, unit; public bool observable; public int samples; public double median, p95; }
		[Serializable] public sealed class Report
		{ public string mode, environment, unity, gpu, cpu; public int width, height, cells, generationsBefore, generationsAfter, cacheRenders, frameCount;
		 public double generationMs; public long sheetMemoryBytes, cacheMemoryBytes; public bool idleAfter; public Counter[] counters; }
		/// <summary>
		/// values holds one fixed-length buffer per recorder and counts holds how much of each is
		/// filled; neither passes wanted, because sampling stops once frame reaches it.
		/// </summary>
		ProfilerRecorder[] recorders; long[][] values; int[] counts; AdventureTilemapView map; AdventurePageView page;
		Report report; int frame, wanted, rendersBefore; bool focusCycle; double[] gpuTimes; int gpuCount;
		readonly FrameTiming[] timing = new FrameTiming[1];
		/// <summary>
		/// Null from each Begin until that run's final frame has been summarized.
		/// </summary>
		public static Report LastReport { get; private set; }
		public static string Begin(AdventureTilemapView view, string mode, int frames = 240)
		{
			if (!view) throw new ArgumentNullException(nameof(view));
			// Only one probe can run on a view at a time; the component removes itself when
			// finished, which allows Begin again.
			if (view.GetComponent<AdventureMapPerformanceProbe>()) throw new InvalidOperationException("Map probe is already running.");
			LastReport = null;
			var probe = view.gameObject.AddComponent<AdventureMapPerformanceProbe>();
			probe.map = view; probe.page = view.GetComponentInParent<AdventurePageView>(); probe.focusCycle = mode == "hover";
			// At least 120 frames are sampled, so passing 60 still yields 120.
			probe.wanted = Mathf.Max(120, frames); probe.values = Names.Select(_ => new long[probe.wanted]).ToArray();
			probe.counts = new int[Names.Length]; probe.gpuTimes = new double[probe.wanted];
			// A capacity of 1 with per-frame summing keeps only the latest frame's total, which
			// LateUpdate reads back as LastValue.
			probe.recorders = Names.Select((name, i) => ProfilerRecorder.StartNew(i < 2 ? ProfilerCategory.Internal : i == 5 ? ProfilerCategory.Memory : ProfilerCategory.Render,
				name, 1, ProfilerRecorderOptions.SumAllSamplesInFrame | ProfilerRecorderOptions.WrapAroundWhenCapacityReached)).ToArray();
			probe.rendersBefore = view.CacheRenderCount;
			probe.report = new Report { mode = mode, environment = Application.isEditor ? "Editor iteration" : Application.platform.ToString(),
				unity = Application.unityVersion, gpu = SystemInfo.graphicsDeviceName, cpu = SystemInfo.processorType,
				width = Screen.width, height = Screen.height, cells = view.CellCount, generationMs = view.GenerationMilliseconds,
				generationsBefore = view.GenerationCount, sheetMemoryBytes = view.TextureMemoryBytes,
				cacheMemoryBytes = Profiler.GetRuntimeMemorySizeLong(view.GetComponentInChildren<RawImage>().texture) };
			return "Sampling " + probe.wanted + " frames (" + mode + "); read LastReport after completion.";
		}
		void Update()
		{
			// The focus moves every 60 frames: frame 0 whispering_woods, 60 frostscar, 120
			// void_rift, 180 the boss, then it repeats from 240.
			if (focusCycle && frame % 60 == 0)
			{
				string[] keys = { "whispering_woods", "frostscar", "void_rift", "__daily_boss__" };
				string key = keys[(frame / 60) % keys.Length];
				if (key == "__daily_boss__") page.FocusBoss(); else page.FocusZone(key);
			}
			FrameTimingManager.CaptureFrameTimings();
		}
		void LateUpdate()
		{
			for (int i = 0; i < recorders.Length; i++)
				if (recorders[i].Valid && recorders[i].Count > 0) values[i][counts[i]++] = recorders[i].LastValue;
			// Frames without a positive GPU time are skipped, so the GPU sample count can be lower
			// than frameCount.
			if (FrameTimingManager.GetLatestTimings(1, timing) > 0 && timing[0].gpuFrameTime > 0) gpuTimes[gpuCount++] = timing[0].gpuFrameTime;
			if (++frame < wanted) return;
			report.frameCount = frame; report.generationsAfter = map.GenerationCount;
			report.cacheRenders = map.CacheRenderCount - rendersBefore; report.idleAfter = map.CameraIdle;
			// Timings are converted from nanoseconds, so 2,500,000 becomes 2.5 ms; a GPU frame
			// counter is appended as a seventh entry.
			report.counters = Names.Select((name, i) => Summarize(name, i < 2 ? "ms" : i == 5 ? "bytes" : "count",
				values[i].Take(counts[i]).Select(v => i < 2 ? v * 0.000001 : (double)v).ToArray())).Concat(new[] {
				Summarize("GPU frame", "ms", gpuTimes.Take(gpuCount).ToArray())}).ToArray();
			LastReport = report;
			if (focusCycle) page.CloseDestinationDetails();
			Destroy(this);
		}
		static Counter Summarize(string name, string unit, double[] values)
		{
			// Sorting in place allows direct percentile indexing: with 240 samples the median is
			// index 120 and p95 is index 228.
			Array.Sort(values);
			// Draw-call and batch counters count as observed only if some sample is non-zero; any
			// other counter needs just one sample.
			bool observable = values.Length > 0 && (!name.Contains("Draw Calls") && !name.Contains("Batches") || values.Any(v => v > 0));
			return new Counter { name = name, unit = unit, observable = observable, samples = values.Length,
				median = values.Length > 0 ? values[values.Length / 2] : 0, p95 = values.Length > 0 ? values[Math.Min(values.Length - 1, (int)(values.Length * 0.95))] : 0 };
		}
		void OnDestroy() { if (recorders != null) foreach (var recorder in recorders) recorder.Dispose(); }
	}
}
