/*
 * Times named pieces of work. NewTask starts a stopwatch and returns a disposable; disposing it
 * adds one to that name's count and the elapsed time to its total in a shared static dictionary.
 * Task names the work after the calling member by default. ProfilerController.Stop logs these
 * totals together with the app's run time.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Reactive.Disposables;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.Profiling
{
	/// <summary>
	/// Counts named tasks and the time they took; the controller logs the totals when it stops.
	/// </summary>
	public static class Profiler
	{
		private static readonly ConcurrentDictionary<string, (int Count, TimeSpan Total)> Tasks = new();

		public static IDisposable NewTask(string name)
		{
			var stopwatch = Stopwatch.StartNew();
			return Disposable.Create(() => Tasks.AddOrUpdate(name, (1, stopwatch.Elapsed), (_, a) => (a.Count + 1, a.Total + stopwatch.Elapsed)));
		}

		public static IDisposable Task([CallerMemberName] string name = "", object? details = null) => NewTask(name);

		/// <summary>
		/// Two "Load" tasks of 40 and 80 ms give "Load x2 120 ms", and names appear in no fixed
		/// order.
		/// </summary>
		internal static string Summary() => string.Join("; ", Tasks.Select(a => $"{a.Key} x{a.Value.Count} {a.Value.Total.TotalMilliseconds:0} ms"));
	}

	public static class ProfilerController
	{
		public static void Stop(Func<TimeSpan> getAppTime) => ApplicationLog.WriteInfo("Profiler stopped after {0}: {1}", getAppTime(), Profiler.Summary());
	}
}
