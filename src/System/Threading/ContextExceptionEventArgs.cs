/*
 * Carries a failed queued operation's exception to ContextException and final-chance handlers.
 * Each context reuses one instance and reinitializes it per exception, and Handled works as a
 * latch that handlers can set but not clear.
 */
using System;

using System.Security.Permissions;

namespace System.Threading
{
    /// <summary>
    /// Arguments to the UIContext.ContextException event that informs subscribers about an exception
    /// raised by a queued asynchronous operation.
    /// </summary>
    public sealed class ContextExceptionEventArgs : UIContextEventArgs
    {
        private Exception _exception;
        private bool _handled;

        ///<summary>
        /// To be called by the context to fire the typed delgate with the appropriate args.
        ///</summary>
        /// <param name="context">The context to be referenced.</param>
        internal ContextExceptionEventArgs( UIContext context ) : base (context) {}

        /// <summary>
        /// The exception that occurred
        /// </summary>
        public Exception Exception
        {
            get { return _exception; }
        }

        /// <summary>
        /// The Handled property is set to true when handler (subscriber) has handled the event.
        /// Setting it to false will have no effect.
        /// </summary>
        public bool Handled
        {
            get {  return _handled; }
            set
            {
                // A false assignment is ignored, so a later handler cannot undo an earlier one's
                // claim. Only Initialize resets the flag.
                if (value == true)
                    _handled = value;
            }
        }

        internal void Initialize(Exception exception, bool handled)
        {
            // Called by the context before each raise, overwriting the exception and the flag left
            // by the previous one.
            _exception = exception;
            _handled = handled;
        }
    }
}
