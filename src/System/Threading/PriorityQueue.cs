/*
 * Keeps queued UI operations in priority order and tracks the time and wait-handle triggers
 * attached to them. UITime stores an absolute moment as a target value of the high-resolution
 * performance counter, with a separate flag for infinity, and serves as the deadline type.
 * PriorityQueue wraps each operation in a PriorityItem that is linked into two doubly linked lists
 * at once: one sequential list of every item in posting order, and one PriorityChain per priority
 * level. A separate singly linked list of deadlines, sorted by expiration, says which operations
 * to abort or re-prioritise when a time passes or a handle is signalled.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Runtime.CompilerServices;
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
	/// UITime is a class representing an absolute time.
	/// This time can be used as a timeout or a delay value.
	/// </summary>
	public sealed class UITime : IComparable
	{
		/// <summary>
		/// The current time
		/// </summary>
		public static UITime Now
		{
			get
			{
				// Zero offset from the counter value read at this moment, so each call yields a
				// fresh time rather than a cached one.
				return new UITime(TimeSpan.Zero);
			}
		}

		/// <summary>
		/// Time used as an infinite timeout
		/// </summary>
		public static UITime Infinity
		{
			get
			{
				// Shared instance; infinity is carried by the _isInfinity flag, not by the counter
				// target, which stays 0.
				return _infinity;
			}
		}

		/// <summary>
		/// Greater operator
		/// </summary>
		public static bool operator >(UITime time1, UITime time2)
		{
			// All six comparison operators go through CompareTo, so infinity sorts above every
			// finite time and equals another infinity.
			return (time1.CompareTo(time2) > 0);
		}

		/// <summary>
		/// Less operator
		/// </summary>
		public static bool operator <(UITime time1, UITime time2)
		{
			return (time1.CompareTo(time2) < 0);
		}

		/// <summary>
		/// == operator
		/// </summary>
		public static bool operator ==(UITime time1, UITime time2)
		{
			return (time1.CompareTo(time2) == 0);
		}

		/// <summary>
		/// != operator
		/// </summary>
		public static bool operator !=(UITime time1, UITime time2)
		{
			return (time1.CompareTo(time2) != 0);
		}

		/// <summary>
		/// >= operator
		/// </summary>
		public static bool operator >=(UITime time1, UITime time2)
		{
			return (time1.CompareTo(time2) >= 0);
		}

		/// <summary>
		/// <= operator
		/// </summary>
		public static bool operator <=(UITime time1, UITime time2)
		{
			return (time1.CompareTo(time2) <= 0);
		}

		/// <summary>
		/// - operator
		/// </summary>
		public static TimeSpan operator -(UITime time1, UITime time2)
	        {
			// Infinity wins over finite: infinity minus anything gives MaxValue, finite minus
			// infinity gives MinValue, and two infinities also give MaxValue rather than zero.
			TimeSpan timeSpan = TimeSpan.MaxValue;
			if (time1._isInfinity || time2._isInfinity)
			{
				if (time1._isInfinity && time2._isInfinity)
				{
				    timeSpan = TimeSpan.MaxValue;
				}
				else if (time1._isInfinity)
				{
				    timeSpan = TimeSpan.MaxValue;
				}
				else
				{
				    timeSpan = TimeSpan.MinValue;
				}
		        }
			else
			{
				long counter = time1._performanceCounterTarget - time2._performanceCounterTarget;
				// The counter difference is scaled to whole milliseconds with truncating integer
				// division; at a frequency of 1,000,000 counts per second, a difference of
				// 2,500,500 counts gives 2500 ms.
				long milliseconds = (counter * 1000) / _performanceCounterFrequency;

				timeSpan = TimeSpan.FromMilliseconds(milliseconds);
			}

            return timeSpan;
		}

		/// <summary>
		/// Constructor with datetime parameter
		/// </summary>
		public UITime(DateTime dateTime)
		{
			// Maps the wall-clock time onto the counter scale through the origin pair captured by
			// the static constructor, so the result is comparable with times built from a
			// TimeSpan.
			TimeSpan span = dateTime - _originDateTime;
			// TimeSpan ticks are 100 ns, so ticks times frequency over 10,000,000 gives counter
			// counts; 2 seconds (20,000,000 ticks) at 1,000,000 counts per second gives 2,000,000
			// counts. Computing in double keeps the ticks-times-frequency product from overflowing
			// a long.
			long counter = (long)(((double)span.Ticks * _performanceCounterFrequency) / 10000000.0);

			_performanceCounterTarget = _originCounter + counter;
		}

		/// <summary>
		/// Constructor with timespan parameter
		/// </summary>
		public UITime(TimeSpan span)
		{
			long counter = (long)(((double)span.Ticks * _performanceCounterFrequency) / 10000000.0);
			long counterNow = 0;
			
			// The span is added to the counter read at construction, so the absolute time is fixed
			// now and does not move if the object is kept and used later.
			MS.Win32.SafeNativeMethods.QueryPerformanceCounter(out counterNow);
			_performanceCounterTarget = counterNow + counter;
		}

		/// <summary>
		/// Do not use this. Compare UITime instead.
		/// </summary>
		public sealed override bool Equals(object other)
		{
			// Equality follows CompareTo, so a non-UITime argument compares as greater and is
			// never equal.
			return (CompareTo(other) == 0);
		}

		/// <summary>
		/// Subtract other time
		/// </summary>
		public TimeSpan Subtract(UITime other)
		{
			return this - other;
		}

		/// <summary>
		/// Compare to another UITime
		/// </summary>
		public int CompareTo(object other)
		{
			int result = 0;
			UITime addTime = other as UITime;

			// A null or non-UITime argument sorts below this instance.
			if ((object)addTime == null)
			{
				result = 1;
			}
			else if (_isInfinity || addTime._isInfinity)
			{
				if (_isInfinity && addTime._isInfinity)
				{
				    result =  0;
				}
				else if (_isInfinity)
				{
					result =  1;
				}
				else
				{
					result = -1;
				}
			}
			else if (this._performanceCounterTarget < addTime._performanceCounterTarget)
			{
				result = -1;
			}
			else if (this._performanceCounterTarget > addTime._performanceCounterTarget)
			{
				result = 1;
			}
			else
			{
				result = 0;
			}

			return result;
		}

		/// <summary>
		/// Is this time an infinity?
		/// </summary>
		public bool IsInfinity
		{
			get
			{
				return _isInfinity;
			}
		}

		/// <summary>
		/// Hash code of this instance
		/// </summary>
		public override int GetHashCode()
		{
			return base.GetHashCode();
		}


		//
		//  Constructors
		//
		
		private UITime(bool isInfinity)
		{
		    // Only the shared infinity instance is built here; its counter target is ignored
		    // whenever the flag is set.
		    _isInfinity = isInfinity;
			_performanceCounterTarget = 0;
		}
		
		//------------------------------------------------------
		//
		//  Private Fields
		//
		//------------------------------------------------------

		// The target value of the counter.
		private long _performanceCounterTarget;
		/// <summary>
		/// When true, comparisons and subtraction treat the instance as later than any finite time.
		/// </summary>
		private bool _isInfinity;
		
		// Cached value of performance counter's frequency
		private static long _performanceCounterFrequency;

		// Cached value of system startup time(counter)
		private static DateTime _originDateTime;
		/// <summary>
		/// Read together with _originDateTime; UITime(DateTime) measures offsets from this pair.
		/// </summary>
		private static long _originCounter;

		// Cached infinite time
		private static readonly UITime _infinity = new UITime(true);

		//
		//  Static constructors
		//
		static UITime()
		{
			// Cache value of performance counter
			MS.Win32.SafeNativeMethods.QueryPerformanceFrequency(out _performanceCounterFrequency);
		    
			// Retrive cuttern performance counter and current time
			MS.Win32.SafeNativeMethods.QueryPerformanceCounter(out _originCounter);
		        // Pairs this DateTime with the counter read just above, so any delay between the
		        // two reads shifts every time converted from a DateTime by that delay.
		        _originDateTime = DateTime.Now;
		}
	}

	#region UIContextPriorityQueue

	/// <summary>
	///  This class encapsulate information for each UIContextOperation
	///  in the UIContextPriorityQueue
	/// </summary>
	internal class PriorityItem
	{
		/// <summary>
		/// Node shared by two doubly linked lists, the queue's sequential list and one priority
		/// chain; PriorityQueue maintains all links and the item itself checks nothing.
		/// </summary>
		public PriorityItem(UIContextOperation operation)
		{
			_operation = operation;
		}
		public UIContextOperation Operation
		{
			get
			{
				return _operation;
			}
		}


		public PriorityItem SequentialPrev
		{
			get
			{
				return _sequentialPrev;
			}
			set
			{
				_sequentialPrev = value;
			}
		}

		public PriorityItem SequentialNext
		{
			get
			{
				return _sequentialNext;
			}
			set
			{
				_sequentialNext = value;
			}
		}
		/// <summary>
		/// Null while the item sits between chains during a promotion, and after removal.
		/// </summary>
		public PriorityChain Chain
		{
			get
			{
				return _chain;
			}
			set
			{
				_chain = value;
			}
		}

		public PriorityItem PriorityPrev
		{
			get
			{
				return _priorityPrev;
			}
			set
			{
				_priorityPrev = value;
			}
		}

		public PriorityItem PriorityNext
		{
			get
			{
				return _priorityNext;
			}
			set
			{
				_priorityNext = value;
			}
		}

		/// <summary>
		/// Set when SetTrigger adds a deadline for this item and cleared by ClearTriggers, so
		/// RemoveItem can skip scanning the deadline list for items that never had one.
		/// </summary>
		public bool HasDeadlines
		{
			get 
			{
				return _hasDeadlines;
			}
			set
			{
				_hasDeadlines = value;
			}
		}

		private UIContextOperation _operation;

		private PriorityItem _sequentialPrev;
		
		private PriorityItem _sequentialNext;
		
		private PriorityChain _chain;

		private PriorityItem _priorityPrev;
		
		private PriorityItem _priorityNext;
		
		private bool _hasDeadlines;
	}


	/// <summary>
	///  This class encapsulate information for each priority chain
	/// in the UIContextPriorityQueue
	/// </summary>	
	internal class PriorityChain
	{
		/// <summary>
		/// One per priority level; Head and Tail bound a sublist threaded through PriorityPrev and
		/// PriorityNext, and PriorityQueue adjusts Count on every insert and removal.
		/// </summary>
		public PriorityChain(int priority)
		{
			_priority = priority;
		}
		public int Priority
		{
			get 
			{
				return _priority;
			}
		}
		public int Count
		{
			get
			{
				return _count;
			}
			set
			{
				_count = value;
			}
		}
		public PriorityItem Head
		{
			get
			{
				return _head;
			}
			set
			{
				_head = value;
			}
		}
		public PriorityItem Tail
		{
			get
			{
				return _tail;
			}
			set
			{
				_tail = value;
			}
		}

		private PriorityItem _head;

		private PriorityItem _tail;

		private int _priority;

		private int _count;
	}


	/// <summary>
	///   ExceptionFilterEventArgs
	///    
	/// </summary> 
	public sealed class ExceptionFilterEventArgs : UIContextEventArgs
	{
		//
		//  Properties
		//

		/// <summary>
		/// Property Exception - Exception.
		/// May be NULL if the worker has aborted
		/// </summary>
		public Exception Exception
		{
			get {return _exception;}
		}

		/// <summary>
		/// Property RequestCatch
		/// </summary>
		/// <remarks>
		/// RequestCatch can only be set to false.
		/// </remarks> 
		public bool RequestCatch
		{
			get {return _requestCatch;}
			set 
			{
				// Handlers can only turn catching off; a true value is ignored, so once any
				// handler sets false the request stays false until Initialize runs again.
				if (!value)
				{
					_requestCatch = value;
				}
			}
		}
		
		internal ExceptionFilterEventArgs(UIContext context) : base(context)
		{
		}
		
		//
		//  Private Data
		//
		private Exception _exception;

		private bool _requestCatch;
				
		/// <summary>
		/// Overwrites both fields, which lets the same instance carry a new exception and reset
		/// RequestCatch.
		/// </summary>
		internal void Initialize(Exception exception, bool requestCatch)
		{
			_exception = exception;
			_requestCatch = requestCatch;
		}
	}

	#endregion UIContextPriorityQueue

	#region PriorityQueue

	/// <summary>
	/// Priorities run from 0 to MaxPriorityCount - 1; _maxPriority holds the highest level with a
	/// non-empty chain, or -1 when every chain is empty, so Dequeue finds work without scanning.
	/// </summary>
	internal class PriorityQueue
	{
		public PriorityQueue()
		{
			_priorityChains = new PriorityChain[MaxPriorityCount];
			for (int i=0; i < MaxPriorityCount; i++)
			{
				_priorityChains[i] = new PriorityChain(i);
			}

			_maxPriority = -1;

			_head = _tail = null;
			_count = 0;

			_headDeadline = null;
			_pendingHandles = null;
		}

		public int Count
		{
			get {return _count;}
		}

		public int MaxPriority
		{
			get {return _maxPriority;}
		}
		
		/// <summary>
		/// Deadlines are sorted by expiration, so the head holds the nearest one; an empty list
		/// yields Infinity.
		/// </summary>
		public UITime NearestDeadline
		{
			get
			{
				// Early out
				if (_headDeadline != null)
				{
					return _headDeadline.Expiration;
				}
				else
				{
					return UITime.Infinity;
				}
			}
		}

		public WaitHandle[] PendingHandles
		{
			get
			{
				// Cached union of every deadline's handles, rebuilt on the first read after
				// SetTrigger, ProcessTriggers or ClearTriggers discards it. A handle used by two
				// deadlines appears twice. When no deadline carries handles, null is returned and
				// the list is walked again on the next read.
				if (_pendingHandles == null)
				{
					ArrayList allHandles = null;

					Deadline deadline = _headDeadline;
					while (deadline != null)
					{
						if (deadline.Handles != null)
						{
							if (allHandles == null)
							{
							    allHandles = new ArrayList(16);
							}
							
							for (int i=0, count=deadline.Handles.Length; i<count; i++)
							{
								allHandles.Add(deadline.Handles[i]);
							}
						}
						
						deadline = deadline.Next;
					}

					if (allHandles != null)
					{
						if (allHandles.Count > 0)
						{
							_pendingHandles = new WaitHandle[allHandles.Count];
							allHandles.CopyTo(_pendingHandles);
						}
					}
				}
				
				return _pendingHandles;
			}
		}

		/// <summary>
		/// Appends at the tail of both the sequential list and the chain, so within one priority
		/// items come out in posting order; an out-of-range priority throws before anything is
		/// linked.
		/// </summary>
		public PriorityItem Enqueue(UIContextOperation operation, int priority)
		{
			if (priority < 0 || priority >= MaxPriorityCount)
			    throw new ArgumentOutOfRangeException("priority", SR.Get(SRID.ParameterMustBeBetween, 0, MaxPriorityCount));


			// Find the priority chain
			PriorityChain priorityChain = _priorityChains[priority];

			// Insert in sequential queue
			PriorityItem item   = new PriorityItem(operation);
			// Drops any priority cached from an earlier dequeue, so Priority is looked up from the
			// context while the operation is queued.
			operation.ClearPriorityCache();

			InsertItemInSequentialChain(item,  /* after = */ _tail);

			// Insert in prioriry chain queue
			InsertItemInPriorityChain(item, priorityChain, /* after = */ priorityChain.Tail);

			// Update the max priority
			if (priority >= _maxPriority)
			{
			    _maxPriority = priority;
			}

			return item;
		}
		
		public UIContextOperation Dequeue(UIContextPriority minimumPriority)
		{
			PriorityItem item = null;

			// For example, with _maxPriority at 4 and a minimum of 5 the condition fails, null is
			// returned and the queue is untouched.
			if (_maxPriority > 0 && _maxPriority >= (int) minimumPriority)
			{
				PriorityChain priorityChain = _priorityChains[_maxPriority];
				item = priorityChain.Head;
				// The priority is cached while the item still sits in its chain, so the dequeued
				// operation keeps reporting it after RemoveItem unlinks it.
				item.Operation.FillPriorityCache();
				
				RemoveItem(/* item = */ item);
			}

			return (item != null ? item.Operation : null);
		}

		public void RemoveItem(PriorityItem item)
		{
			// Read first because RemoveItemFromPriorityChain sets item.Chain to null.
			PriorityChain priorityChain = item.Chain;
			
			RemoveItemFromPriorityChain(item);
			
			RemoveItemFromSequentialChain(item);

			if (item.HasDeadlines)
			{
				// Drops the item's pending deadlines so no trigger fires for an operation that has
				// left the queue.
				ClearTriggers(item);
			}

			if (priorityChain.Count == 0 && priorityChain.Priority == _maxPriority)
			{
				// Scans downward from the emptied top level; if levels 5 and 2 held items and
				// level 5 empties, _maxPriority becomes 2, or -1 when nothing is left.
				_maxPriority--;
				while (_maxPriority >= 0)
				{
					if (_priorityChains[_maxPriority].Count > 0)
					{
					    break;
					}
				    _maxPriority--;
				}
			}
		}

		public void SetTrigger(PriorityItem item, UIContextOperationTrigger trigger, object info)
		{
			// Find where we should insert this trigger
			Deadline lastDeadline = null;
			Deadline deadline = null;
			
			deadline = _headDeadline;
			while(deadline != null)
			{
				// The strict comparison places the new deadline after every existing one with the
				// same expiration, so equal deadlines fire in the order they were set and
				// handle-only triggers, which carry Infinity, go to the end.
				if (trigger.Deadline < deadline.Expiration)
				{
				    break;
				}

				lastDeadline = deadline;

				deadline = deadline.Next;
			}

			// Put the trigger at the right spot
			Deadline newDeadline = new Deadline(
				/* handles      = */ trigger.Handles,
				/* expiration   = */ trigger.Deadline,
				/* item         = */ item,
				/* action       = */ info
				);

			// Mark the item so that we can optimize ClearTriggers
			item.HasDeadlines = true;
			
			// Insert the new deadline after 'lastDeadline'
			if (lastDeadline == null)
			{
				newDeadline.Next = _headDeadline;
				_headDeadline = newDeadline;
			}
			else
			{
				newDeadline.Next = lastDeadline.Next;
				lastDeadline.Next = newDeadline;
			}

			// Remove pending handles cache if there's a change
			if (trigger.Handles != null)
			{
				// Only handle-carrying triggers change PendingHandles, so time-only triggers keep
				// the cache.
				_pendingHandles = null;
			}
		}

		public bool ProcessTriggers(UITime expiration, WaitHandle handle)
		{
			// Fires in two passes: first every deadline due by expiration, then, when a handle is
			// given, each remaining deadline whose handle array contains that handle. The return
			// value says whether anything fired.
			bool hasTriggered = false;
			bool hasChangedHandles  = false;
			Deadline lastDeadline = null;
			Deadline newLastDeadline = null;
			Deadline deadline = null;
			Deadline nextDeadline;
			
			// Process all deadlines
			deadline = _headDeadline;
			// The list is sorted, so the walk stops at the first deadline later than expiration.
			while (deadline != null && deadline.Expiration <= expiration)
			{
				if (deadline.Handles != null)
				{
				    hasChangedHandles = true;
				}

				lastDeadline = deadline;
	                  
				deadline = deadline.Next;
			}

			if (lastDeadline != null)
			{
				// Split off the due deadlines before firing them, so an abort, which clears its
				// item's deadlines from the list, leaves the rest of the list intact
				Deadline dueDeadline = _headDeadline;
				_headDeadline   = deadline;
				lastDeadline.Next = null;
				lastDeadline = null;

				while (dueDeadline != null)
				{
					nextDeadline = dueDeadline.Next;
					dueDeadline.Item.Operation.OnDeadline(dueDeadline.Action);
					hasTriggered = true;
					dueDeadline = nextDeadline;
				}
			}

			// Process all handles
			if (handle != null)
		        {
				while (deadline != null)
				{
					nextDeadline = deadline.Next;
					WaitHandle [] handles = deadline.Handles;
					
					if (handles != null)
					{
						for (int i=0, count=handles.Length; i<count; i++)
						{
							// The handles are compared by reference, so only the same WaitHandle
							// instance matches.
							if (handles[i] == handle)
							{
								deadline.Item.Operation.OnDeadline(deadline.Action);
								
								hasTriggered = true;
								hasChangedHandles = true;

								// Unlinks the fired deadline by joining its kept predecessor, or
								// the list head, to its successor.
								if (newLastDeadline != null)
								{
								    newLastDeadline.Next = nextDeadline;
								}
								else
							        {
								    _headDeadline = nextDeadline;
								}

								deadline.Next = null;

								break;
							}
					      }
					}

					// A fired deadline had Next set to null above, so it is never kept as the
					// predecessor for later unlinking.
					if (deadline.Next != null)
					{
					    newLastDeadline = deadline;
					}

					deadline = nextDeadline;
				}
			}

			// Fixup pending handles cache
			if (hasChangedHandles)
			{
			    _pendingHandles = null;
			}

			return hasTriggered;
		}

		/// <summary>
		/// Moves the item to another chain at the spot matching its posting order, leaving its
		/// place in the sequential list unchanged; the top level is then rescanned from
		/// MaxPriorityCount - 1 because the move can raise or lower it.
		/// </summary>
		public void PromoteItem(PriorityItem item, int priority)
		{
			// Remove it from its priority chain
			RemoveItemFromPriorityChain(item);

			// Add it to the right priority chain
			PriorityChain chain = _priorityChains[priority];
			
			InsertItemInPriorityChain(item, chain);

			// Update the maximum priority
			_maxPriority = MaxPriorityCount - 1;
			while (_maxPriority >= 0)
			{
				if (_priorityChains[_maxPriority].Count > 0)
				{
				    break;
				}

				_maxPriority--;
			}
		}

		public void ClearTriggers(PriorityItem item)
		{
			// A null item removes every deadline; otherwise only the given item's. lastDeadline
			// tracks the last kept node, so consecutive removals relink correctly.
			bool changedHandles  = false;
			Deadline lastDeadline = null;
			Deadline deadline = null;
			Deadline nextDeadline;

			// Remove all deadlines associated with 'item'
			deadline = _headDeadline;
			while(deadline != null)
			{
				nextDeadline = deadline.Next;
				
				if (item == null || deadline.Item == item)
				{
					if (deadline.Handles != null)
					{
						changedHandles = true;
					}
					
					// Remove this deadline
					if (lastDeadline != null)
					{
						lastDeadline.Next = deadline.Next;
						deadline.Next = null;
					}
					else
					{
						_headDeadline   = deadline.Next;
						deadline.Next = null;
					}
				}
				else
				{
					lastDeadline = deadline;
				}

				deadline = nextDeadline;
			}

			if (item != null)
			{
			    item.HasDeadlines = false;
			}
			
			// Fixup pending handles
			if (changedHandles)
			{
			    _pendingHandles = null;
			}
		}

		#region Priority Chain

		/// <summary>
		/// Walks back along the sequential list to the nearest earlier item already in the target
		/// chain and inserts after it, or at the head if there is none. With posting order A(2),
		/// B(5), C(2), promoting B to 2 finds A and places B between A and C.
		/// </summary>
		private void InsertItemInPriorityChain(PriorityItem item, PriorityChain priorityChain)
		{
			if (priorityChain.Head == null)
			{
				InsertItemInPriorityChain(item, priorityChain, /* after = */ null);
			}
			else
			{
				PriorityItem lastItem = null ;

				// Find the first item in the chain that preceeds this one
				lastItem = item.SequentialPrev ;
				while (lastItem != null)
				{
					if (lastItem.Chain == priorityChain)
					{
					    break;
					}
					lastItem = lastItem.SequentialPrev;
				}

				// Insert it in this chain
				InsertItemInPriorityChain(item, priorityChain, /* after = */ lastItem);
			}
		}

		/// <summary>
		/// A null after inserts at the head; this relies on item.PriorityPrev already being null,
		/// as it is for a new item and after RemoveItemFromPriorityChain.
		/// </summary>
		internal void InsertItemInPriorityChain(PriorityItem item, PriorityChain priorityChain, PriorityItem after)
		{
			// Set the priority chain
			item.Chain = priorityChain;

			// Insert in this chain
			if (after == null)
			{
				// We need to insert 'item' at the head of the chain
				
				if (priorityChain.Head != null)
				{
					priorityChain.Head.PriorityPrev = item;
					item.PriorityNext = priorityChain.Head;

				        priorityChain.Head = item;
				}
				else
				{
				        priorityChain.Head = priorityChain.Tail = item;
				}
			}
			else
			{
				// We need to insert 'item' after 'after'
				
				// Link up item to its 'priority chain' siblings
				item.PriorityPrev = after;
				if (after.PriorityNext != null)
				{
					item.PriorityNext = after.PriorityNext;
					after.PriorityNext.PriorityPrev = item;

					after.PriorityNext = item;
				}
				// Insert at the tail
				else
				{
				    after.PriorityNext = item;
				    priorityChain.Tail = item;
				}
			}
            
			// Update count of this priority chain
			priorityChain.Count ++;
		}
		
		/// <summary>
		/// A missing neighbour means the item was the head or tail, so the chain's bounds move
		/// instead; the links are cleared so PromoteItem can reinsert the item.
		/// </summary>
		private void RemoveItemFromPriorityChain(PriorityItem item)
		{
			// Link up the previous item to the next one
			if (item.PriorityPrev != null)
			{
			    item.PriorityPrev.PriorityNext = item.PriorityNext;
			}
			else
			{
			    item.Chain.Head = item.PriorityNext;
			}
			
			// Link up the next item to the previous one
			if (item.PriorityNext != null)
			{
			    item.PriorityNext.PriorityPrev = item.PriorityPrev;
			}
			else
			{
			    item.Chain.Tail = item.PriorityPrev;
			}
			
			// Clear those fields
			item.PriorityPrev = item.PriorityNext = null;

			// Decrement count
			item.Chain.Count --;

			// Clear event's priority info
			item.Chain = null;
		}

		#endregion Priority Chain

		#region Sequential Chain

		/// <summary>
		/// Works like the priority-chain insert, but on the queue-wide list; _count counts the
		/// items in this list and is what Count reports.
		/// </summary>
		internal void InsertItemInSequentialChain(PriorityItem item, PriorityItem after)
		{
			if (after == null)
			{
				// We need to insert 'item' at the head of the chain
				
				if (_head != null)
				{
					_head.SequentialPrev = item;
					item.SequentialNext = _head;

              			    _head = item;
				}
				else
				{
				    _head = _tail = item;
				}
			}
			else
			{
				// We need to insert 'item' after 'after'
				
				// Link up item to its 'chain' siblings
				item.SequentialPrev = after;
				if (after.SequentialNext != null)
				{
					item.SequentialNext = after.SequentialNext;
					after.SequentialNext.SequentialPrev = item;
					
					after.SequentialNext = item;
				}
				// Insert at the tail
				else
				{
				    after.SequentialNext = item;
				    _tail = item;
				}
			}

			_count ++;
		}
		
		private void RemoveItemFromSequentialChain(PriorityItem item)
		{
			// Link up the previous item to the next one
			if (item.SequentialPrev != null)
			{
			    item.SequentialPrev.SequentialNext = item.SequentialNext;
			}
			else
			{
			    _head = item.SequentialNext;
			}
			
			// Link up the next item to the previous one
			if (item.SequentialNext != null)
			{
			    item.SequentialNext.SequentialPrev = item.SequentialPrev;
			}
			else
			{
			    _tail = item.SequentialPrev;
			}

			// Clear those fields
			item.SequentialPrev = item.SequentialNext = null;
			
			_count --;
		}

		#endregion Sequential Chain

		//
		// Private Data
		//
		private PriorityChain[] _priorityChains;

		private int _maxPriority;

		private PriorityItem _head;

		private PriorityItem _tail;

		private int _count;

		/// <summary>
		/// Number of priority levels, which is also the size of _priorityChains and the bound
		/// Enqueue checks against.
		/// </summary>
		private static int      MaxPriorityCount = 13;

		// We're keeping track of trigger here. Triggers are timeouts, or HANDLE
		// used to wake-up the worker for one minimum priorities
		
		// List of all deadlines. Ordered by expected time
		private Deadline  _headDeadline;

		// List of all pending handles
		WaitHandle []   _pendingHandles;
	}

	#endregion PriorityQueue
}
