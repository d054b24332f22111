/*
 * Tests a UI context and its queue of prioritized operations, driven by a TestDispatcher that runs
 * pending work on the calling thread instead of a message loop. Work is posted with BeginInvoke
 * and run by draining, and its order, priority changes, aborts, and time and wait-handle triggers
 * are checked against what ran. Other tests cover thread ownership through Enter, Exit and Access,
 * nested contexts, per-context data slots, the exception events, and disposal.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Threading;
using Xunit;

namespace CoreBase.Tests
{
    public class UIContextTests
    {
        // The host's part: hands the context's queue to the test.
        sealed class TestDispatcher : UIDispatcher
        {
            /// <summary>
            /// Created in the constructor, it holds the context's pending work; tests call its
            /// DoPendingWork, UpdatePendingWork and pending-state properties directly.
            /// </summary>
            public readonly UIContextDispatch Dispatch;
            public TestDispatcher(UIContext context) { Dispatch = new UIContextDispatch(context, this); }
            public override void RegisterContext(UIContext context) { }
            public override void UnregisterContext(UIContext context) { Dispatch.Dispose(); }
            public override void PushFrame(UIDispatcherFrame frame) { }
            public override void Quit() { }
            /// <summary>
            /// Answers true for any thread, so the test thread serves as the dispatcher thread.
            /// </summary>
            public override bool IsDispatcherThread(Thread thread, UIContext context) { return true; }

            public void Drain()
            {
                // Runs pending work down to Background again and again until nothing above
                // Inactive is left, so Inactive operations stay queued after a drain.
                while (Dispatch.PendingPriority > UIContextPriority.Inactive)
                    Dispatch.DoPendingWork(UIContextPriority.Background);
            }
        }

        static UIContextOperationDelegate Record(List<string> ran)
        {
            // Records the argument and returns it, so an operation's Result equals the text it was
            // posted with.
            return delegate(object arg) { ran.Add((string)arg); return arg; };
        }

        static void RunOnOtherThread(ThreadStart start)
        {
            Thread thread = new Thread(start);
            thread.Start();
            // Join waits for the thread, so the variables it sets are filled in before the
            // assertions.
            thread.Join();
        }

        [Fact]
        public void QueuedWorkRunsByPriorityThenPostingOrder()
        {
            UIContext context = new UIContext();
            TestDispatcher dispatcher = new TestDispatcher(context);
            List<string> ran = new List<string>();
            // Posting order mixes priorities; Send runs first, Normal ones in posting order,
            // Background last, and Inactive not at all.
            context.BeginInvoke(Record(ran), "background", UIContextPriority.Background);
            context.BeginInvoke(Record(ran), "normal 1", UIContextPriority.Normal);
            UIContextOperation last = context.BeginInvoke(Record(ran), "send", UIContextPriority.Send);
            // No priority given; it runs right after "normal 1", as a Normal operation would.
            context.BeginInvoke(Record(ran), "normal 2");
            context.BeginInvoke(Record(ran), "inactive", UIContextPriority.Inactive);

            dispatcher.Drain();

            Assert.Equal(new[] { "send", "normal 1", "normal 2", "background" }, ran);
            Assert.True(last.IsCompleted);
            Assert.Equal("send", last.Result);
            // The operation keeps its priority after completing.
            Assert.Equal(UIContextPriority.Send, last.Priority);
        }

        [Fact]
        public void ChangingPriorityMovesAnOperationAndInactiveWorkWaitsUntilRaised()
        {
            UIContext context = new UIContext();
            TestDispatcher dispatcher = new TestDispatcher(context);
            List<string> ran = new List<string>();
            UIContextOperation waiting = context.BeginInvoke(Record(ran), "waiting", UIContextPriority.Inactive);
            context.BeginInvoke(Record(ran), "normal", UIContextPriority.Normal);
            UIContextOperation raised = context.BeginInvoke(Record(ran), "raised", UIContextPriority.Background);

            // Raised to Render, it runs ahead of the Normal operation posted before it.
            raised.Priority = UIContextPriority.Render;
            dispatcher.Drain();
            Assert.Equal(new[] { "raised", "normal" }, ran);

            // The Inactive operation waited through the first drain and runs only once raised.
            waiting.Priority = UIContextPriority.Normal;
            dispatcher.Drain();
            Assert.Equal("waiting", ran[2]);
        }

        [Fact]
        public void AbortedOperationNeverRuns()
        {
            UIContext context = new UIContext();
            TestDispatcher dispatcher = new TestDispatcher(context);
            List<string> ran = new List<string>();
            int abortedEvents = 0;
            context.OperationAborted += delegate { abortedEvents++; };
            UIContextOperation operation = context.BeginInvoke(Record(ran), "aborted");
            context.BeginInvoke(Record(ran), "kept");

            // Only the first Abort succeeds; it raises OperationAborted once and leaves the
            // operation Inactive and not completed.
            Assert.True(operation.Abort());
            Assert.False(operation.Abort());
            dispatcher.Drain();

            Assert.Equal(new[] { "kept" }, ran);
            Assert.Equal(1, abortedEvents);
            Assert.False(operation.IsCompleted);
            Assert.Equal(UIContextPriority.Inactive, operation.Priority);
        }

        [Fact]
        public void TimeoutTriggerAbortsOnlyTheOperationsWhoseTimeHasCome()
        {
            UIContext context = new UIContext();
            TestDispatcher dispatcher = new TestDispatcher(context);
            List<string> ran = new List<string>();
            UIContextOperation soon = context.BeginInvoke(Record(ran), "soon");
            UIContextOperation later = context.BeginInvoke(Record(ran), "later");
            UIContextOperation promoted = context.BeginInvoke(Record(ran), "promoted", UIContextPriority.Background);
            soon.ScheduleAbort(new UIContextOperationTrigger(TimeSpan.FromSeconds(1)));
            promoted.SchedulePriorityChange(new UIContextOperationTrigger(TimeSpan.FromSeconds(2)), UIContextPriority.Send);
            later.ScheduleAbort(new UIContextOperationTrigger(TimeSpan.FromHours(1)));

            // At one minute "soon" (1 s) is aborted and "promoted" (2 s) is raised to Send, while
            // "later" (1 h) still waits, so a finite timeout stays pending.
            dispatcher.Dispatch.UpdatePendingWork(new UITime(TimeSpan.FromMinutes(1)), null);

            Assert.Equal(UIContextPriority.Inactive, soon.Priority);
            Assert.Equal(UIContextPriority.Send, promoted.Priority);
            Assert.False(dispatcher.Dispatch.PendingTimeout.IsInfinity);

            // At two hours "later" is aborted too, no trigger remains and the timeout is infinite;
            // only "promoted" runs.
            dispatcher.Dispatch.UpdatePendingWork(new UITime(TimeSpan.FromHours(2)), null);
            dispatcher.Drain();
            Assert.Equal(new[] { "promoted" }, ran);
            Assert.True(dispatcher.Dispatch.PendingTimeout.IsInfinity);
        }

        [Fact]
        public void WaitHandleTriggerFiresOnlyForItsHandle()
        {
            UIContext context = new UIContext();
            TestDispatcher dispatcher = new TestDispatcher(context);
            List<string> ran = new List<string>();
            ManualResetEvent signal = new ManualResetEvent(false);
            ManualResetEvent other = new ManualResetEvent(false);
            UIContextOperation operation = context.BeginInvoke(Record(ran), "cancelled");
            operation.ScheduleAbort(new UIContextOperationTrigger(signal));

            // Registering the trigger exposes its handle in PendingHandles.
            Assert.Equal(new WaitHandle[] { signal }, dispatcher.Dispatch.PendingHandles);
            // A different signaled handle leaves the operation at Normal; only its own handle
            // aborts it, after which no handles are pending.
            dispatcher.Dispatch.UpdatePendingWork(UITime.Now, other);
            Assert.Equal(UIContextPriority.Normal, operation.Priority);

            dispatcher.Dispatch.UpdatePendingWork(UITime.Now, signal);
            dispatcher.Drain();
            Assert.Empty(ran);
            Assert.Null(dispatcher.Dispatch.PendingHandles);
        }

        [Fact]
        public void OwnershipIsRefusedToAnotherThread()
        {
            UIContext context = new UIContext();
            // Entered on the test thread; the other thread must be refused by VerifyAccess with an
            // exception carrying the context, and TryEnter must return false.
            context.Enter();
            Exception refused = null;
            bool entered = true;
            RunOnOtherThread(delegate
            {
                refused = Xunit.Record.Exception(delegate { context.VerifyAccess(); });
                entered = context.TryEnter();
            });
            Assert.True(context.CheckAccess());
            Assert.Same(context, UIContext.CurrentContext);
            // After Exit the thread no longer has access, no context is current, and a second Exit
            // throws.
            context.Exit();

            Assert.IsType<UIContextAccessException>(refused);
            Assert.Same(context, ((UIContextAccessException)refused).Context);
            Assert.False(entered);
            Assert.False(context.CheckAccess());
            Assert.Null(UIContext.CurrentContext);
            Assert.Throws<UIContextAccessException>(delegate { context.Exit(); });
        }

        [Fact]
        public void EnteringASecondContextSuspendsTheFirstUntilExit()
        {
            UIContext outer = new UIContext();
            UIContext inner = new UIContext();
            using (outer.Access())
            {
                // Invoke runs the delegate at once on this thread with inner current and outer not
                // accessible, then returns its result, 21 * 2 = 42, with outer current again.
                object result = inner.Invoke(delegate(object arg)
                {
                    Assert.Same(inner, UIContext.CurrentContext);
                    Assert.False(outer.CheckAccess());
                    return (int)arg * 2;
                }, 21);

                Assert.Equal(42, result);
                Assert.True(outer.CheckAccess());
                Assert.Same(outer, UIContext.CurrentContext);
            }
        }

        [Fact]
        public void DataSlotsHoldOneValuePerContext()
        {
            UIContextDataSlot named = UIContext.AllocateNamedDataSlot("UIContextTests.named");
            // Allocating an existing name returns the same slot.
            Assert.Same(named, UIContext.AllocateNamedDataSlot("UIContextTests.named"));
            List<UIContextDataSlot> slots = new List<UIContextDataSlot> { named };
            // One more unnamed slot than MAX_SLOT_INDICES, plus the named one, so the stored
            // values go past that count.
            for (int i = 0; i < UIContextDataSlot.MAX_SLOT_INDICES + 1; i++)
                slots.Add(UIContext.AllocateDataSlot());
            UIContext first = new UIContext();
            UIContext second = new UIContext();

            using (first.Access())
            {
                foreach (UIContextDataSlot slot in slots)
                    UIContext.SetData(slot, slots.IndexOf(slot));
                using (second.Access())
                    Assert.Null(UIContext.GetData(slots[slots.Count - 1]));
                foreach (UIContextDataSlot slot in slots)
                    Assert.Equal(slots.IndexOf(slot), UIContext.GetData(slot));
            }

            // With no context entered, reading a slot throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(delegate { UIContext.GetData(named); });
            UIContext.FreeNamedDataSlot("UIContextTests.named");
            Assert.Null(UIContext.GetNamedDataSlot("UIContextTests.named"));
        }

        [Fact]
        public void ExceptionOfQueuedWorkGoesToContextException()
        {
            UIContext context = new UIContext();
            TestDispatcher dispatcher = new TestDispatcher(context);
            InvalidOperationException thrown = new InvalidOperationException("queued work failed");
            Exception seen = null;
            context.ContextException += delegate(object sender, ContextExceptionEventArgs e)
            {
                seen = e.Exception;
                // Marking the exception handled lets draining continue, so "after" still runs.
                e.Handled = true;
            };
            context.BeginInvoke(delegate { throw thrown; });
            List<string> ran = new List<string>();
            context.BeginInvoke(Record(ran), "after");

            dispatcher.Drain();

            Assert.Same(thrown, seen);
            Assert.Equal(new[] { "after" }, ran);
        }

        [Fact]
        public void UnhandledOrFilteredExceptionLeavesDoPendingWork()
        {
            UIContext context = new UIContext();
            TestDispatcher dispatcher = new TestDispatcher(context);
            context.BeginInvoke(delegate { throw new ArithmeticException(); });
            // Unhandled, the exception leaves Drain and the context is no longer entered on this
            // thread.
            Assert.Throws<ArithmeticException>(delegate { dispatcher.Drain(); });
            Assert.False(context.CheckAccess());

            bool handlerRan = false;
            context.ContextException += delegate { handlerRan = true; };
            // Setting RequestCatch false makes the exception skip the ContextException handler and
            // leave Drain.
            context.ExceptionFilter += delegate(object sender, ExceptionFilterEventArgs e) { e.RequestCatch = false; };
            context.BeginInvoke(delegate { throw new ArithmeticException(); });
            Assert.Throws<ArithmeticException>(delegate { dispatcher.Drain(); });
            Assert.False(handlerRan);
        }

        [Fact]
        public void FinalChanceHandlerTakesWhatContextExceptionLeftUnhandled()
        {
            UIContext context = new UIContext();
            TestDispatcher dispatcher = new TestDispatcher(context);
            List<string> calls = new List<string>();
            context.BeginInvoke(delegate { throw new ArithmeticException(); });
            // With no ContextException handler, the final handler takes the exception.
            context.SetFinalContextExceptionHandler(delegate(object sender, ContextExceptionEventArgs e)
            {
                calls.Add("final " + e.Exception.GetType().Name);
                e.Handled = true;
            });

            dispatcher.Drain();
            Assert.Equal(new[] { "final ArithmeticException" }, calls);

            // This handler records "context" and then throws; the expected calls show the final
            // handler still receives the original ArithmeticException, not the handler's
            // Exception.
            context.ContextException += delegate { calls.Add("context"); throw new Exception("handler failed"); };
            context.BeginInvoke(delegate { throw new ArithmeticException(); });
            dispatcher.Drain();
            Assert.Equal(new[] { "final ArithmeticException", "context", "final ArithmeticException" }, calls);
        }

        [Fact]
        public void DisposedContextRefusesWorkAndLeavesItsDispatcher()
        {
            UIContext context = new UIContext();
            TestDispatcher dispatcher = new TestDispatcher(context);
            List<string> ran = new List<string>();
            // Work posted from the Disposed event must be refused as well; nothing is left queued
            // or run.
            context.Disposed += delegate { context.BeginInvoke(Record(ran), "posted while disposing"); };

            context.Dispose();

            Assert.True(context.IsDisposed);
            Assert.Null(context.Dispatcher);
            // After disposal BeginInvoke returns null instead of an operation, and the queue
            // reports Inactive.
            Assert.Null(context.BeginInvoke(Record(ran), "refused"));
            Assert.Equal(UIContextPriority.Inactive, dispatcher.Dispatch.PendingPriority);
            Assert.Empty(ran);
        }
    }
}
