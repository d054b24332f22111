namespace System.Windows.Threading
{
    /// <summary>
    /// Priority of an operation queued in a UIContext; a higher value runs first, and Inactive
    /// operations wait in the queue without being run.
    /// </summary>
    public enum UIContextPriority
    {
        Inactive = 0,
        Background,
        Normal,
        Render,
        Send,
    }
}
