using System;

namespace System.Threading
{
    /// <summary>
    /// Event args for UIContext events.
    /// </summary>
    public class UIContextEventArgs : EventArgs
    {
        /// <summary>
        /// UIContext that was the subject of the event
        /// </summary>
        public UIContext Context
        {
            get { return _context; }
        }

        /// <summary>
        /// Construct a UIContextEventArgs with the given context.
        /// </summary>
        internal UIContextEventArgs(UIContext context)
        {
            _context = context;
        }

        UIContext _context;
    }
}
