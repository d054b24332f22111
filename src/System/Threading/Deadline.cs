/*
 * Node of a singly linked list that pairs a queued PriorityItem with the wait handles and
 * expiration time that fire it, plus an untyped action. Next is the only field that can change
 * after construction, so a list can be relinked while each node's contents stay fixed.
 */
using System;
using System.Threading;
using System.Security.Permissions;

namespace System.Threading
{
    /// <summary>
    /// Used to track things that have timed out.
    /// </summary>
    internal class Deadline
    {
        Deadline                  _next;
        WaitHandle[]                          _handles;
        UITime                               _expiration;
        PriorityItem                          _item;
        object                                _action;

        public Deadline(WaitHandle[] handles, UITime expiration, PriorityItem item, object action) 
        {
            _handles = handles;
            _expiration = expiration;
            _item = item; 
            _action = action;
        }

        /// <summary>
        /// Null marks the end of the list, which is also the value a new node starts with.
        /// </summary>
        public Deadline Next
        {
            get
            {
                return _next;
            }

            set
            {
                _next = value;
            }
        }

        public WaitHandle[] Handles
        {
            get
            {
                return _handles;
            }
        }

        public UITime Expiration
        {
            get
            {
                return _expiration;
            }
        }

        public PriorityItem Item
        {
            get
            {
                return _item;
            }
        }

        /// <summary>
        /// Stored as object. Its meaning is up to the code that creates the deadline.
        /// </summary>
        public object Action
        {
            get
            {
                return _action;
            }
        }
    }
}
