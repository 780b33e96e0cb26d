// Stand-in for Android's main looper: the app's one main thread, its queue and its timers.
// A relaunch starts a new generation: work queued or timed by the earlier app is dropped.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;
using Android.App;

namespace Android.OS
{
    static class Looper
    {
        static readonly BlockingCollection<(int Generation, Action Work)> queue = new();
        static readonly HashSet<Timer> timers = new();
        static Thread thread;
        static int running, busy;
        static DateTime lastWork = DateTime.UtcNow;

        internal static int Generation;
        internal static event Action AfterWork;

        internal static bool IsMain => Thread.CurrentThread == thread;

        internal static void Start()
        {
            if (thread != null)
                return;
            thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            thread.Start();
        }

        static void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new MainContext());
            foreach (var (generation, work) in queue.GetConsumingEnumerable())
            {
                Interlocked.Increment(ref running);
                try
                {
                    if (generation == Generation)
                    {
                        work();
                        if (queue.Count == 0)
                            AfterWork?.Invoke();
                    }
                }
                catch (Exception e)
                {
                    Phone.Print("crash: " + e);
                }
                lastWork = DateTime.UtcNow;
                Interlocked.Decrement(ref running);
            }
        }

        internal static void Post(Action work, int generation = -1)
        {
            lastWork = DateTime.UtcNow;
            queue.Add((generation < 0 ? Generation : generation, work));
        }

        // Runs work on the main thread and waits for it; its exception is rethrown here.
        internal static T Run<T>(Func<T> work)
        {
            if (IsMain)
                return work();
            T result = default;
            ExceptionDispatchInfo error = null;
            using var done = new ManualResetEventSlim();
            Post(() =>
            {
                try { result = work(); }
                catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
                finally { done.Set(); }
            });
            done.Wait();
            error?.Throw();
            return result;
        }

        // Device.StartTimer: callback on the main thread after each interval while it returns true.
        // Timers are kept here while they run, or the collector could take them.
        internal static void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            var generation = Generation;
            Timer timer = null;
            timer = new Timer(_ => Post(() =>
            {
                if (callback())
                    timer.Change(interval, Timeout.InfiniteTimeSpan);
                else
                    Stop(timer);
            }, generation), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            lock (timers)
                timers.Add(timer);
            timer.Change(interval, Timeout.InfiniteTimeSpan);
        }

        static void Stop(Timer timer)
        {
            lock (timers)
                timers.Remove(timer);
            timer.Dispose();
        }

        // Background work the phone does for the app (services, page loads) counts as busy.
        internal static void Background(Action work)
        {
            Interlocked.Increment(ref busy);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try { work(); }
                catch (Exception e) { Phone.Print("crash: " + e); }
                finally { lastWork = DateTime.UtcNow; Interlocked.Decrement(ref busy); }
            });
        }

        internal static bool Idle(TimeSpan quiet) =>
            queue.Count == 0 && running == 0 && busy == 0 && DateTime.UtcNow - lastWork >= quiet;

        sealed class MainContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => Looper.Post(() => d(state));

            public override void Send(SendOrPostCallback d, object state) => Run(() => { d(state); return 0; });

            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
