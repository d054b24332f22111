/*
 * Defines the objects clients use to post, schedule and run work against a UI context. A
 * UIContextOperation holds a delegate and its argument and forwards priority changes, abort
 * requests and triggers to its UIContext, then raises the context's pending-work notification.
 * UIContextDispatch binds one context to one UIDispatcher, relays that notification to its own
 * subscribers, and lets a message loop query the pending priority, timeout and handles before
 * running the work inside the context. UIContextAccess enters and exits a context around a using
 * block, and UIContextObject ties a component to a context and checks access before letting it
 * move.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Security;
using System.Security.Permissions;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using MS.Utility;
using MS.Win32;

namespace System.Threading
{
	/// <summary>
	/// An operation scheduled in a UIContext
	///  
	/// UIContextOperation class is rather simple container of everything you need to know
	/// about the operation posted to a UI thread. The only thing it knows is a user-specified
	/// delegate.
	///  
	/// Following properties provide access to the internal info:
	///  
	/// Context is a reference to the UIContext.
	/// Priority tells the current priority of the operation, which can be changed any time.
	/// Result is the value returned by the operation's delegate.
	/// IsCompleted is a property indicating, whether the operation has been marked as completed.
	///  
	///  
	/// UIContextOperation instances have several methods:
	///  
	/// ScheduleAbort() tells to abort the operation as soon as the given trigger is set.
	/// SchedulePriorityChange() tells to change the operation's priority to the given value
	///  as soon as the given trigger is set.
	/// ClearSchedule() unsets all actions scheduled with ScheduleAbort() and SchedulePriorityChange().
	///  Neither aborting, not priority change will happen for this operation after calling it.
	/// Complete() returns null.
	/// Abort() tries to abort the operation. Returns true if succeeds.
	/// </summary>
	public sealed class UIContextOperation
	{
		//
		//  Properties
		//

		/// <summary>
		/// Read-only property Context
		/// </summary>
		public UIContext Context
		{
			get {return _context;}
		}

		/// <summary> 
		/// Read-Write prority for this operation
		/// </summary>
		public UIContextPriority Priority
		{
			// Returns the priority cached at dequeue time when there is one; Inactive marks an
			// empty cache, so otherwise the context is asked.
			get 
			{
				// Early out
				if (_priorityCache != UIContextPriority.Inactive)
				    return _priorityCache;
				
				return _context._GetPriority(this);
			}
		        
			set 
			{
				_context._SetPriority(this, value);
				// Each change raises the notification so a dispatcher can re-read the pending
				// priority, timeout and handles.
				_context.OnPendingWorkChanged();
			}
		}

		/// <summary>
		/// Schedule an abort of the PriorityItem when 'trigger' is triggered
		/// </summary>
		public void ScheduleAbort(UIContextOperationTrigger trigger)
		{
			// A fresh AbortAction is stored with the deadline; OnDeadline later tells the actions
			// apart by their type.
			_context.SetTrigger(this, trigger, /* infoObject = */ new AbortAction());
			_context.OnPendingWorkChanged();
		}
		
		/// <summary>
		/// Schedule a priority change of the PriorityItem when 'trigger' is triggered
		/// </summary>
		public void SchedulePriorityChange(UIContextOperationTrigger trigger, UIContextPriority priority)
		{
			_context.SetTrigger(this, trigger, /* infoObject = */ new ChangePriorityAction(priority));
			_context.OnPendingWorkChanged();
		}

		/// <summary>
		/// Clear all operation schedule for this PriorityItem
		/// </summary>
		public void ClearSchedule()
		{
			_context.ClearTriggers(this);
			_context.OnPendingWorkChanged();
		}		
		
		/// <summary>
		/// Returns null
		/// </summary>
		public Object Complete()
		{
			return null;
		}

		/// <summary>
		///  Request that this operation is aborted
		///  Returns:
		///       Is the operation is no longer scheduled
		/// </summary>
		public bool Abort()
		{
			bool   result = _context._Abort(this);
			
			// The pending-work notification is raised only when the context reports the abort
			// succeeded.
			if (result)
			{
			    _context.OnPendingWorkChanged();
			}

			return result;
		}

		/// <summary>
		/// Operation Name (used for debugging purposes)
		/// </summary>
		internal String Name()
		{
			// Instance delegates report the target's ToString; static ones, whose target is null,
			// report the declaring type and method name.
			object target = _callback.Target;

			if (target != null)
			    return target.ToString();

			return _callback.Method.DeclaringType + "." + _callback.Method.Name;
		}


		//
		//  Constructor
		//  Note: All constructors are 'internal' so that we can factor this class
		//  up to higher layers
		//
		internal UIContextOperation(UIContext context, UIContextOperationDelegate callback, object arg)
		{
			_context = context;
			_callback = callback;
			_arg = arg;
		}

		/// <summary>
		/// Result of the operation
		/// </summary>
		public Object Result
		{
			get {return _result;}
		}

		/// <summary>
		/// Is the operation finished?
		/// </summary>
		public bool IsCompleted
		{
			get {return _isCompleted;}
		}
		
		//
		//  Internal Methods
		//

		// Process the queue event
		internal object DoWork()
		{
			// Do the actual work
			_result = _callback(_arg);

			// The value is kept in _result, so Result can report it after this call returns.
			return _result;
		}

		// Process a deadline
		internal void OnDeadline(object action)
        {
			// AbortAction?
			if (action is AbortAction)
			{
				// Called from PriorityQueue.ProcessTriggers with the action stored by
				// ScheduleAbort or SchedulePriorityChange; an action of any other type does
				// nothing.
				_context._Abort(this);
			}
			else if (action is ChangePriorityAction)
			{
				_context._SetPriority(this, ((ChangePriorityAction)action).Priority);
			}
   	    }
        
		// Cache the priority
		internal void FillPriorityCache()
		{
			// Reads through the Priority getter, which asks the context because Enqueue cleared
			// the cache.
			_priorityCache = this.Priority;
		}
		
		// Clear priority cache
		internal void ClearPriorityCache()
		{
			// Inactive is the marker for no cached value, so Priority falls back to the context.
			_priorityCache = UIContextPriority.Inactive;
		}

		// Mark this item as completed
		internal void MarkCompleted()
		{
			_isCompleted = true;
		}

		#region Public Members Method

		//
		//  Private Data
		//
        // Context in which this item has to run
        private UIContext _context; 

        // Callback to call
        private UIContextOperationDelegate _callback;

        // Argument to pass
        private object _arg;
        
		//
		// Result
		//		
		private object _result;
		
		//
		// Is this item completed
		//
		private bool _isCompleted;
		
		// Item that was posted in the queue
		private PriorityItem          _item;

		// Cache of the last priority
		UIContextPriority _priorityCache;

		//
		// Item methods
		//
		internal PriorityItem Item
		{
			get { return _item; }
			set { _item = value; }
		}
		#endregion Public Members Method
	}

	/// <summary>
	/// Trigger made of a timeout and/or wait handles
	/// </summary>
	public sealed class UIContextOperationTrigger
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public UIContextOperationTrigger(TimeSpan timeout)
		{
			// The timeout becomes an absolute UITime here, so it counts from when the trigger is
			// built, not from when it is scheduled.
			_deadline = new UITime(timeout);
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public UIContextOperationTrigger(WaitHandle handle)
		{
			_handles = new WaitHandle[1];
			_handles[0] = handle;

			// Handle-only triggers get an infinite deadline, so the time pass of ProcessTriggers
			// never fires them; only a signalled handle does.
			_deadline = UITime.Infinity;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public UIContextOperationTrigger(WaitHandle[] handles)
		{
			// The array is copied, so later changes to the caller's array do not alter the
			// trigger.
			_handles = (WaitHandle[])handles.Clone();

			_deadline = UITime.Infinity;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public UIContextOperationTrigger(WaitHandle[] handles, TimeSpan timeout)
		{
			_handles = (WaitHandle[])handles.Clone();

			_deadline = new UITime(timeout);
		}

		/// <summary>
		/// Handles
		/// </summary>
		internal WaitHandle[] Handles
		{
			get
			{
				return _handles;
			}
		}

		/// <summary>
		/// Deadline
		/// </summary>
		internal UITime Deadline
		{
			get
			{
				return _deadline;
			}
		}

			


		//------------------------------------------------------
		//
		//  Private Fields
		//
		//------------------------------------------------------

		// Arrays of handle to wait on
		WaitHandle[] _handles;
		
		// Absolute Maximum time where an action needs to occur
		UITime _deadline;
	}

	/// <summary>
	/// Container of context for the particular dispatcher.
	/// Each independent dispatcher must have an object of the
	///    UIContextDispatch type in the thread-specific storage
	/// </summary>
	public sealed class UIContextDispatch : IDisposable
	{
		//
		// Construction and destruction
		//
		/// <summary>
		/// A default public constructor
		/// </summary>
		public UIContextDispatch(UIContext context, UIDispatcher dispatcher)
		{
			// Registers itself as the context's dispatch object, which DoPendingWork checks later,
			// and subscribes so the context's pending-work notifications reach this object's
			// subscribers.
			_dispatcher = dispatcher;
			_context = context;
			_context.ContextDispatch = this;
			
			_context.PendingWorkChanged += new EventHandler(OnPendingWorkChanged);
		}

		/// <summary>
		/// The Dispose is called when the UIContextDispatch goes away
		/// </summary>
		public void Dispose()
		{
			// The fields are cleared first, so the pending-state properties fall back to their
			// empty values and UpdatePendingWork and DoPendingWork do nothing from then on.
			UIContext context = _context;
			
			_context = null;
			_dispatcher = null;
			
			if (context != null)
			{
				context.ContextDispatch = null;
				context.PendingWorkChanged -= new EventHandler(OnPendingWorkChanged);
			}
		}

		/// <summary>
		/// Event signaled when work has changed in the context dispatcher
		/// </summary>
		public event EventHandler PendingWorkChanged
		{
			// Synchronized add and remove lock this instance, so concurrent subscriptions cannot
			// lose each other's delegates during Combine and Remove.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				PendingWorkChangedImplemented = (EventHandler)Delegate.Combine(PendingWorkChangedImplemented, value);
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				PendingWorkChangedImplemented = (EventHandler)Delegate.Remove(PendingWorkChangedImplemented, value);
			}
		}
		
		//
		//  Public
		//
		// Context
		public UIContext Context
		{
			get {return _context;}
		}
		
		// Dispatcher
		public UIDispatcher Dispatcher
		{
			get {return _dispatcher;}
		}
		
		// PendingPriority
		public UIContextPriority PendingPriority
		{
			get
		        {
				// The field is copied to a local once, so a Dispose that nulls it between the
				// check and the call cannot cause a null dereference; with no live context the
				// result is Inactive.
				UIContext context = _context;
				UIContextPriority priority = UIContextPriority.Inactive;
				
				if (context != null && !context.IsDisposed)
			        {
					priority = context.PendingPriority;
				}

				return priority;
			}
		}

		// PendingTimeout
		public UITime PendingTimeout
		{
			get
			{
				UIContext context = _context;
				// Infinity is returned when there is no live context.
				UITime timeout = UITime.Infinity;
				
				if (context != null && !context.IsDisposed)
				{
					timeout = context.PendingTimeout;
				}

				return timeout;
			}
		}

		// PendingHande
		public WaitHandle[] PendingHandles
		{
  		    get
		        {
				UIContext context = _context;
				// Null is returned when there is no live context.
				WaitHandle[] handles = null;
				
				if (context != null && !context.IsDisposed)
				{
					handles = context.PendingHandles;
				}
				
				return handles;
			}
		}

		// UpdatePendingWork
		public void UpdatePendingWork(UITime expiration, WaitHandle handle)
		{
			UIContext context = _context;
			
			if (context != null)
			{
				context.UpdatePendingWork(expiration, handle);
			}
		}

		// DoPendingWork
		public void DoPendingWork(UIContextPriority minimumPriority)
		{
			UIContext context = _context;
			
			if (context != null)
			{
				// Work runs inside the context: Access enters it, and the using block disposes the
				// returned object even if the work throws.
				using (context.Access())
				{
					// Because we are now in the context, we may have been disposed.
					// We need to check again
					if (!context.IsDisposed)
					{
						// Our associated context needs to be completely ours
						// (i.e., we should ONLY get context with Dispatch == UIContextDispatch.This)
						if (context.ContextDispatch == this)
						{
						    context.DoPendingWork(minimumPriority);
						}
					}
				}
			}
		}

		//
		// Events
		//
		private void OnPendingWorkChanged(object sender, EventArgs e)
		{
			// Forwards the sender and arguments unchanged.
			EventHandler handler = PendingWorkChangedImplemented;
			if (handler != null)
			{
			    handler(sender, e);
			}			
		}
		
		//
		//  Implementation
		//

		#region Implementation Event

		// PendingWorkChangedImplemented
		private EventHandler  PendingWorkChangedImplemented;

		#endregion Implementation Event
		
		//
		//  Data
		//
		// Every Dispatcher must have a UIContextDispatch
		private UIDispatcher _dispatcher;

		// Context
		private UIContext _context;
	}

	/// <summary>
	///  UIContextDataSlot class
	/// </summary>
	public class UIContextDataSlot
	{

		//
		//  internal constructor
		//

		internal UIContextDataSlot()
		{
			// Indices are handed out in creation order from a static counter: the first slot gets
			// 0 and the 32nd gets 31. Once the counter reaches MAX_SLOT_INDICES it stops growing,
			// so the 33rd and every later slot all get 32.
			_slotIndex = _slotIndexMax;
			
			// 
			// If we haven't reached max index, increment now
			//
			
			if (_slotIndexMax < MAX_SLOT_INDICES)
			{
				_slotIndexMax++;
			}
		}

		//
		//  internal properties
		//

		internal int
		SlotIndex
		{
			get
			{
				return _slotIndex;
			}
		}

		//
		//  private fields
		//

		internal const int MAX_SLOT_INDICES = 32;

		private int _slotIndex;

		private static int _slotIndexMax;
	}

	/// <summary>
	/// UIContextServiceFactory
	/// </summary>
	internal class UIContextServiceFactory
	{
		public UIContextServiceFactory(EventHandler callback)
		{
			_callback = callback;
		}

		/// <summary>
		/// Callback invoked to create the service
		/// </summary>
		public EventHandler Callback
		{
			get {return _callback;}
		}

		/// <summary>
		/// Invoke the callback with the given context as sender
		/// </summary>
		public void Invoke(UIContext context)
		{
			// The context is passed as the sender with empty arguments, so the callback must read
			// the context from its sender.
			_callback(context, EventArgs.Empty);
		}

		private EventHandler _callback;
	}

	/// <summary>
	/// UIContextService
	/// </summary>
	public abstract class UIContextService
	{
		/// <summary>
		/// Derived services receive their context through Initialize and are released through
		/// Dispose; both are protected internal, so only derived types and this assembly can call
		/// them.
		/// </summary>
		protected UIContextService()
		{
		}

		protected internal abstract void Initialize(UIContext context);

		/// <summary>
		/// Name of the derived service
		/// </summary>
		public abstract String Name {get;}
		
		protected internal abstract void Dispose();
	}

	/// <summary>
	/// UIContextException
	/// </summary>
	[Serializable]
	public class UIContextAccessException : System.SystemException
	{
		//
		//  Constructors
		//
		public UIContextAccessException() 
		{
		}
		
		public UIContextAccessException(string message)
		: base(message)
		{
		}
		
		public UIContextAccessException(string message, 
			System.Exception innerException)
		: base(message, innerException)
		{
			                
		}
		
		protected UIContextAccessException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}

		//
		//  Properties
		//

		public Thread Thread
		{
			get {return _thread;}
			set {_thread = value;}
		}

       	public UIContext Context
		{
			get {return _context;}
			set {_context = value;}
		}
       
		public override String Message 
		{
			get 
			{
				// The appended text compares the context's current thread with the thread stored
				// here: it says whether that thread is null, a different one, or the same one.
				string message = SR.Get(SRID.UIContextAccessDenied);

				if (_context != null)
				{
					if (_context._currentThread == null)
					    message += " The current thread for this context is null.";
					else if (_context._currentThread != _thread)
					    message += " A different thread is currently in this context.";
					else
					    message += " Uhh... it seems that everything should be OK.";
				}
				else
				{
					message += " The context is null";
				}

				return message;
			}
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);

			// Thread and context are written under the names thread and context, in addition to
			// the base exception data.
			info.AddValue("thread", _thread, typeof(Thread));
			info.AddValue("context", _context, typeof(UIContext));
		}
		
		//
		//  Fields
		//
		private Thread  _thread;
		private UIContext _context;
	}

	/// <summary>
	/// UIContextAccess structure
	/// </summary>
	[GuidAttribute("A3C6619B-038C-4246-B147-C93513E82200")]
	[ComVisible(true)]
	public struct UIContextAccess : IDisposable
	{
		//
		//  IDispose Methods
		//
		void IDisposable.Dispose ()
		{
		    // Leaves the context entered by the constructor; a using block therefore pairs each
		    // Enter with exactly one Exit.
		    _context.Exit();
		}
		
		/// <summary>
		/// ctor for UIContextAccess
		/// </summary>
		public UIContextAccess(UIContext context) : this(context, UIContextPriority.Send)
		{
		}

		/// <summary>
		/// ctor for UIContextAccess
		/// </summary>
		public UIContextAccess(UIContext context, UIContextPriority priority)
		{
			// Null is rejected before Enter, so a failed construction never leaves a context
			// entered.
			if (context == null)
			{
				throw new   ArgumentNullException("context");
			}
			
			_context = context;
			_context.Enter(priority);
		}
		
		private UIContext _context;
	}

	/// <summary>
	/// UIContextExceptionEventArgs class
	/// </summary>
	public class UIContextExceptionEventArgs : UIContextEventArgs
	{
		/// <summary>
		/// Exception
		/// </summary>
		public Exception Exception
		{
			get{ return _exception;}
		}
		
		/// <summary>
		/// Handled
		/// </summary>
		public bool Handled
		{
			get{ return _handled;}
			// Handled can only move from false to true; setting false is ignored.
			set{ if(value){_handled = value;}}
		}
		
		internal UIContextExceptionEventArgs(
			UIContext context, 
			Exception exception, 
			bool handled
			) : base(context)
		{
			_exception = exception;
			_handled = handled;
		}
		
		private Exception _exception;
		private bool _handled;
	}

	/// <summary>
	///  Base class to all UIComponents
	/// </summary>
	public class UIContextObject
	{
		//
		//  Public Properties
		//

		//
		// The context in which this object is running
		
		/// <summary>
		/// Context property indicating the context in which this object is running
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public UIContext Context 
		{
			get 
			{
				// The sentinel marks an object built with a null context; reading Context then
				// throws rather than returning the sentinel.
				if (_context == _unsetContext)
				{
					throw new InvalidOperationException(SR.Get(SRID.UIContextObjectWithUnsetContext));
				}
			    
				return _context;
			}
		}
		
		//
		//  Public Methods
		//
		
		// Change the context
		public void ChangeContext(UIContext context)
		{
			// If we already have a context, must be in this context to move our
			// object around
			if (context != _context)
			{
				// Check context association
				if (context != null && _context != null && _context != _unsetContext)
				{
					// A new non-null context is accepted only when the object is unset or its
					// context is null; an object created in context A and asked to move to B
					// throws here.
					throw new InvalidOperationException(SR.Get(SRID.UIContextObjectAlreadyAssociatedWithAContext));
				}
				
				// Verify access
				if (_context != null && _context != _unsetContext) 
				{
					// The caller needs access to the old context unless it is unset, and to the
					// new one when it is non-null.
					_context.VerifyAccess();
				}
				
				if (context != null)
				{
					context.VerifyAccess();
					
					if (context.IsDisposed)
					{
					    throw new ObjectDisposedException("context");
					}
				}
				
				// Accepted the new context?
				if (!ChangeContextCore(context))
			        {
					// The default ChangeContextCore refuses null, so without an override
					// ChangeContext(null) throws here after the access checks.
					throw new InvalidOperationException(SR.Get(SRID.UIContextObjectRejectedContextChange));
				}
				
				// Remember current context
				_context = context;
			}
		}

		//
		//  Protected Constructor
		//
		protected UIContextObject() : this(UIContext.CurrentContext)
		{
		}

		/// <summary>
		/// A null context leaves the object unset instead of null, which is also what the
		/// parameterless constructor does when there is no current context; otherwise the caller
		/// must have access to a live context.
		/// </summary>
		protected UIContextObject(UIContext context)
		{
			// When you pass null, we leave ourselves in an undefined
			// context.
			if (context == null)
			{
				_context = _unsetContext;
				
				return;
			}
			
			// Must be in this context
			context.VerifyAccess();
			
			if (context.IsDisposed)
			{
				throw new ObjectDisposedException("context");
			}
			
			// Remember current context
			_context = context;
		}

		//
		//  Protected Methods
		//

		/// <summary>
		/// Change the current context
		///   CurrentContext may be set to null if we are on our way out
		/// </summary>
		protected virtual bool ChangeContextCore(UIContext context)
		{
			// We refuse all NULL context
			return (context == null) ? false : true;
		}
		
		//
		//  Private fields
		//

		// Context to be in to use this object
		// Note: we cannot have a readonly reference as we are supporting Dispose operation...
		private UIContext _context;
		
		// This is the context set when there is no one passed to the constructor of UIComponentBase
		// We cannot used NULL because this is the default of the currentContext for a worked thread
		private static UIContext _unsetContext = new UIContext();
	}

	/// <summary>
	/// UIContextItemEventArgs class
	/// </summary>
	public class UIContextItemEventArgs : UIContextEventArgs
	{
		public UIContextOperationAction Action
		{
			get
			{
				return _action;
			}
		}

		public int Item
		{
			get
			{
				return _item;
			}
		}

		public UIContextPriority Priority
		{
			get
			{
				return _priority;
			}
		}

		public UIContextPriority MaxPriority
		{
			get
			{
				return _maxPriority;
			}
		}

		public TimeSpan NearestDeadline
		{
			get
			{
				return _nearestDeadline;
			}
		}

		//
		// Private Members
		//
		UIContextOperationAction _action;
		int _item;
		UIContextPriority _priority;
		UIContextPriority _maxPriority;
		TimeSpan _nearestDeadline;

		//
		// Internal APIs
		//
		internal UIContextItemEventArgs(UIContext context,
			UIContextOperationAction action,
			int item,
			UIContextPriority priority,
			UIContextPriority maxPriority,
			TimeSpan nearestDeadline) : base(context)
		{
			_action = action;
			_item = item;
			_priority = priority;
			_maxPriority = maxPriority;
			_nearestDeadline = nearestDeadline;
		}
	}

	/// <summary>
	/// UIDispatcher abstract class
	/// </summary>
	public abstract class UIDispatcher
	{
		
		//
		//  Public Properties
		//

		//
		//  Static field _currentDispatcher is really a UIDispatcher-specific TDS
		//   Each thread that tries to access it should have its own copy of it.
		//
		[ThreadStatic]
		private static UIDispatcher _currentDispatcher;
		
		/// <summary>
		/// Gets and sets the Dispatcher for the current thread.
		/// </summary>
		public static UIDispatcher CurrentDispatcher
		{
			// ThreadStatic gives each thread its own value, which starts as null on every thread.
			get {return _currentDispatcher;}
			set {_currentDispatcher = value;}
		}

		//
		//  Constructors
		//
		protected UIDispatcher()
		{
		}

    	//
    	//  Public Methods
    	// 

		//
		//  This method registers a context with this dispatcher
		//    -  it allows this dispatcher to run major Events needed
		//       by the context associated with this dispatcher
		public abstract void RegisterContext(UIContext context);
        
		//
		//  This method unregisters a context with this dispatcher
		//    -  it removes this dispatcher to run major Events needed
		//       by the context associated with this dispatcher
		public abstract void UnregisterContext(UIContext context);

		//
		//  This method pushes a frame onto the dispatcher
		//
		public abstract void PushFrame(UIDispatcherFrame frame);
		
		//
		//  Quit method will cause the dispatcher to quit the last pushed frame
		//  
		public abstract void Quit();
		
		//
		//  This method check whether the thread passed in is the thread associated this dispatcher.
		//  If so, the method will also check whether this thread can run code for the UIContext
		//  passed in as the second argument.
		//
		public abstract bool IsDispatcherThread(Thread thread, UIContext context);
	}
}
