// Stand-in for Android.OS of Mono.Android: the main thread's message loop (Looper, Handler, Message),
// Build, Bundle and Environment, as a phone has them.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Android.OS
{
    public sealed class Looper
    {
        [ThreadStatic] static Looper _current;
        readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        readonly BlockingCollection<Action> _front = new BlockingCollection<Action>();
        internal Thread Thread { get; private set; }

        public static Looper MainLooper { get; private set; }
        public static Looper MyLooper() => _current;

        internal static void StartMain(Action<Exception> onCrash)
        {
            var looper = new Looper();
            var ready = new ManualResetEventSlim();
            looper.Thread = new Thread(() =>
            {
                _current = looper;
                SynchronizationContext.SetSynchronizationContext(new LooperContext(looper));
                ready.Set();
                var queues = new[] { looper._front, looper._queue };
                while (true)
                {
                    BlockingCollection<Action>.TakeFromAny(queues, out var action);
                    // An exception goes to onCrash and the loop runs on, while an uncaught
                    // exception on Android's main thread ends the process.
                    try { action(); }
                    catch (Exception e) { onCrash(e); }
                }
            }) { IsBackground = true, Name = "main" };
            looper.Thread.Start();
            ready.Wait();
            MainLooper = looper;
        }

        internal bool IsCurrentThread => Thread.CurrentThread == Thread;

        internal void Post(Action action) => _queue.Add(action);

        /// <summary>Ahead of the queued messages, as the screen's frames and touches are on a phone.</summary>
        internal void PostAtFront(Action action) => _front.Add(action);

        sealed class LooperContext : SynchronizationContext
        {
            readonly Looper _looper;
            public LooperContext(Looper looper) { _looper = looper; }
            public override void Post(SendOrPostCallback d, object state) => _looper.Post(() => d(state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (_looper.IsCurrentThread) { d(state); return; }
                using (var done = new ManualResetEventSlim())
                {
                    _looper.Post(() => { try { d(state); } finally { done.Set(); } });
                    done.Wait();
                }
            }
            public override SynchronizationContext CreateCopy() => this;
        }
    }

    public class Handler : Java.Lang.Object
    {
        readonly Looper _looper;

        /// <summary>
        /// Without a looper on this thread it falls back to the main one, where Android's
        /// parameterless Handler throws.
        /// </summary>
        public Handler() : this(Looper.MyLooper() ?? Looper.MainLooper) { }
        public Handler(Looper looper) { _looper = looper; }

        public virtual void HandleMessage(Message msg) { }

        public Message ObtainMessage(int what) => new Message { What = what, Target = this };
        public Message ObtainMessage(int what, int arg1, int arg2, object obj) => new Message { What = what, Arg1 = arg1, Arg2 = arg2, Obj = obj, Target = this };

        public bool SendMessage(Message msg)
        {
            msg.Target = this;
            _looper.Post(() => HandleMessage(msg));
            return true;
        }
    }

    public sealed class Message : Java.Lang.Object
    {
        public int What { get; set; }
        public int Arg1 { get; set; }
        public int Arg2 { get; set; }
        public object Obj { get; set; }
        public Handler Target { get; set; }
        public void SendToTarget() => Target.SendMessage(this);
    }

    public sealed class Bundle : Java.Lang.Object { }

    public enum BuildVersionCodes { JellyBeanMr2 = 18, M = 23, Q = 29, R = 30 }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// Fixed at API 30, unlike a phone, which reports its own level.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.R;
        }
    }

    public static class Environment
    {
        public const string DirectoryDownloads = "Download";

        /// <summary>
        /// Creates the folder, which Android leaves to the caller.
        /// </summary>
        public static Java.IO.File GetExternalStoragePublicDirectory(string type)
            => StandIn.Phone.Folder(System.IO.Path.Combine("storage", type));
    }
}
