/*
 * Holds a single exit flag for a frame passed to UIDispatcher.PushFrame; the flag starts false and
 * changes only through the ExitRequested setter.
 */
namespace System.Threading
{
	/// <summary>
	/// Frame used for recursive message loops.
	/// </summary>
	public class UIDispatcherFrame
	{		
		/// <summary>
		/// Creates a new UIDispatcherFrame
		/// </summary>
		public UIDispatcherFrame()
		{
		}
		
		/// <summary>
		/// Notification from the dispatcher to quit this frame.
		/// </summary>
		public bool ExitRequested
		{
			get { return _shouldExitFrame; }
			set 
			{ 
				_shouldExitFrame = value;
			} 
		}
		//
		// Private State
		//
		private bool 			_shouldExitFrame; //frame should only exit when dispatcher tells it to
	}
}
