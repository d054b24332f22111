/*
 * Gives each thread an execution context and a prioritized work queue. A thread takes ownership
 * with TryEnter or Enter, which holds a monitor on _contextOwnerLock and pushes the context on a
 * thread-static stack, and it gives ownership back with Exit. CurrentContext reads the top of that
 * stack through a one-entry cache. Any thread may post work with BeginInvoke into a PriorityQueue
 * guarded by _contextInstanceLock. A dispatcher drains the queue with DoPendingWork and watches
 * PendingPriority, PendingTimeout and PendingHandles, learning of changes through
 * PendingWorkChanged. Exceptions from queued callbacks pass through RaiseExceptionFilter and
 * RaiseContextException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Permissions;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Threading;
using MS.Utility;

namespace System.Threading
{

    /// <summary>
    /// UIContext Class
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)] 
    [Guid("97115D96-2E17-49dc-BC39-7A354715A801")]
    [ComVisibleAttribute(true)]
    public sealed class UIContext : IDisposable
    {
        /// Static accessor to get at the context on the top of the top of the TLS stack of contexts
        [ThreadStatic] static private Stack      _contextStack; 
        /// <summary>
        /// One cache shared by every thread, unlike the thread-static stack above it.
        /// CurrentContext returns it only when its _currentThread is the calling thread. Otherwise
        /// CurrentContext falls back to the calling thread's own stack and overwrites the cache, so
        /// threads that alternate keep replacing each other's entry.
        /// </summary>
        static private UIContext                 _cachedCurrentContext;

        // _contextSharedLock must be taken before _contextInstanceLock to avoid deadlocks
        static private object _contextSharedLock = new object();    

        /// Collection of named data slots for the context type, shared across all threads and contexts
        static Hashtable          _namedSlots       =  new Hashtable();

        /// List of context registered with the context type, shared across all threads
        static ArrayList          _contexts         =  new ArrayList(); 

        /// List of context services registered with the context type, shared across all threads
        static ArrayList          _serviceFactories =  new ArrayList(); 

        /// possible ways to handle application exceptions
        enum  ExceptionAction
        {
            /// <summary>
            /// No policy chosen yet. The first RaiseExceptionFilter call that reaches the
            /// default-handling path picks one of the other two values and stores it in the static
            /// field, so one choice then holds for every context.
            /// </summary>
            Uninitialized       = 0,
            /// <summary>
            /// Leaves catchException true, so WrappedDoWork catches the exception and hands it to
            /// RaiseContextException.
            /// </summary>
            ShowDefaultUI       = 1,
            /// <summary>
            /// Makes RaiseExceptionFilter return false, so the exception is not caught and keeps
            /// propagating out of DoPendingWork.
            /// </summary>
            UseJitDebugging     = 2,
        };

        /// <summary>
        /// Static and written without a lock, so the first context to need an exception policy sets
        /// it for all contexts.
        /// </summary>
        static ExceptionAction    _exceptionAction  = ExceptionAction.Uninitialized;

        /// Number of data slots kept in the fast local storage array
        private const int FastLocalStorageSize = 32;

        /// <summary>
        /// Backing delegates for the events below. The add and remove accessors are
        /// MethodImplOptions.Synchronized, so they lock on this instance. The raisers test the
        /// field and invoke it without taking any lock.
        /// </summary>
        private EventHandler                  _disposedEventHandler;
        private EventHandler                  _operationInitiatedEventHandler;
        private EventHandler                  _operationInvokedEventHandler;
        private EventHandler                  _operationPriorityChangedEventHandler;
        private EventHandler                  _operationCompletedEventHandler;
        private EventHandler                  _operationAbortedEventHandler;
        /// <summary>
        /// Its handlers report through _exceptionFilterEventArgs.RequestCatch whether an exception
        /// from a queued operation should be caught; RaiseExceptionFilter reads that flag back
        /// after the call.
        /// </summary>
        private ExceptionFilterEventHandler   _exceptionFilterEventHandler;
        private ContextExceptionEventHandler  _contextExceptionEventHandler;
        private EventHandler                  _pendingWorkChangedEventHandler;

        /// <summary>
        /// Owner thread. TryEnter sets it, and so does Exit for the context that becomes top of the
        /// stack again. When the same thread enters a second context, this one's owner is set to
        /// null until Exit returns to it. CheckAccess compares against it, and CurrentContext uses
        /// it to validate the shared cache.
        /// </summary>
        internal Thread                       _currentThread;
        private string                        _name;
        /// <summary>
        /// Final-chance handler, set by SetFinalContextExceptionHandler. RaiseContextException
        /// calls it when no ContextException handler marked the exception handled. Its presence
        /// alone also makes RaiseExceptionFilter start out willing to catch.
        /// </summary>
        private ContextExceptionEventHandler  _finalContextException;
        /// <summary>
        /// One args object reused for every exception this context raises. Initialize overwrites it
        /// before each raise, so a handler that keeps a reference sees the next exception's data
        /// later.
        /// </summary>
        private ContextExceptionEventArgs     _contextExceptionEventArgs;
        private ExceptionFilterEventArgs      _exceptionFilterEventArgs;
        /// <summary>
        /// DoPendingWork compares _renderID with _responseID. When they differ and little work
        /// remains, it logs a response trace and copies _renderID into _responseID, so each new id
        /// is reported once.
        /// </summary>
        private int                           _renderID;
        private int                           _responseID;
        /// <summary>
        /// Moved forward only by Dispose: Undisposed, Disposing, QueueDisabled, Disposed.
        /// BeginInvoke still accepts work while Disposing. SetData and GetData refuse only
        /// Disposed.
        /// </summary>
        private UIContextDisposedState        _disposedState;
        /// <summary>
        /// Link to the dispatcher. The ContextDispatch setter allows one non-null value at a time,
        /// and Dispose uses it to unregister.
        /// </summary>
        private UIContextDispatch             _contextDispatch;
        /// <summary>
        /// Opaque values exposed through Reserved0 to Reserved2. Nothing in this class reads them.
        /// </summary>
        private object                        _reserved0;
        private object                        _reserved1;
        private object                        _reserved2;

        /// <summary>
        /// Guards _queue, _disposedState, _name and the storage references. Where both locks are
        /// needed, _contextSharedLock is taken first, as the constructor and Dispose do.
        /// </summary>
        private object                        _contextInstanceLock = new object();
        /// <summary>
        /// Pending operations keyed by an int priority. Dispose sets it to null, so every method
        /// that uses it tests for null under _contextInstanceLock.
        /// </summary>
        private PriorityQueue                 _queue               = new PriorityQueue();
        /// <summary>
        /// Monitor held by the owning thread from TryEnter until Exit. Monitors are reentrant, so
        /// one thread may enter the same context more than once, and each entry needs its own Exit.
        /// </summary>
        private object                        _contextOwnerLock    = new object();
        /// <summary>
        /// A slot whose SlotIndex is below FastLocalStorageSize lives here at that index; other
        /// slots go to _slowLocalStorage keyed by the slot object. For example, index 5 uses
        /// _fastLocalStorage[5] and index 40 uses a hashtable entry.
        /// </summary>
        private object[]                      _fastLocalStorage    = new object[FastLocalStorageSize];
        private Hashtable                     _slowLocalStorage    = new Hashtable();

        #region constructor
            
        //------------------------------------------------------
        //
        //  Constructors
        //
        //------------------------------------------------------

        /// <summary>
        /// Constructs a new UIContext instance.
        /// </summary>
        /// <remarks>
        /// A newly constructed context is in the queue enabled state.   That is,
        /// the BeginInvoke methods are valid.
        /// </remarks>
        public UIContext()
        {
            // Holding the shared lock covers the add to the static _contexts list and the read of
            // the static _serviceFactories list. BeginInvoke then takes _contextInstanceLock
            // inside it, which keeps the shared-then-instance order.
            lock ( _contextSharedLock )
            {
                //
                //  Locking order: _contextLock <<< _contextInstanceLock
                //

                _contexts.Add(this);

                // iMax is read once, before the loop. With three registered factories, three
                // RegisterService operations are queued, all at Send priority.
                int i    = 0;
                int iMax = _serviceFactories.Count; 
                
                while(i < iMax)
                {
                    UIContextServiceFactory factory = (UIContextServiceFactory) _serviceFactories[i];

                    // Each factory travels as the arg of its own operation. Its Invoke runs only
                    // when the queue is drained or the operation otherwise executes, not inside
                    // this constructor.
                    UIContextOperationDelegate operation = new UIContextOperationDelegate(RegisterService);
                    BeginInvoke(operation, factory, UIContextPriority.Send); // see comments in RegisterService for priority explanation.

                    // On to the next one
                    i++;
                }
            }

            // Both args objects are bound to this context once. RaiseExceptionFilter and
            // RaiseContextException reinitialize them for each exception instead of allocating new
            // ones.
            _contextExceptionEventArgs = new ContextExceptionEventArgs( this );
            _exceptionFilterEventArgs = new ExceptionFilterEventArgs( this );
        }

        #endregion constructor

        #region destructor
    
        /// <summary>
        /// Disposes the context and removes it from the list of contexts.
        /// </summary>
        public void Dispose()
        {
            // The whole teardown runs inside Access(). A second Dispose finds a state other than
            // Undisposed and does nothing.
            using( Access() )
            {
                if( _disposedState == UIContextDisposedState.Undisposed )
                {
                    // Disposing still lets BeginInvoke queue work, so Disposed handlers can post
                    // final operations.
                    lock (_contextInstanceLock)
                    {
                        // Stop accepting new operations
                        _disposedState = UIContextDisposedState.Disposing;
                    }

                    // Raise a final event to allow context users to clean up any remaining state.
                    if (_disposedEventHandler != null)
                    {
                        // Handlers run while the queue, the storage and the dispatcher link are
                        // all still in place.
                        _disposedEventHandler(this, EventArgs.Empty);
                    }

                    // From QueueDisabled on, BeginInvoke returns null instead of creating an
                    // operation, so nothing new can be queued while the dispatcher lets go.
                    lock (_contextInstanceLock)
                    {
                        // Make sure queue is disabled (while inside of a lock)
                        _disposedState = UIContextDisposedState.QueueDisabled;
                    }

                    // Unregistering after the queue is closed means no new operation can arrive
                    // for the dispatcher to see once it has dropped this context.
                    if (_contextDispatch != null) // No need to lock
                    {
                        _contextDispatch.Dispatcher.UnregisterContext(this); // Now that the queue is disabled, lock should not be taken
                    }

                    // There can't be any new operations after this point

                    lock (_contextInstanceLock)
                    {
                        // Make sure future calls get turned down (while inside of a lock)
                        _disposedState = UIContextDisposedState.Disposed;
                    }

                    //
                    //  Locking order: _contextLock <<< _contextInstanceLock
                    //
                    lock (_contextSharedLock)
                    {
                        // Taken without _contextInstanceLock held, so the shared-then-instance
                        // lock order is kept.
                        _contexts.Remove(this); // OK, not inside of a lock, in Dispatcher.UnregisterContext
                    }

                    lock (_contextInstanceLock)
                    {
                        // With the queue gone, PendingPriority reports Inactive, PendingTimeout
                        // Infinity and PendingHandles null. _SetPriority, SetTrigger,
                        // ClearTriggers, _Abort and DoPendingWork then do nothing, and SetData and
                        // GetData are already refused by the Disposed state.
                        _queue            = null;
                        _slowLocalStorage = null;
                        _fastLocalStorage = null; 
                    }
                }
            }
        }
        #endregion destructor

        #region public events
        //-----------------------------------------------------
        //
        //  Public events
        //
        //-----------------------------------------------------

        /// <summary>
        /// Occurs when Dispose is called to remove the context from the list of contexts.
        /// </summary>
        public event EventHandler Disposed
        {
            // Synchronized accessors lock on the context instance itself, so handler changes from
            // several threads are serialized with each other, though not with the lock-free raise.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                _disposedEventHandler += value;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                _disposedEventHandler -= value;
            }
        }

        /// <summary>
        /// Occurs when BeginInvoke is called to request an UIContextOperation object.
        /// </summary>
        public event EventHandler OperationInitiated
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                // Raised by BeginInvoke after the operation is queued and the lock is released,
                // with the operation as sender. It is not raised for a refused call.
                _operationInitiatedEventHandler += value;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                _operationInitiatedEventHandler -= value;
            }
        }

        /// <summary>
        /// Occurs when a queued operation is invoked (that is, called back).
        /// </summary>
        public event EventHandler OperationInvoked
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                // Raised by DoPendingWork before the callback runs, with the operation as sender.
                _operationInvokedEventHandler += value;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                _operationInvokedEventHandler -= value;
            }
        }

        /// <summary>
        /// Occurs when the priority of a queued operation is changed.
        /// </summary>
        public event EventHandler OperationPriorityChanged
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                // Raised by _SetPriority only when the item was still queued and the queue still
                // existed.
                _operationPriorityChangedEventHandler += value;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                _operationPriorityChangedEventHandler -= value;
            }
        }

        /// <summary>
        /// Occurs when a queued operation is successfully completed.
        /// </summary>
        public event EventHandler OperationCompleted
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                // Raised after WrappedDoWork returns. It is skipped when the exception is
                // rethrown.
                _operationCompletedEventHandler += value;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                _operationCompletedEventHandler -= value;
            }
        }

        /// <summary>
        /// Occurs when a queued operation is aborted due to an UIContextTrigger, often being
        /// aborted by the user.
        /// </summary>
        public event EventHandler OperationAborted
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                // Raised by _Abort only when it actually removed the item from the queue.
                _operationAbortedEventHandler += value;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                _operationAbortedEventHandler -= value;
            }
        }

        /// <summary>
        /// Occurs when a context's operation throws an exception.
        /// </summary>
        public event ExceptionFilterEventHandler ExceptionFilter
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                // Handlers receive the current catch decision and may change it through
                // RequestCatch; exceptions they throw are swallowed.
                _exceptionFilterEventHandler += value;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                _exceptionFilterEventHandler -= value;
            }
        }

        /// <summary>
        /// Occurs when a context's operation throws an exception.
        /// </summary>
        public event ContextExceptionEventHandler ContextException
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                // Having any handler makes RaiseExceptionFilter start out willing to catch. A
                // handler sets Handled to stop the rethrow.
                _contextExceptionEventHandler += value;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                _contextExceptionEventHandler -= value;
            }
        }
        #endregion public events

        #region public static methods

        //-----------------------------------------------------
        //
        //  Public static methods
        //
        //-----------------------------------------------------

        /// <summary>
        /// Allocates an unnamed data slot on all contexts.
        /// </summary>
        public static UIContextDataSlot AllocateDataSlot()
        {
            // The UIContextDataSlot constructor runs under the shared lock, so slot creation is
            // serialized with named-slot changes. A slot works on every context, because SetData
            // and GetData index the current context's storage with it.
            UIContextDataSlot slot;

            lock (_contextSharedLock)
            {
                slot = new UIContextDataSlot();
            }

            return slot;
        }

        /// <summary>
        /// Allocates a named data slot on all contexts, or returns the existing slot with that name.
        /// </summary>
        public static UIContextDataSlot AllocateNamedDataSlot(string name)
        {
            UIContextDataSlot slot = null;

            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            lock (_contextSharedLock)
            {
                // GetNamedDataSlot locks _contextSharedLock again. The monitor is reentrant, so
                // this does not block, and lookup plus insert happen as one step. Two callers with
                // the same name therefore get the same slot.
                slot = GetNamedDataSlot(name);

                if (slot == null)
                {
                    slot = new UIContextDataSlot();
                    // A name that already exists returns its slot instead of replacing it.
                    _namedSlots[name] = slot;
                }
            }

            return slot;
        }

        /// <summary>
        /// Eliminates the association between a name and a slot for all contexts.
        /// </summary>
        public static void FreeNamedDataSlot(string name)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            lock (_contextSharedLock)
            {
                // Only the name mapping goes away. A slot already handed out stays usable with
                // SetData and GetData, and a later AllocateNamedDataSlot with the same name
                // creates a different slot.
                _namedSlots.Remove(name);
            }
        }

        /// <summary>
        /// Looks up a named data slot.
        /// </summary>
        public static UIContextDataSlot GetNamedDataSlot(string name)
        {
            UIContextDataSlot slot = null;

            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            lock (_contextSharedLock)
            {
                // An unknown name yields null, because the Hashtable indexer returns null for a
                // missing key.
                slot = (UIContextDataSlot)_namedSlots[name];
            }

            return slot;
        }

        /// <summary>
        /// Sets the data in the specified slot of the current context.
        /// </summary>
        public static void SetData(UIContextDataSlot slot, object data)
        {
            if (slot == null)
            {
                throw new ArgumentNullException("slot");
            }

            // Data goes to whichever context the calling thread has on top of its stack, not to a
            // chosen context object.
            UIContext context = CurrentContext;

            if (context == null)
            {
                throw new InvalidOperationException(SR.Get(SRID.ThreadWithoutContext));
            }

            // Only Disposed is refused. During Disposing and QueueDisabled the storage is still in
            // place.
            if (context._disposedState == UIContextDisposedState.Disposed)
            {
                throw new ObjectDisposedException(null, SR.Get(SRID.ContextDisposed));
            }

            // SlotIndex 31 is stored in the array, while SlotIndex 32 falls through to the
            // hashtable keyed by the slot object.
            if (slot.SlotIndex < FastLocalStorageSize)
            {
                context._fastLocalStorage[slot.SlotIndex] = data;
                return;
            }

            context._slowLocalStorage[slot] = data;
        }

        /// <summary>
        /// Retrieves the data in the specified slot of the current context.
        /// </summary>
        public static object GetData(UIContextDataSlot slot)
        {
            if (slot == null)
            {
                throw new ArgumentNullException("slot");
            }

            UIContext context = CurrentContext;

            if (context == null)
            {
                throw new InvalidOperationException(SR.Get(SRID.ThreadWithoutContext));
            }

            if (context._disposedState == UIContextDisposedState.Disposed)
            {
                throw new ObjectDisposedException(null, SR.Get(SRID.ContextDisposed));
            }

            if (slot.SlotIndex < FastLocalStorageSize)
            {
                // An unset fast slot reads as null, the same as a missing hashtable key.
                return context._fastLocalStorage[slot.SlotIndex];
            }

            return context._slowLocalStorage[slot];
        }
        #endregion public static methods

        #region public methods        

        //-----------------------------------------------------
        //
        //  Public methods
        //
        //-----------------------------------------------------

        /// <summary>
        /// Returns true if the current thread owns the context.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public bool CheckAccess()
        {
            // True only while the calling thread has entered this context and it is the top of
            // that thread's stack, because entering another context clears this one's owner until
            // Exit returns to it.
            return _currentThread == Thread.CurrentThread;
        }

        /// <summary>
        /// Throws an UIContextAccessException if the current thread does not own the context.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public void VerifyAccess()
        {
            if (!CheckAccess())
            {
                // The exception carries both the calling thread and this context so a handler can
                // tell which access failed.
                UIContextAccessException exception = new UIContextAccessException();
                exception.Thread = Thread.CurrentThread;
                exception.Context = this;
                throw exception;
            }
        }

        /// <summary>
        /// Enqueues a call back delegate to be called within this context.
        /// </summary>
        /// <param name="callback">The delegate to be called back</param>
        /// <param name="arg">The argument to be passed to the delegate on callback (see UIContextOperationDelegate)</param>
        /// <param name="priority">The priority to place on the queued operation</param>
        /// <returns>An operation object that may be used to query and control the operation.</returns>
        public UIContextOperation BeginInvoke(UIContextOperationDelegate callback, object arg, UIContextPriority priority)
        {
            UIContextOperation operation = null;
            bool promotePriority = false;
 
            if( callback == null )
            {
                throw new ArgumentNullException( "callback" );
            }

            lock( _contextInstanceLock )
            {
                // Work is accepted while Undisposed or Disposing and refused from QueueDisabled
                // on. A refused call returns null and raises no events.
                if( _disposedState != UIContextDisposedState.QueueDisabled &&      // _disposedState is "changing"
                    _disposedState != UIContextDisposedState.Disposed )            // _disposedState is "changed"
                {
                    // Create the operation object and enqueue it
                    operation = new UIContextOperation(this, callback, arg);

                    // Item ties the operation to its queue entry. _GetPriority, _SetPriority,
                    // SetTrigger, ClearTriggers and _Abort test Item.Chain to tell whether it is
                    // still queued.
                    operation.Item = _queue.Enqueue(operation, (int)priority);

                    // Only priorities above Inactive notify the dispatcher. An Inactive operation
                    // waits in the queue without waking it until its priority is raised.
                    if (priority > UIContextPriority.Inactive)
                        promotePriority = true;
                }
            }

            // Assume that the callee can be in this method concurrently
            if( operation != null )
            {
                // Tracing and the Initiated event run after the lock is released, so handlers may
                // call back into this context.
                if (EventTrace.IsEnabled(EventTrace.Flags.performance, EventTrace.Level.normal))
                {
                    EventTrace.EventProvider.TraceEvent(EventTrace.CONTEXTQUEUEGUID, EventTrace.Event.Reserved0, 701, (int)priority, 
                        operation.Name()); //client thread context posting an operation to the dispatcher thread.
                }

                if (_operationInitiatedEventHandler != null)
                {
                    _operationInitiatedEventHandler(operation, EventArgs.Empty);
                }
            }

            // Notifies the dispatcher so it can re-read PendingPriority and the other pending
            // properties.
            if (promotePriority)
            {
                this.OnPendingWorkChanged();
            }

            return operation;
        }

        /// <summary>
        /// Described by UIContextOperationDelegate, defaults to normal priority
        /// </summary>
        public UIContextOperation BeginInvoke(UIContextOperationDelegate callback, object arg)
        {
            // Defaults to Normal, unlike Invoke, which defaults to Send.
            return BeginInvoke(callback, arg, UIContextPriority.Normal);
        }
        /// <summary>
        /// Described by UIContextOperationDelegate, defaults to normal priority and no argument.
        /// </summary>
        public UIContextOperation BeginInvoke(UIContextOperationDelegate callback)
        {
            // The callback receives null as its arg.
            return BeginInvoke(callback, null);
        }

        /// <summary>
        /// Invokes a callback delegate.  This method is just a wrapper, which accesses
        /// the context, invokes the callback, and then releases access to the context.
        /// So the callback is invoked in this context from the thread that calls Invoke,
        /// and nowhere else.
        /// </summary>
        /// <param name="callback">The delegate to be called back</param>
        /// <param name="arg">The argument that will be passed back to the callback as "arg"</param>
        /// <param name="priority">The priority of the operation.</param>
        /// <returns>The result of invoking the delegate.</returns>
        public object Invoke(UIContextOperationDelegate callback, object arg, UIContextPriority priority)
        {
            // priority is not used. The callback runs synchronously on the calling thread,
            // bypassing the queue and the operation events.
            if( callback == null )
            {
                throw new ArgumentNullException( "callback" );
            }

            // Invokes the callback.  This method is just a wrapper, which accesses
            // the context, invokes the callback, and then releases access to the context.
            // So the callback is invoked in this context from the thread that calls Invoke,
            // and nowhere else.   
            
            object result = null;

            // UIContextAccess is disposed even when the callback throws. The exception then goes
            // straight to the caller and does not pass through ExceptionFilter or
            // ContextException, which are consulted only for queued work.
            using( UIContextAccess contextAccess = new UIContextAccess(this) )
            {
                result = callback(arg);
            }

            return result;
        }

        public object Invoke(UIContextOperationDelegate callback, object arg)
        {
            // Send is passed on but has no effect on how Invoke runs the callback.
            return Invoke(callback, arg, UIContextPriority.Send);
        }

        public object Invoke(UIContextOperationDelegate callback)
        {
            return Invoke(callback, null);
        }

        /// <summary>
        /// Attempt to make the context the executing context for the current thread with the requested capabilities.
        /// </summary>
        /// <param name="priority">The requested priority.</param>
        /// <param name="timeout">The amount of time to wait to aquire the context.</param>
        /// <returns>True if the context was aquired, false if the timeout expires.</returns>
        public bool TryEnter(UIContextPriority priority, TimeSpan timeout)
        {
            // Only Send is accepted. Any other priority throws before any lock is taken.
            if (priority != UIContextPriority.Send)
                throw new NotImplementedException();

            // TimeSpan.Zero returns at once, while TimeSpan.FromMilliseconds(Timeout.Infinite),
            // which is -1 ms, waits without limit.
            if (Monitor.TryEnter(_contextOwnerLock, timeout))
            {
                // The context that was current on this thread gives up its owner, so CheckAccess
                // on it returns false until Exit pops back to it. Its monitor stays held by this
                // thread.
                UIContext previousContext = CurrentContext;
                if (previousContext != null)
                    previousContext._currentThread = null;

                _currentThread = Thread.CurrentThread;

                // Manage TLS stack of contexts
                if (_contextStack == null)
                {
                    // Created lazily per thread. Exit sets it back to null once it is empty.
                    _contextStack = new Stack();
                }             

                // Entering the same context again pushes it a second time, matching the reentrant
                // monitor count, so each push needs its own Exit.
                _contextStack.Push(this);

                return true;
            }
            return false;
        }

        /// <summary>
        /// Attempt to make the context the executing context for the current thread with the requested capabilities.
        /// </summary>
        /// <returns>True if the context was aquired, false if the timeout expires. UIContextPriority.Send is the only supported priority, and TimeSpan.Zero is specified by default.</returns>
        public bool TryEnter()
        {
            // Zero wait: returns false immediately if another thread holds the context.
            return TryEnter(UIContextPriority.Send, TimeSpan.Zero);
        }

        /// <summary>
        /// Make the context the executing context for the current thread with the requested capabilities.
        /// </summary>
        /// <param name="priority">The requested priority.</param>
        public void Enter(UIContextPriority priority)
        {
            // With an infinite wait the result cannot be false, so it is ignored. A priority other
            // than Send still throws.
            TryEnter(priority, TimeSpan.FromMilliseconds(Timeout.Infinite));
        }

        /// <summary>
        /// Make the context the executing context for the current thread. UIContextPriority.Send is the only supported priority. 
        /// </summary>
        public void Enter()
        {
            Enter(UIContextPriority.Send);
        }

        /// <summary>
        /// Cease being a context's executing context for the current thread.
        /// </summary>
        public void Exit()
        {
            // Passes only on the owning thread with this context on top of its stack. Calling Exit
            // on a lower context throws.
            VerifyAccess();
            
            _currentThread = null;

            // Manage TLS stack of contexts
            _contextStack.Pop();

            // An empty stack is released, and CurrentContext then returns null for this thread.
            if (_contextStack.Count == 0)
            {
                _contextStack = null;
            }
            else
            {
                // Reference the newly-executing context
                UIContext newContext = (UIContext)_contextStack.Peek();

                // The context underneath becomes owned by this thread again, undoing what TryEnter
                // did to it.
                newContext._currentThread = Thread.CurrentThread;

            }
            // The monitor is released last, after _currentThread is cleared, so the next thread to
            // acquire it finds no stale owner.
            Monitor.Exit(_contextOwnerLock);
        }

        /// <summary>
        /// Access is an IDisposeable object that can be used in a using statement to
        /// temporarily access a context.
        /// </summary>
        /// <example>
        ///     using (Context.Access()) {...}
        /// </example>
        public IDisposable Access()
        {
            // Meant for a using block, so the access ends when the block exits, including by
            // exception.
            return new UIContextAccess(this);
        }

        /// <summary>
        /// Access is an IDisposeable object that can be used in a using statement to
        /// temporarily access a context.
        /// </summary>
        /// <example>
        ///     using (Context.Access()) {...}
        /// </example>
        public IDisposable Access(UIContextPriority priority)
        {
            return new UIContextAccess(this, priority);
        }

        /// <summary>
        /// Not supported; verifies access to the context and then throws.
        /// </summary>
        public void PinDispatcherThread()
        {
            // Access is checked first, so a caller that does not own the context gets
            // UIContextAccessException rather than NotImplementedException.
            VerifyAccess();            
            throw new NotImplementedException();
        }
       

        /// <summary>
        /// Returns true if the code has started to execute on the context's owner thread.
        /// </summary>
        public bool IsDispatcherThread
        {
            get
            {
                // Non-owners get an exception before the dispatcher is asked.
                VerifyAccess();

                bool isDispatcherThread = false;

                if (_contextDispatch != null)
                {
                    UIDispatcher dispatcher = _contextDispatch.Dispatcher;

                    // False when no dispatcher is attached; otherwise the dispatcher decides for
                    // this thread and context.
                    if (dispatcher != null)
                        isDispatcherThread = dispatcher.IsDispatcherThread(Thread.CurrentThread, this);
                }

                return isDispatcherThread;
            }
        }
        #endregion public methods        

        #region public properties
        //-----------------------------------------------------
        //
        //  Public properties
        //
        //-----------------------------------------------------
        /// <summary>
        /// Retrieves the context that is associated with the current thread.
        /// </summary>
        static public UIContext CurrentContext
        {
            // Fast path returns the shared cache when its owner is the calling thread. For
            // example, T1 enters A and reads (cache A), then T2 enters B and reads (cache B). T1's
            // next read finds B owned by T2, falls back to its own stack, finds A and caches it
            // again.
            get
            {
                // First look at the cached context
                UIContext contextFromTLS = _cachedCurrentContext;

                // If the cached context is null, try to find one, otherwise
                // double-check that the cached context is owned by us
                if (contextFromTLS == null || contextFromTLS._currentThread != Thread.CurrentThread)
                {
                    // If no context has been cached for the current thread, check the TLS stack
                    if (_contextStack != null && _contextStack.Count > 0)
                    {
                        // The top is the context entered last, and its owner is expected to be the
                        // calling thread, as TryEnter and Exit arrange.
                        contextFromTLS = (UIContext)_contextStack.Peek();
                        if (contextFromTLS != null)
                        {
                            // If the new current context is on the TLS stack, but is not owned 
                            // by the current thread, something is very wrong
                            if (contextFromTLS._currentThread != Thread.CurrentThread)
                            {
                                // Both threads are named in the message, and a null thread is
                                // printed as <null> instead of failing.
                                string message = "The context at the top of the TLS stack of contexts is not owned by the current thread.";
                                message += " The current thread is " + (Thread.CurrentThread != null ? Thread.CurrentThread.ToString() : "<null>");
                                message += " The owner thread of the context is " + (contextFromTLS._currentThread != null ? contextFromTLS._currentThread.ToString() : "<null>");

                                throw new InvalidOperationException(message);
                            }

                            _cachedCurrentContext = contextFromTLS;
                        }
                    }
                    else
                    {
                        // No stack or an empty one means this thread has entered nothing. The
                        // shared cache is left as it was.
                        contextFromTLS = null;
                    }
                }

                return contextFromTLS;
            }
        }

        /// <summary>
        /// Returns true once the context has been disposed.
        /// </summary>
        public bool IsDisposed
        {
            get
            {
                // False during Disposing and QueueDisabled, even though BeginInvoke already
                // refuses work in QueueDisabled.
                return _disposedState == UIContextDisposedState.Disposed;
            }
        }

        /// <summary>
        /// The dispatcher the context is registered with, or null.
        /// </summary>
        public UIDispatcher Dispatcher
        {
            get
            {
                UIDispatcher dispatcher = null;

                if (_contextDispatch != null)
                {
                    // Read without a lock. Null when no dispatcher has registered or after it has
                    // been cleared.
                    dispatcher = _contextDispatch.Dispatcher;
                }

                return dispatcher;
            }
        }

        /// <summary>
        /// The render id used when reporting response metrics.
        /// </summary>
        public int ResponseId
        {
            get
            {
                // Reads and writes _renderID. DoPendingWork compares that value with _responseID
                // to decide when to log a response metric.
                return _renderID;
            }
            set
            {
                _renderID = value;
            }
        }

        /// <summary>
        /// The name of the context
        /// </summary>
        public string Name
        {
            get
            {    
                string localName;
                // The read and the write both take _contextInstanceLock, which serializes them
                // with queue and state changes.
                lock (_contextInstanceLock)
                {
                    localName = _name;
                }
               return localName; 
            }
            set
            {
                lock (_contextInstanceLock)
                {
                    _name = value;
                }
            }
        }

        /// <summary>
        /// The final-chance exception handler, should an exception go uncaught in this context's handling.
        /// </summary>
        public void SetFinalContextExceptionHandler(ContextExceptionEventHandler finalContextExceptionHandler)
        {
            // Replaces any earlier handler rather than combining with it. Passing null removes it,
            // and RaiseContextException then rethrows whatever ContextException leaves unhandled.
            _finalContextException = finalContextExceptionHandler;
        }
        #endregion public properties

        #region public internal

        /// <summary>
        /// ContextDispatch
        /// </summary>
        internal UIContextDispatch ContextDispatch
        {
            get
            {
                return _contextDispatch;
            }
            set
            {
                // A second non-null value throws while one is set, but null is always accepted.
                // For example, setting D1 succeeds, setting D2 throws, setting null succeeds, and
                // D2 can then be set.
                if (value != null && _contextDispatch != null)
                    throw new InvalidOperationException(SR.Get(SRID.ContextAlreadyRegisteredWithADispatcher));

                _contextDispatch = value;
            }
        }

        /// When Enqueue, Abort, Promote, retarget triggers is called, PendingWorkChanged is called.
        internal event EventHandler PendingWorkChanged
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                // Raised by BeginInvoke for priorities above Inactive, by UpdatePendingWork when a
                // trigger promoted an item, and by every DoPendingWork call. The sender is the
                // context.
                _pendingWorkChangedEventHandler += value;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                _pendingWorkChangedEventHandler -= value;
            }
        }

        internal UIContextPriority PendingPriority
        {
            get
            {
                // Inactive after Dispose. Otherwise the queue's highest priority is cast back to
                // the enum.
                UIContextPriority ret = UIContextPriority.Inactive;

                lock (_contextInstanceLock)
                {
                    if (_queue != null)
                        ret = (UIContextPriority)_queue.MaxPriority;
                }

                return ret;
            }
        }

        internal UITime PendingTimeout
        {
            get
            {
                // Infinity means no deadline; it is also returned after Dispose.
                UITime ret = UITime.Infinity;

                lock(_contextInstanceLock)
                {
                    if (_queue != null)
                        ret = _queue.NearestDeadline;
                }
                
                return ret;
            }
        }

        internal WaitHandle[] PendingHandles
        {
            get
            {
                // Null after Dispose. Otherwise it is whatever array the queue reports.
                WaitHandle[] ret = null;

                lock(_contextInstanceLock)
                {
                    if (_queue != null)
                        ret = _queue.PendingHandles;
                }

                return ret;
            }
        }
        #endregion public internal

        #region public internal methods

        /// <summary>
        /// The dispatcher reports an expired time or a signaled handle. The queue applies triggers
        /// under the lock, and the event is raised only after the lock is released.
        /// </summary>
        internal void UpdatePendingWork(UITime expiration, WaitHandle handle)
        {
            bool promotedTrigger = false;

            lock (_contextInstanceLock)
            {
                if( _queue != null )
                {
                    promotedTrigger = _queue.ProcessTriggers(expiration, handle);
                }
            }

            // If there has been a change in priority of an interrupting item, we need to notify the Dispatcher
            // so that it can readjust its listener set
            if (promotedTrigger)
                OnPendingWorkChanged();
        }

        internal void DoPendingWork(UIContextPriority minimumPriority)
        {
            UIContextOperation operation = null;
            int priority = 0;

            // Dequeue and invoke any operation, with a priority >= the filter

            lock ( _contextInstanceLock )
            {
                if (_queue != null)
                {
                    // The queue maximum before dequeuing, used only for the start trace. It can
                    // exceed minimumPriority.
                    priority = _queue.MaxPriority;
                    // Null when nothing at or above minimumPriority is queued, or when the queue
                    // is gone.
                    operation = _queue.Dequeue(minimumPriority);
                }
            }

            // Raised on every call, even when nothing was dequeued, so the dispatcher re-reads
            // what remains.
            OnPendingWorkChanged();

            if( operation != null )
            {
                if (_operationInvokedEventHandler != null)
                {
                    _operationInvokedEventHandler(operation, EventArgs.Empty);
                }

                // Can't traceevents under lock
                bool reqResponseMetricsPending = false;
                // The flag remembers that the start event was written, so the end event and
                // metrics are written only in that case.
                if (EventTrace.IsEnabled(EventTrace.Flags.performance, EventTrace.Level.normal))
                {
                    //dispatcher thread dequing work.
                    EventTrace.EventProvider.TraceEvent(EventTrace.CONTEXTDISPATCHGUID, EventTrace.Event.Reserved1, 602, priority, operation.Name());

                    reqResponseMetricsPending = true;
                }

                //
                //  Call back the delegate
                //
                WrappedDoWork(operation);

                if (reqResponseMetricsPending)
                {
                    EventTrace.EventProvider.TraceEvent(EventTrace.CONTEXTDISPATCHGUID, EventTrace.Event.Reserved2, 602);
                    
                    //if context has rendered (i.e. _renderID != _responseID) but there might be work pending, log the response metric now
                    if (_responseID != _renderID && PendingPriority <= UIContextPriority.Render) //time = (renderID != responseID)
                    {
                        _responseID = _renderID; //guard the trace call using the changer.
                        EventTrace.EventProvider.TraceEvent(EventTrace.RESPONSEGUID, EventTrace.Event.Reserved0, 802, GetHashCode(), _renderID); //self reporting system metric
                    }

                    // Fires when nothing above Background remains, including when the queue is
                    // empty and PendingPriority reports Inactive.
                    if (PendingPriority <= UIContextPriority.Background) //time = (after last render priority)
                    {
                        EventTrace.EventProvider.TraceEvent(EventTrace.INFOGUID, EventTrace.Event.Reserved0, 102); //self reporting system metric
                    }
                }

                // Skipped when WrappedDoWork rethrows, so Completed means the callback returned or
                // its exception was handled.
                if (_operationCompletedEventHandler != null)
                {
                    _operationCompletedEventHandler(operation, EventArgs.Empty);
                }
            }
        }

        internal UIContextPriority _GetPriority(UIContextOperation operation)
        {
            UIContextPriority priority;
            
            lock( _contextInstanceLock )
            {
                // A null Chain is reported as Inactive. Unlike the other operation methods, this
                // one does not test _queue, so it still answers after Dispose.
                if (operation.Item.Chain != null)
                {
                    priority = (UIContextPriority)operation.Item.Chain.Priority;
                }
                else
                {
                    priority = UIContextPriority.Inactive;
                }
            }

            return priority;
        }

        internal void _SetPriority(UIContextOperation operation, UIContextPriority priority)
        {
            bool priorityUpdated = false;

            lock (_contextInstanceLock)
            {
                // An operation that is no longer queued, or a disposed context, leaves the
                // priority unchanged and raises nothing.
                if( operation.Item.Chain != null && _queue != null )
                {
                    // PendingWorkChanged is not raised here, only the priority-changed trace and
                    // event below.
                    _queue.PromoteItem(operation.Item, (int)priority);
                    priorityUpdated = true;
                }
            }

            if( priorityUpdated )
            {
                if (EventTrace.IsEnabled(EventTrace.Flags.performance, EventTrace.Level.normal))
                {
                    EventTrace.EventProvider.TraceEvent(EventTrace.CONTEXTQUEUEGUID, EventTrace.Event.Reserved0, 703, 
                        (int)priority, operation.Name());
                }

                if (_operationPriorityChangedEventHandler != null)
                {
                    // Assumes that the callee is reentrant.
                    _operationPriorityChangedEventHandler(operation, EventArgs.Empty);
                }
            }
        }

        internal void SetTrigger(UIContextOperation operation, UIContextOperationTrigger trigger, object triggerInfo)
        {
            lock(_contextInstanceLock)
            {
                if( operation.Item.Chain != null && _queue != null )
                {
                    // No event is raised. Any later promotion caused by the trigger reaches the
                    // dispatcher through UpdatePendingWork.
                    _queue.SetTrigger(operation.Item, trigger, triggerInfo);
                }   
            }            
        }

        internal void ClearTriggers(UIContextOperation operation)
        {
            lock(_contextInstanceLock)
            {
                if( operation.Item.Chain != null && _queue != null )
                {
                    // Same guards as SetTrigger: nothing happens for an item that is no longer
                    // queued or after Dispose.
                    _queue.ClearTriggers(operation.Item);
                }   
            }            
        }

        internal bool _Abort(UIContextOperation operation)
        {
            bool aborted = false;
            // Name and priority are read before the item is removed, so the trace reports the
            // values the operation had while queued.
            string name = operation.Name();
            int priority = (int)operation.Priority;

            lock (_contextInstanceLock)
            {
                if (operation.Item.Chain != null && _queue != null)
                {
                    // After removal the item is no longer queued, so later _SetPriority,
                    // SetTrigger or _Abort calls on it do nothing.
                    _queue.RemoveItem(operation.Item);
                    aborted = true;
                }
            }

            if( aborted )
            {
                if (EventTrace.IsEnabled(EventTrace.Flags.performance, EventTrace.Level.normal))
                {
                    EventTrace.EventProvider.TraceEvent(EventTrace.CONTEXTQUEUEGUID, EventTrace.Event.Reserved0, 702, //client thread context operation failed
                        priority, name);
                }

                if (_operationAbortedEventHandler != null)
                {
                    // Assumes that the callee is reentrant.
                    _operationAbortedEventHandler(operation, EventArgs.Empty);
                }
            }

            // False when the item was no longer queued or the queue was gone, and no event is
            // raised then.
            return aborted;
        }

        internal object _Complete(UIContextOperation operation)
        {
            object ret = null;

            lock (_contextInstanceLock)
            {
                // A finished operation returns its stored result. There is no waiting: an
                // unfinished one throws.
                if (operation.IsCompleted)
                {
                    ret = operation.Result;
                }
                else
                {
                    // Waiting for an operation that has not completed yet is not supported.
                    throw new NotImplementedException();
                }
            }

            return ret;
        }
        #endregion public internal methods

        #region private methods
        /// <summary>
        /// Runs as a Send-priority operation queued by the constructor. arg is the factory, which
        /// receives this context, and the null return becomes the operation's result.
        /// </summary>
        private object RegisterService(object arg)
        {
            // Get the service from the factory object
            UIContextServiceFactory factory = (UIContextServiceFactory)arg;

            // Initialize the service, passing in the context so a backpointer can be created
            factory.Invoke(this);
            
            return null;
        }

        internal void OnPendingWorkChanged()
        {
            // Synchronous, on the calling thread, with no lock held by this method.
            if (_pendingWorkChangedEventHandler != null)
            {
                _pendingWorkChangedEventHandler(this, EventArgs.Empty);
            }
        }

        private void ExecuteOperation(UIContextOperation operation)
        {
            operation.DoWork();
            operation.MarkCompleted();
        }

        private void WrappedDoWork(UIContextOperation operation)
        {
            // The when clause runs RaiseExceptionFilter before the stack unwinds. When it returns
            // false the exception is not caught here and leaves DoPendingWork with its original
            // stack.
            try
            {
                ExecuteOperation(operation);
            } 
            catch (Exception e) when (RaiseExceptionFilter(e))
            {
                RaiseContextException(e);
            }
        }

        private bool RaiseExceptionFilter(Exception e)
        {
            // Catch the exception only if a context exception handler or a final-chance
            // handler is registered
            bool catchException;
            // The default is to catch only when someone can handle the exception. For example,
            // with no handlers and no debugger the result is false and the exception propagates.
            catchException = _finalContextException != null || _contextExceptionEventHandler != null;

            try
            {
                // if we are being debugged, don't catch the exception.
                // rethrowing the exception and letting the CRT dump state to a minidump
                // is the most likely scenario for diagnosing the root cause of the
                // exception.
                if (Debugger.IsAttached)
                {
                    // An attached debugger overrides the default. Only the filter handler below
                    // can turn catching back on.
                    catchException = false;
                }

                if (_exceptionFilterEventHandler != null)
                {
                    // The filter handler sees the current decision and may change it through
                    // RequestCatch.
                    _exceptionFilterEventArgs.Initialize(e, catchException);

                    try
                    {
                        // User-defined exception filter informs us about whether to catch the exception
                        _exceptionFilterEventHandler(this, _exceptionFilterEventArgs);
                    }
                    // Suppress exceptions from user-defined regular exception filter
                    catch(Exception)
                    {
                    }

                    // The user may have changed the value of catch it or not.
                    catchException = _exceptionFilterEventArgs.RequestCatch;
                }

                // The user still needs us to catch it
                if (catchException && _contextExceptionEventHandler == null)
                {
                    // Reached only when catching is still requested and no ContextException
                    // handler exists, for example when only a final-chance handler is set or the
                    // filter asked to catch.
                    new EnvironmentPermission(PermissionState.Unrestricted).Assert();
                    try
                    {
                        // If the variable exists with any value, the method returns false, and the
                        // finally still reverts the assert.
                        if (Environment.GetEnvironmentVariable("DISABLE_APP_EXCEPTION_DEFAULT_HANDLER") != null)
                            return false;
                    }
                    finally
                    {
                        CodeAccessPermission.RevertAssert();
                    }
                    
                    //
                    // Initialize our exception policy by checking registry and
                    // assembly attributes.
                    //
                    if (_exceptionAction == ExceptionAction.Uninitialized)
                    {
                        // Decided once per process and stored in the static field. UseJitDebugging
                        // needs both the registry setting and JIT tracking in the entry assembly.
                        if (this.IsJitDebuggingEnabled && this.IsAssemblyDebuggable)
                            _exceptionAction = ExceptionAction.UseJitDebugging;
                        else
                            _exceptionAction = ExceptionAction.ShowDefaultUI;
                    }

                    //
                    // We only need to post back to the context when the action is to show default UI.
                    // If we need to use jit debugging instead, we should not touch the context
                    // since it may be in a very bad state due to the exception.
                    //
                    if (_exceptionAction == ExceptionAction.UseJitDebugging)
                    {
                        // Here, we want to rethrow the exception because we already initiated jit debugging  
                        // Don't really care if throwing the exception here may cause another possible jit debugging later.
                        catchException = false;
                    }
                }
            }

#pragma warning disable 6500
            // ensure attempts to get information to the user about the exception do not themselves cause failures.
            //If the filter fails,  catch the exception internally to prevent us from crashing the message pump.
            catch (Exception)
            {
            }
#pragma warning restore 6500
            // If anything in the block above threw, catchException keeps the value it had at that
            // point.
            return catchException;
        }

        private void RaiseContextException(Exception e)
        {
            bool handled = false;

            // If the context has an exception handler, give it a chance to process the exception
            if (_contextExceptionEventHandler != null)
            {
                // Handled starts false, so a handler must set it to stop the rethrow.
                // ContextExceptionEventArgs lets handlers only turn it on.
                _contextExceptionEventArgs.Initialize(e, false);

                //
                // When jit debugger attached, invoke the context handler directly so exception leaks get caught and presented to user
                //
                if (Debugger.IsAttached)
                {
                    // Under a debugger the handler's own exceptions are not caught, so they
                    // surface from here.
                    _contextExceptionEventHandler(this, _contextExceptionEventArgs);
                    handled = _contextExceptionEventArgs.Handled;
                }
                //
                // To avoid showing secondary Watson if exception in handler, catch and continue to next step if there is exception.
                //
                else
                {
                    // catch any exceptions from user defined exception handler
                    try
                    {
                        // Without a debugger, a handler that throws counts as not handled, and the
                        // final-chance handler gets its turn.
                        _contextExceptionEventHandler(this, _contextExceptionEventArgs);
                        handled = _contextExceptionEventArgs.Handled;
                    }
                    catch(Exception)
                    {
                        // if it fails, then let context handling continue by giving a chance to final context exception handler
                        handled = false;
                    }
                }
            }

            // Runs when no ContextException handler exists or when the handler left Handled false.
            if( !handled && _finalContextException != null )
            {
#pragma warning disable 6500
                try
                {
                    // Invoke the final-chance handler
                    // ensure attempts to get information to the user about the exception do not themselves cause failures.
                    // If they fail - then catch the exception and fall through to dump out to the existing critical 
                    // exception handling code
                    _contextExceptionEventArgs.Initialize(e, false);
                    // A final handler that throws leaves handled false, so e is rethrown below.
                    _finalContextException(this, _contextExceptionEventArgs);
                    handled = _contextExceptionEventArgs.Handled;
                }
                catch(Exception)
                {
                }
#pragma warning restore 6500
            }

            // If we've still got an unhandled exception, we're not going to post a message back to inform us about a new exception,
            // and that will ultimately mean that the thread that posted this context operation will wait forever and we'll deadlock.
            // It's far better to kill the application by rethrowing this exception as well and let CLR handle it as an unhandled app exception.

            if( !handled )
            {
                // Thrown from within WrappedDoWork's catch block, so it leaves DoPendingWork, and
                // OperationCompleted is not raised.
                throw e;
            }
        }

        bool IsJitDebuggingEnabled
        {
            get
            {
                bool isEnabled = false;
                // The assert lets the registry read succeed for callers lacking that permission.
                // The outer finally reverts it even if opening the key fails.
                new RegistryPermission(PermissionState.Unrestricted).Assert();
                try
                {
                    // The .NET Framework key under HKEY_LOCAL_MACHINE. A missing key leaves the
                    // result false.
                    RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\.NETFramework");
                    if (key != null)
                    {
                        try
                        {
                            //  DbgJITDebugLaunchSetting - REG_DWORD
                            //      1 = Always show a user interface rather than auto-debug
                            //      2 = Always auto-debug without displaying a user interface
                            //      3 = Show the auto-debug user interface one time, and then 
                            //          turn on always auto-debug (set value to 1)
                            object value = key.GetValue("DbgJITDebugLaunchSetting");
                            // For example, a launch setting of 2 with a WindowsBase setting of 1
                            // gives true. A launch setting of 1, or either value missing, gives
                            // false.
                            if (value != null && (int)value != 1)
                            {
                                //  DbgJITDebugWindowsBase - REG_DWORD
                                //  anything greater than 0 is treated as
                                //  enabling jit debugging
                                value = key.GetValue("DbgJITDebugWindowsBase");
                                if (value != null && (int)value > 0)
                                {
                                    isEnabled = true;
                                }
                            }
                        }
                        catch (InvalidCastException)
                        {
                            // A value that is not a DWORD fails the int unboxing and counts as
                            // disabled.
                            isEnabled = false;
                        }
                        finally
                        {
                            // Closed in finally, whether the values were read, missing or the
                            // wrong type.
                            key.Close();
                        }
                    }
                }
                finally
                {
                    CodeAccessPermission.RevertAssert();
                }

                return isEnabled;
            }
        }

        bool IsAssemblyDebuggable
        {
            get
            {
                bool isDebuggable = false;
                // GetEntryAssembly can return null, for example when no managed entry point
                // exists, and the result is then false.
                Assembly assembly = Assembly.GetEntryAssembly();

                // The entry assembly is debuggable only if it carries a
                // DebuggableAttribute with JIT tracking enabled.
                if (assembly != null && Attribute.IsDefined(assembly, typeof(DebuggableAttribute)))
                {
                    Attribute[] attributes = Attribute.GetCustomAttributes(assembly, typeof(DebuggableAttribute));

                    if (attributes.Length > 0)
                    {
                        // Only the first DebuggableAttribute is examined.
                        DebuggableAttribute attrib = (DebuggableAttribute)attributes[0];

                        if (attrib.IsJITTrackingEnabled)
                        {
                            isDebuggable = true;
                        }
                    }
                }

                return isDebuggable;
            }
        }
        #endregion private methods

        #region Reserved Properties

        /// <summary>
        /// Plain storage with no locking. No code in the class reads these values.
        /// </summary>
        public object Reserved0 { get { return _reserved0; } set { _reserved0 = value; } }

        public object Reserved1 { get { return _reserved1; } set { _reserved1 = value; } }

        public object Reserved2 { get { return _reserved2; } set { _reserved2 = value; } }
        #endregion
    }
}
