/*
 * Holds a UIContextPriority given at construction and exposes it through a get-only Priority
 * property.
 */
using System.Windows.Threading;

namespace System.Threading
{
    internal class ChangePriorityAction
    {
        /// <summary>
        /// Assigned only in the constructor, never changed afterward.
        /// </summary>
        UIContextPriority _priority;

        public ChangePriorityAction(UIContextPriority priority)
        {
            _priority = priority;
        }

        public UIContextPriority Priority
        {
            get { return _priority; }
        }
    }
}
