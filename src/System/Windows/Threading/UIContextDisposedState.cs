namespace System.Windows.Threading
{
    /// <summary>
    /// Stages that UIContext.Dispose moves a context through, in order.
    /// </summary>
    public enum UIContextDisposedState
    {
        Undisposed,
        Disposing,
        QueueDisabled,
        Disposed,
    }
}
