/*
 * Each task starts a stopwatch when it is created and, when disposed, queues its name and elapsed
 * time. ProfilerController later drains that queue into the application log, so only disposed
 * tasks are reported.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.Profiling;

/// <summary>
/// Measures named tasks; ProfilerController reports them.
/// </summary>
public static class Profiler
{
    /// <summary>
    /// A concurrent queue lets tasks finishing on different threads enqueue without locking.
    /// </summary>
    internal static readonly ConcurrentQueue<(string Name, TimeSpan Duration)> Completed = new();

    public static IDisposable NewTask(string name) => new ProfilerTask(name);

    public static IDisposable Task(string name) => NewTask(name);

    private sealed class ProfilerTask : IDisposable
    {
        private readonly string _name;
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        public ProfilerTask(string name)
        {
            _name = name;
        }

        /// <summary>
        /// Elapsed time is read here, so it spans creation to the end of the using scope.
        /// </summary>
        public void Dispose() => Completed.Enqueue((_name, _stopwatch.Elapsed));
    }
}

public static class ProfilerController
{
    /// <summary>
    /// Writes the application's running time and every measured task to the application log.
    /// </summary>
    public static void Stop(Func<TimeSpan> getAppTime)
    {
        ApplicationLog.WriteInfo("Application time: " + getAppTime());
        // Dequeuing removes entries, so a later Stop logs only tasks finished since this one.
        while (Profiler.Completed.TryDequeue(out var task))
            ApplicationLog.WriteInfo($"Task {task.Name}: {task.Duration}");
    }
}
