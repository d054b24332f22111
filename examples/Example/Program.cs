// Plays the caller's part: runs the library's jobs and prints what came back.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Threading;

namespace Example
{
    static class Program
    {
        static void Main()
        {
            Console.WriteLine("CoreBase example");
            RunContext();
        }

        // A context, drained by the host's own dispatcher.
        static void RunContext()
        {
            UIContext context = new UIContext();
            LoopDispatcher dispatcher = new LoopDispatcher();
            dispatcher.RegisterContext(context);

            List<string> ran = new List<string>();
            UIContextOperationDelegate record = delegate(object arg) { ran.Add((string)arg); return null; };
            context.BeginInvoke(record, "background", UIContextPriority.Background);
            UIContextOperation aborted = context.BeginInvoke(record, "normal", UIContextPriority.Normal);
            context.BeginInvoke(record, "send", UIContextPriority.Send);
            Console.WriteLine("abort: " + aborted.Abort());

            dispatcher.PushFrame(new UIDispatcherFrame());
            Console.WriteLine("ran in order: " + string.Join(", ", ran));
            Console.WriteLine("aborted operation: completed=" + aborted.IsCompleted + ", priority=" + aborted.Priority);

            context.Enter();
            Thread other = new Thread(delegate()
            {
                try { context.VerifyAccess(); }
                catch (UIContextAccessException e) { Console.WriteLine("other thread: " + e.GetType().Name + ": " + e.Message); }
            });
            other.Start();
            other.Join();
            context.Exit();
            context.Dispose();
        }
    }

    // The host's message loop: runs the context's queued work until none is left to run.
    class LoopDispatcher : UIDispatcher
    {
        UIContextDispatch _dispatch;
        UIDispatcherFrame _frame;
        Thread _thread = Thread.CurrentThread;

        public override void RegisterContext(UIContext context) { _dispatch = new UIContextDispatch(context, this); }

        public override void UnregisterContext(UIContext context) { _dispatch.Dispose(); }

        public override void PushFrame(UIDispatcherFrame frame)
        {
            _frame = frame;
            while (!frame.ExitRequested && _dispatch.PendingPriority > UIContextPriority.Inactive)
            {
                _dispatch.DoPendingWork(UIContextPriority.Background);
            }
        }

        public override void Quit() { _frame.ExitRequested = true; }

        public override bool IsDispatcherThread(Thread thread, UIContext context) { return thread == _thread && context == _dispatch.Context; }
    }
}
