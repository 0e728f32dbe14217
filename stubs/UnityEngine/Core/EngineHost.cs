// Stand-in for the Unity player loop (UnityEngine): the host runs frames, holds keys, moves the mouse, clicks GUI buttons, resets the scene.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace UnityEngine
{
    public static class EngineHost
    {
        internal static readonly Stopwatch Clock = Stopwatch.StartNew();
        internal static MainThreadContext Context = new MainThreadContext();
        static double lastFrame;
        static string dataPath;
        public static string ProductName { get; } = "Branenia";
        public static string Version { get; } = "1.0";
        public static List<(LogType type, string message)> Logs { get; } = new List<(LogType, string)>();

        public static string PersistentDataPath
        {
            // This follows Unity's Linux layout. Unity's persistentDataPath is read-only and lies
            // elsewhere on other platforms.
            get => dataPath ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "unity3d", Application.companyName, ProductName);
            set { dataPath = value; PlayerPrefs.Load(); }
        }

        internal static void EnsureContext(bool claim = false)
        {
            int id = Environment.CurrentManagedThreadId;
            if (claim || Context.MainThread == 0) Context.MainThread = id;
            else if (id != Context.MainThread) return;
            if (SynchronizationContext.Current != Context) SynchronizationContext.SetSynchronizationContext(Context);
        }

        public static void Step()
        {
            EnsureContext(true);
            double now = Clock.Elapsed.TotalSeconds;
            float dt = (float)Math.Min(now - lastFrame, Time.maximumDeltaTime);
            lastFrame = now;
            Time.frameCount++;
            Time.time += dt;
            Input.BeginFrame();
            Scene.Frame();
            Input.EndFrame();
        }
        public static void RunFor(float seconds)
        {
            var end = Clock.Elapsed.TotalSeconds + seconds;
            do { Step(); Thread.Sleep(5); } while (Clock.Elapsed.TotalSeconds < end);
        }
        public static bool RunUntil(Func<bool> done, float timeoutSeconds = 20f)
        {
            var end = Clock.Elapsed.TotalSeconds + timeoutSeconds;
            while (!done())
            {
                if (Clock.Elapsed.TotalSeconds >= end) return done();
                Step();
                Thread.Sleep(5);
            }
            return true;
        }
        public static void HoldKeys(params KeyCode[] keys) { foreach (var k in keys) { Input.Next.Add(k); Input.Held.Add(k); } }
        public static void MoveMouse(float x, float y, float scroll) { Input.NextAxes["Mouse X"] = x; Input.NextAxes["Mouse Y"] = y; Input.NextAxes["Mouse ScrollWheel"] = scroll; }
        public static void ClickGuiButton(string text) => GUILayout.PendingGuiClick = text;

        public static void Reset()
        {
            EnsureContext(true);
            Scene.Clear();
            Context = new MainThreadContext();
            EnsureContext(true);
            Time.time = 0;
            Time.frameCount = 0;
            lastFrame = Clock.Elapsed.TotalSeconds;
            Input.Held.Clear(); Input.Next.Clear(); Input.NextAxes.Clear();
            GUILayout.Reset();
            lock (Logs) Logs.Clear();
        }
    }

    internal sealed class MainThreadContext : SynchronizationContext
    {
        readonly ConcurrentQueue<(SendOrPostCallback d, object state, ManualResetEventSlim done)> queue = new ConcurrentQueue<(SendOrPostCallback, object, ManualResetEventSlim)>();
        internal int MainThread;
        public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state, null));
        public override void Send(SendOrPostCallback d, object state)
        {
            if (Environment.CurrentManagedThreadId == MainThread) { d(state); return; }
            using var e = new ManualResetEventSlim();
            queue.Enqueue((d, state, e));
            e.Wait();
        }
        public override SynchronizationContext CreateCopy() => this;
        internal void Drain()
        {
            for (int n = queue.Count; n > 0 && queue.TryDequeue(out var w); n--)
            {
                try { w.d(w.state); }
                catch (Exception e) { Debug.LogException(e); }
                finally { w.done?.Set(); }
            }
        }
    }
}
